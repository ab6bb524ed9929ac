/*
 * Mixes a signal with a convolution-reverb copy of itself. Read pulls once from the source and
 * copies the samples into a scratch buffer, which the owned ConvolutionReverbProvider processes in
 * place. Dry and wet are then summed, with gains ramped from the previous call's targets. The wet
 * target is zero while convolution is disabled or has no IR.
 */
using System;
using NAudio.Wave;

namespace GuitarVideoBuilder;

public class DryWetMixProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly ConvolutionReverbProvider _convolution;
    private volatile float _dryGain = 1.0f;
    private volatile float _wetGain = 1.0f;
    private float[] _convWetBuffer;

    public WaveFormat WaveFormat => _source.WaveFormat;
    public float DryGain { get => _dryGain; set => _dryGain = value; }
    public float WetGain { get => _wetGain; set => _wetGain = value; }
    public ConvolutionReverbProvider Convolution => _convolution;

    private float _currentDryGain = 1.0f;
    private float _currentWetGain = 1.0f;

    public DryWetMixProvider(ISampleProvider source)
    {
        _source = source;
        // The convolver is fed through ProcessBuffer rather than its own Read, so the source is
        // read once per call.
        _convolution = new ConvolutionReverbProvider(source);
        _convWetBuffer = new float[65536];
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);

        // Copy dry into separate convolution buffer and process
        if (_convWetBuffer.Length < count)
            _convWetBuffer = new float[count];
        Array.Copy(buffer, offset, _convWetBuffer, 0, read);
        // Runs even while convolution is disabled, so the convolver's block state keeps advancing.
        _convolution.ProcessBuffer(_convWetBuffer, 0, read);

        var convWet = _convolution.Enabled && _convolution.IrLoaded;
        var targetDry = _dryGain;
        var targetWet = convWet ? _wetGain : 0;

        // Linear interpolation across the buffer to avoid clicks
        var dryStep = read > 0 ? (targetDry - _currentDryGain) / read : 0;
        var wetStep = read > 0 ? (targetWet - _currentWetGain) / read : 0;

        var dryGain = _currentDryGain;
        var wetGain = _currentWetGain;
        for (int i = 0; i < read; i++)
        {
            dryGain += dryStep;
            wetGain += wetStep;
            var drySample = buffer[offset + i] * dryGain;
            var wetSample = _convWetBuffer[i] * wetGain;
            buffer[offset + i] = drySample + wetSample;
        }

        _currentDryGain = targetDry;
        _currentWetGain = targetWet;
        return read;
    }
}
