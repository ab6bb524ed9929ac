/*
 * Supplies the test inputs and readers: a fixed-array sample source, a sine generator, a
 * block-wise reader and a peak-in-dB helper. Counts passed to Read and ReadAll are in samples, so
 * stereo data needs twice the frame count.
 */
using NAudio.Wave;

namespace GuitarVideoBuilder.Tests;

/// <summary>Plays a fixed array of interleaved samples as an ISampleProvider.</summary>
internal class ArraySampleProvider : ISampleProvider
{
    private readonly float[] _samples;
    /// <summary>
    /// This is the next sample to hand out, and it only moves forward, so an instance is used up
    /// after one pass.
    /// </summary>
    private int _pos;

    public ArraySampleProvider(float[] samples, int sampleRate = 48000, int channels = 1)
    {
        _samples = samples;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        // Copies whatever is left, up to count; at the end it returns 0, which ReadAll treats as
        // end of data.
        int n = Math.Min(count, _samples.Length - _pos);
        Array.Copy(_samples, _pos, buffer, offset, n);
        _pos += n;
        return n;
    }
}

internal static class TestAudio
{
    public static float[] Sine(double freq, double amplitude, int frames, int channels = 1, int sampleRate = 48000)
    {
        var s = new float[frames * channels];
        for (int i = 0; i < frames; i++)
            for (int ch = 0; ch < channels; ch++)
                s[i * channels + ch] = (float)(amplitude * Math.Sin(2 * Math.PI * freq * i / sampleRate));
        return s;
    }

    /// <summary>Reads the whole provider in blocks of the given size.</summary>
    public static float[] ReadAll(ISampleProvider p, int total, int block = 4800)
    {
        var outp = new float[total];
        int pos = 0;
        while (pos < total)
        {
            int n = p.Read(outp, pos, Math.Min(block, total - pos));
            // If a provider stops early, the rest of outp stays as zeros.
            if (n == 0) break;
            pos += n;
        }
        return outp;
    }

    /// <summary>Peak level in dBFS of samples [from, to).</summary>
    public static double PeakDb(float[] s, int from, int to)
    {
        double peak = 0;
        for (int i = from; i < to; i++) peak = Math.Max(peak, Math.Abs(s[i]));
        // A range of all zeros gives log10(0), which is negative infinity, while a peak of 0.1
        // gives -20 dB.
        return 20 * Math.Log10(peak);
    }
}
