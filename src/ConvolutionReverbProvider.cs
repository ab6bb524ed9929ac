/*
 * Replaces float samples from an NAudio source with a wet-only convolution reverb. LoadIR reads a
 * WAV impulse response, splits it into left and right, resamples it to the source rate, swaps it
 * in under _irLock and clears _initialized. On the next ProcessBuffer call, Initialize rebuilds
 * the IR spectra and all working buffers. Frames are then gathered into a mono block. ProcessBlock
 * transforms each full block, multiplies it against every IR partition and overlap-adds the result
 * into output buffers that later frames read out. Read runs this only while Enabled; other callers
 * may call ProcessBuffer directly.
 */
using System;
using NAudio.Wave;

namespace GuitarVideoBuilder;

public class ConvolutionReverbProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    // Guards the IR swap against the audio thread's set-up, so both see one IR whole.
    private readonly object _irLock = new();
    private volatile bool _enabled;
    /// <summary>
    /// Set when the loaded IR had at least two channels; when false, the right spectra and
    /// accumulator come from the left.
    /// </summary>
    private bool _irStereo;

    // Overlap-add convolution state
    private float[] _irLeft = Array.Empty<float>();
    private float[] _irRight = Array.Empty<float>();
    private double[][] _irFreqL = Array.Empty<double[]>(); // cached IR spectra
    private double[][] _irFreqR = Array.Empty<double[]>();
    private int _fftSize;
    private int _blockSize;
    private int _numPartitions;
    private float[] _monoInputBuf = Array.Empty<float>();
    private int _monoInputPos;
    private double[] _fftBuf = Array.Empty<double>();
    /// <summary>
    /// Ring of the last _numPartitions input-block spectra; slot _historyPos holds the newest, and
    /// older slots pair with later IR partitions.
    /// </summary>
    private double[][] _inputFreqHistory = Array.Empty<double[]>();
    private int _historyPos;
    /// <summary>
    /// Sum over all partitions of one block's complex products, interleaved real/imaginary,
    /// _fftSize*2 doubles long.
    /// </summary>
    private double[] _accumL = Array.Empty<double>();
    private double[] _accumR = Array.Empty<double>();
    /// <summary>
    /// Second half of the previous block's inverse transform, waiting to be added to the first half
    /// of the next one.
    /// </summary>
    private float[] _overlapL = Array.Empty<float>();
    private float[] _overlapR = Array.Empty<float>();
    private float[] _outBlockL = Array.Empty<float>();
    private float[] _outBlockR = Array.Empty<float>();
    /// <summary>
    /// Read cursor into _outBlockL/_outBlockR; a value of _blockSize means no convolved samples are
    /// waiting.
    /// </summary>
    private int _outBlockPos;
    private bool _initialized;
    private int _sampleRate;

    public WaveFormat WaveFormat => _source.WaveFormat;
    public bool Enabled { get => _enabled; set => _enabled = value; }
    public bool IrLoaded => _irLeft.Length > 0;
    public int IrLengthSamples => _irLeft.Length;

    public ConvolutionReverbProvider(ISampleProvider source)
    {
        _source = source;
        _sampleRate = source.WaveFormat.SampleRate;
    }

    public void LoadIR(string wavPath)
    {
        try
        {
            using var reader = new AudioFileReader(wavPath);
            var irSampleRate = reader.WaveFormat.SampleRate;
            var irChannels = reader.WaveFormat.Channels;

            // Read all samples
            var totalSamples = (int)(reader.Length / (reader.WaveFormat.BitsPerSample / 8));
            // totalSamples is the length divided by bytes per sample, i.e. the float count across
            // all channels.
            var raw = new float[totalSamples];
            var floatCount = reader.Read(raw, 0, totalSamples);
            // frameCount comes from what Read actually returned, since the file can yield fewer
            // floats than the length implies.
            var frameCount = floatCount / irChannels;

            // Split into left and right
            float[] left, right;
            // Only the first two channels are used; any further channels are dropped.
            if (irChannels >= 2)
            {
                _irStereo = true;
                left = new float[frameCount];
                right = new float[frameCount];
                for (int i = 0; i < frameCount; i++)
                {
                    left[i] = raw[i * irChannels];
                    right[i] = raw[i * irChannels + 1];
                }
            }
            else
            {
                _irStereo = false;
                left = new float[frameCount];
                Array.Copy(raw, left, frameCount);
                right = left; // mono fallback
            }

            // Resample if IR sample rate differs from audio
            if (irSampleRate != _sampleRate && _sampleRate > 0)
            {
                // Linear interpolation keeps the IR's duration in seconds the same at the source
                // rate.
                left = Resample(left, irSampleRate, _sampleRate);
                if (_irStereo)
                    right = Resample(right, irSampleRate, _sampleRate);
                else
                    right = left;
            }

            // Both channels are replaced under the lock, so concurrent Read() always sees a
            // complete IR, and the convolver then re-pre-computes from it.
            lock (_irLock)
            {
                _irLeft = left;
                _irRight = right;
                _initialized = false;
            }
        }
        catch (Exception)
        {
            // On any failure the previous IR is removed as well, leaving no IR loaded, and the
            // exception still reaches the caller.
            ClearIR();
            throw;
        }
    }

    public void ClearIR()
    {
        lock (_irLock)
        {
            _irLeft = Array.Empty<float>();
            _irRight = Array.Empty<float>();
            _initialized = false;
        }
    }
    /// <summary>
    /// Must be a power of two, because the FFT size is twice this value and FFT is radix-2. It is
    /// read only in Initialize, so a change applies after the next rebuild.
    /// </summary>
    public int OverrideBlockSize { get; set; } = 0; // 0 = default

    /// <summary>
    /// Initialize reallocates history, overlap and output buffers, so any reverb tail still ringing
    /// is dropped.
    /// </summary>
    public void ClearBuffers()
    {
        _initialized = false; // force full rebuild on next Read (e.g. preview toggle)
    }

    /// <summary>
    /// Called only from ProcessBuffer with _irLock held. Every state array is newly allocated, so
    /// history and overlap start at zero.
    /// </summary>
    private void Initialize()
    {
        if (_irLeft.Length == 0)
        {
            // Without an IR it still marks itself initialized, so ProcessBuffer doesn't retry on
            // every call; LoadIR and ClearIR clear the flag again.
            _initialized = true;
            return;
        }

        _sampleRate = _source.WaveFormat.SampleRate;

        _blockSize = OverrideBlockSize > 0 ? OverrideBlockSize : 2048;
        _fftSize = _blockSize * 2;
        // Uses ceiling division. For example, a 5000-sample IR with 2048-sample blocks gives
        // (5000+2047)/2048 = 3 partitions, and the last one holds 904 samples.
        _numPartitions = (_irLeft.Length + _blockSize - 1) / _blockSize;

        // Pre-compute IR frequency-domain partitions
        _irFreqL = new double[_numPartitions][];
        _irFreqR = new double[_numPartitions][];

        for (int p = 0; p < _numPartitions; p++)
        {
            var start = p * _blockSize;
            var len = Math.Min(_blockSize, _irLeft.Length - start);

            // Left IR partition
            var specL = new double[_fftSize * 2];
            // Zero-padding each partition to _fftSize lets the product with a padded input block
            // hold the full linear convolution of 2*_blockSize-1 samples without circular
            // wrap-around; only the real slots are filled.
            for (int i = 0; i < len; i++)
                specL[i * 2] = _irLeft[start + i];
            FFT(specL, false);
            _irFreqL[p] = specL;

            // Right IR partition
            if (_irStereo)
            {
                var specR = new double[_fftSize * 2];
                for (int i = 0; i < len; i++)
                    specR[i * 2] = _irRight[start + i];
                FFT(specR, false);
                _irFreqR[p] = specR;
            }
            else
            {
                // Mono: reuse same spectrum for both channels
                _irFreqR[p] = specL;
            }
        }

        // Allocate working buffers
        _monoInputBuf = new float[_blockSize];
        _monoInputPos = 0;
        _fftBuf = new double[_fftSize * 2];

        // Input spectrum history ring buffer
        _inputFreqHistory = new double[_numPartitions][];
        for (int i = 0; i < _numPartitions; i++)
            _inputFreqHistory[i] = new double[_fftSize * 2];
        _historyPos = 0;

        // Accumulators
        _accumL = new double[_fftSize * 2];
        _accumR = new double[_fftSize * 2];

        // Overlap buffers
        _overlapL = new float[_blockSize];
        _overlapR = new float[_blockSize];

        // Output block carry-over buffers
        _outBlockL = new float[_blockSize];
        _outBlockR = new float[_blockSize];
        // Output stays at zero until the first _blockSize frames have been gathered.
        _outBlockPos = _blockSize; // start exhausted

        _initialized = true;
    }

    /// <summary>
    /// count must be a whole number of frames, because the stereo loop steps two floats at a time.
    /// Only set-up and the IR check run under _irLock; the sample loop runs after the lock is
    /// released.
    /// </summary>
    public void ProcessBuffer(float[] buffer, int offset, int count)
    {
        lock (_irLock)
        {
            if (!_initialized)
                Initialize();

            if (_irLeft.Length == 0)
                return; // leave samples untouched
        }

        var channels = WaveFormat.Channels;
        if (channels == 2)
        {
            // Process stereo: handle each sample pair with block-level carry-over
            for (int s = 0; s < count; s += 2)
            {
                // Accumulate mono input for convolution
                _monoInputBuf[_monoInputPos] = (buffer[offset + s] + buffer[offset + s + 1]) * 0.5f;
                _monoInputPos++;

                // When a block fills, it is convolved and the cursor rewinds, so the current frame
                // already takes the first sample of the new output block. Output therefore lags
                // input by _blockSize-1 frames.
                if (_monoInputPos >= _blockSize)
                {
                    ProcessBlock();
                    _monoInputPos = 0;
                    _outBlockPos = 0;
                }

                // Output convolved samples (zero if no block produced yet)
                if (_outBlockPos < _blockSize)
                {
                    buffer[offset + s] = _outBlockL[_outBlockPos];
                    buffer[offset + s + 1] = _outBlockR[_outBlockPos];
                    _outBlockPos++;
                }
                else
                {
                    buffer[offset + s] = 0f;
                    buffer[offset + s + 1] = 0f;
                }
            }
        }
        else
        {
            // Mono path: process each sample with block-level carry-over
            for (int s = 0; s < count; s++)
            {
                _monoInputBuf[_monoInputPos] = buffer[offset + s];
                _monoInputPos++;

                if (_monoInputPos >= _blockSize)
                {
                    ProcessBlock();
                    _monoInputPos = 0;
                    _outBlockPos = 0;
                }

                if (_outBlockPos < _blockSize)
                {
                    // A mono source hears the average of the two IR channels.
                    buffer[offset + s] = (_outBlockL[_outBlockPos] + _outBlockR[_outBlockPos]) * 0.5f;
                    _outBlockPos++;
                }
                else
                {
                    buffer[offset + s] = 0f;
                }
            }
        }
    }

    private void ProcessBlock()
    {
        // FFT the input block
        Array.Clear(_fftBuf, 0, _fftBuf.Length);
        for (int i = 0; i < _blockSize; i++)
            _fftBuf[i * 2] = _monoInputBuf[i];

        FFT(_fftBuf, false);

        // Store in ring buffer
        Array.Copy(_fftBuf, _inputFreqHistory[_historyPos], _fftSize * 2);

        // Multiply-accumulate against each IR partition
        Array.Clear(_accumL, 0, _accumL.Length);
        Array.Clear(_accumR, 0, _accumR.Length);

        for (int p = 0; p < _numPartitions; p++)
        {
            // Pairs partition p with the input block from p blocks ago. For example, with 3
            // partitions and _historyPos 0, p = 1 reads slot 2. Adding _numPartitions keeps the
            // left operand of % non-negative.
            var histIdx = (_historyPos - p + _numPartitions) % _numPartitions;
            var inputFreq = _inputFreqHistory[histIdx];

            ComplexMultiplyAccumulate(inputFreq, _irFreqL[p], _accumL);
            if (_irStereo)
                ComplexMultiplyAccumulate(inputFreq, _irFreqR[p], _accumR);
        }

        // For mono IR: replicate left channel to right
        if (!_irStereo)
            Array.Copy(_accumL, _accumR, _fftSize * 2);

        // IFFT both channels
        FFT(_accumL, true);
        FFT(_accumR, true);

        // Combine into block-level output buffers (overlap-add)
        for (int i = 0; i < _blockSize; i++)
        {
            // The first _blockSize points plus the previous block's tail form the finished output.
            _outBlockL[i] = (float)_accumL[i * 2] + _overlapL[i];
            _outBlockR[i] = (float)_accumR[i * 2] + _overlapR[i];

            // New tail becomes overlap for next block
            _overlapL[i] = (float)_accumL[(i + _blockSize) * 2];
            _overlapR[i] = (float)_accumR[(i + _blockSize) * 2];
        }

        // Advancing after use makes slot _historyPos the oldest entry when the next block arrives.
        _historyPos = (_historyPos + 1) % _numPartitions;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        // While enabled, the buffer is replaced in place by wet-only signal; no dry signal remains.
        if (_enabled)
            ProcessBuffer(buffer, offset, read);
        return read;
    }

    /// <summary>
    /// Cooley-Tukey iterative radix-2 FFT.
    /// data.Length must be 2*N where N is power of 2 (interleaved real/imaginary).
    /// </summary>
    internal static void FFT(double[] data, bool inverse)
    {
        // n counts complex points; with the default block, _fftBuf's 8192 doubles give n = 4096.
        var n = data.Length / 2;
        if (n <= 1) return;

        // Bit-reversal permutation
        int j = 0;
        // Moves elements into bit-reversed index order so the butterflies can run in place; j
        // holds the bit-reversed value of i and is advanced by a reversed-carry add.
        for (int i = 0; i < n - 1; i++)
        {
            if (i < j)
            {
                (data[i * 2], data[j * 2]) = (data[j * 2], data[i * 2]);
                (data[i * 2 + 1], data[j * 2 + 1]) = (data[j * 2 + 1], data[i * 2 + 1]);
            }
            var k = n >> 1;
            while (k >= 1 && k <= j) { j -= k; k >>= 1; }
            j += k;
        }

        // The forward transform uses e^(-iπ/len) twiddles, and the inverse uses their conjugate.
        var sign = inverse ? 1.0 : -1.0;
        for (int len = 1; len < n; len <<= 1)
        {
            // Each pass merges pairs of len-point transforms. The twiddle for each m is stepped by
            // complex multiplication with (cos, sin) instead of being computed with a fresh trig
            // call.
            var angle = sign * Math.PI / len;
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);

            for (int i = 0; i < n; i += len << 1)
            {
                double twCos = 1.0, twSin = 0.0;
                for (int m = 0; m < len; m++)
                {
                    int idx1 = (i + m) * 2, idx2 = (i + m + len) * 2;
                    var tr = data[idx2] * twCos - data[idx2 + 1] * twSin;
                    var ti = data[idx2] * twSin + data[idx2 + 1] * twCos;

                    // Butterfly: the top element becomes a + w·b and the bottom becomes a − w·b.
                    data[idx2] = data[idx1] - tr;
                    data[idx2 + 1] = data[idx1 + 1] - ti;
                    data[idx1] += tr;
                    data[idx1 + 1] += ti;

                    var tmp = twCos * cos - twSin * sin;
                    twSin = twCos * sin + twSin * cos;
                    twCos = tmp;
                }
            }
        }

        if (inverse)
        {
            var invN = 1.0 / n;
            for (int i = 0; i < data.Length; i++) data[i] *= invN;
        }
    }

    /// <summary>
    /// Adds the complex product a·b into acc pair by pair; all three arrays must have equal length.
    /// </summary>
    private static void ComplexMultiplyAccumulate(double[] a, double[] b, double[] acc)
    {
        for (int i = 0; i < a.Length; i += 2)
        {
            acc[i] += a[i] * b[i] - a[i + 1] * b[i + 1];
            acc[i + 1] += a[i] * b[i + 1] + a[i + 1] * b[i];
        }
    }

    /// <summary>
    /// outLen is the input length times toRate/fromRate, truncated. For example, 10000 samples
    /// going from 48000 to 44100 give (int)(10000/1.0884...) = 9187.
    /// </summary>
    private static float[] Resample(float[] input, int fromRate, int toRate)
    {
        var ratio = (double)fromRate / toRate;
        var outLen = (int)(input.Length / ratio);
        var output = new float[outLen];
        for (int i = 0; i < outLen; i++)
        {
            var srcPos = i * ratio;
            var srcIdx = (int)srcPos;
            var frac = (float)(srcPos - srcIdx);
            if (srcIdx + 1 < input.Length)
                output[i] = input[srcIdx] * (1 - frac) + input[srcIdx + 1] * frac;
            else if (srcIdx < input.Length)
                output[i] = input[srcIdx] * (1 - frac);
        }
        return output;
    }
}
