/*
 * Four ISampleProvider wrappers process float audio pulled through Read. They are a parametric EQ
 * built from eight biquad bands with optional spectrum capture, a dB-domain compressor with
 * metering, a master gain with ramping, and a per-channel peak meter. Each wrapper first reads
 * from its source, changes that buffer in place and returns the source's count, so wrappers can be
 * stacked. Settings arrive from another thread through volatile fields or band objects and are
 * read at the start of each Read. Meter and capture results are written on the audio thread and
 * picked up by polling.
 */
using System;
using System.Linq;
using NAudio.Wave;

namespace GuitarVideoBuilder;

/// <summary>
/// Parametric EQ provider: 8-band EQ (HPF, LowShelf, 4 peaks, HiShelf, LPF).
/// </summary>
public class ParametricEQProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    /// <summary>
    /// Taken once from the source format; both the filter coefficients and the plotted response
    /// curve depend on it.
    /// </summary>
    private int _sampleRate;

    /// <summary>
    /// Band settings are read on every Read; a change reaches the filters only through the band's
    /// Dirty flag, which UpdateCoefficients checks.
    /// </summary>
    public EQBand[] Bands { get; }
    public const int BandCount = 8;

    // Biquad states per band per channel (max 2 channels)
    private readonly BiquadState[,] _states = new BiquadState[BandCount, 2];

    // ── Output capture for spectrum analysis ──
    private const int CaptureSize = 4096;
    /// <summary>
    /// Counts mono frames written into the current capture buffer. It carries over between Read
    /// calls and wraps at CaptureSize.
    /// </summary>
    private int _captureWriteIdx = 0;
    private readonly float[] _captureBufA = new float[CaptureSize];
    private readonly float[] _captureBufB = new float[CaptureSize];
    /// <summary>
    /// When 0 the writer fills buffer A and the reader takes B; when 1 it is the other way round.
    /// </summary>
    private volatile int _captureSwap = 0;
    /// <summary>
    /// Set by CaptureOutput when a buffer fills, cleared by GetCapturedSamples; a full buffer is
    /// handed out at most once.
    /// </summary>
    private volatile bool _captureReady = false;
    public volatile bool CaptureEnabled = false;

    public ParametricEQProvider(ISampleProvider source)
    {
        _source = source;
        _sampleRate = source.WaveFormat.SampleRate;

        // Array order sets both the order in which Read applies the bands and the row of _states
        // each band owns.
        Bands = new EQBand[]
        {
            new(EQBandType.HighPass,   "HPF",      30f, 0f, 0.71f, 20f, 2000f, 12),
            new(EQBandType.LowShelf,   "LoShelf",  80f, 0f, 0.71f, 20f, 2000f, 12),
            new(EQBandType.Peak,       "Peak 1",  200f, 0f, 1.0f,  20f, 20000f, 12),
            new(EQBandType.Peak,       "Peak 2",  500f, 0f, 1.0f,  20f, 20000f, 12),
            new(EQBandType.Peak,       "Peak 3", 1000f, 0f, 1.0f,  20f, 20000f, 12),
            new(EQBandType.Peak,       "Peak 4", 2500f, 0f, 1.0f,  20f, 20000f, 12),
            new(EQBandType.HighShelf,  "HiShelf", 6000f, 0f, 0.71f, 2000f, 20000f, 12),
            new(EQBandType.LowPass,    "LPF",    18000f, 0f, 0.71f, 2000f, 20000f, 12),
        };
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>
    /// Volatile so a toggle from another thread is seen by the next Read.
    /// </summary>
    private volatile bool _enabled = true;
    /// <summary>When false, passes audio through unchanged.</summary>
    public bool Enabled { get => _enabled; set => _enabled = value; }

    /// <summary>Resets all filter biquad states. Call when playback restarts to avoid stale state.</summary>
    public void ResetStates()
    {
        // Clears each band's state for both channels, including bands that are currently disabled.
        for (int band = 0; band < BandCount; band++)
            for (int ch = 0; ch < 2; ch++)
                _states[band, ch].Reset();
    }

    /// <summary>Recompute all biquad coefficients from EQ band settings.</summary>
    private void UpdateCoefficients()
    {
        // Only bands flagged Dirty are recomputed, so a buffer with no setting changes costs just
        // this scan.
        for (int i = 0; i < BandCount; i++)
        {
            var band = Bands[i];
            if (!band.Dirty) continue;
            // The flag is cleared before the coefficients are written, so a change made during the
            // computation marks the band dirty again and it is redone on the next Read.
            band.Dirty = false;

            if (!band.Enabled)
            {
                // Disabled bands get pass-through coefficients (output equals input). Read skips
                // them anyway, so this matters only if they are enabled again without a further
                // change.
                for (int ch = 0; ch < 2; ch++)
                {
                    _states[i, ch].B0 = 1; _states[i, ch].B1 = 0; _states[i, ch].B2 = 0;
                    _states[i, ch].A1 = 0; _states[i, ch].A2 = 0;
                    _states[i, ch].UseCascade = false;
                }
                continue;
            }

            // Converts the band frequency to radians per sample. Example: 1000 Hz at 48000 Hz
            // gives 0.1309, cos 0.9914 and sin 0.1305; with Q 1.0, alpha is 0.0653.
            double w0 = 2.0 * Math.PI * band.Frequency / _sampleRate;
            double cosW0 = Math.Cos(w0);
            double sinW0 = Math.Sin(w0);
            // Q is floored at 0.01 so alpha cannot divide by zero; a smaller Q only widens the
            // band.
            double alpha = sinW0 / (2.0 * Math.Max(band.Q, 0.01));

            double b0, b1, b2, a0, a1, a2;
            bool useCascade = false;

            switch (band.Type)
            {
                case EQBandType.HighPass:
                    b0 = (1.0 + cosW0) / 2.0;
                    b1 = -(1.0 + cosW0);
                    b2 = (1.0 + cosW0) / 2.0;
                    a0 = 1.0 + alpha;
                    a1 = -2.0 * cosW0;
                    a2 = 1.0 - alpha;
                    // Slope 24 or more marks the band for cascading. GetMagnitudeDb doubles the dB
                    // of such bands to match.
                    useCascade = band.Slope >= 24;
                    break;
                case EQBandType.LowPass:
                    b0 = (1.0 - cosW0) / 2.0;
                    b1 = 1.0 - cosW0;
                    b2 = (1.0 - cosW0) / 2.0;
                    a0 = 1.0 + alpha;
                    a1 = -2.0 * cosW0;
                    a2 = 1.0 - alpha;
                    useCascade = band.Slope >= 24;
                    break;
                case EQBandType.LowShelf:
                {
                    // A is the square root of the linear gain. Example: +6 dB gives A = 10^0.15 =
                    // 1.413, and the shelf reaches A² ≈ 2.0, which is +6 dB.
                    double A = Math.Pow(10.0, band.GainDb / 40.0);
                    double sqrtA = Math.Sqrt(A);
                    // Shelf steepness comes from Q through a square root. Q = 0.71 with 0 dB gain
                    // gives (2)(0.408)+2 = 2.82. Large gain with high Q would make the term
                    // negative, so it is kept at 0.01 or more: the shelf resonates no more than
                    // Q 10.
                    double shelfAlpha = (sinW0 / 2.0) * Math.Sqrt(Math.Max((A + 1.0 / A) * (1.0 / band.Q - 1.0) + 2.0, 0.01));
                    b0 = A * ((A + 1.0) - (A - 1.0) * cosW0 + 2.0 * sqrtA * shelfAlpha);
                    b1 = 2.0 * A * ((A - 1.0) - (A + 1.0) * cosW0);
                    b2 = A * ((A + 1.0) - (A - 1.0) * cosW0 - 2.0 * sqrtA * shelfAlpha);
                    a0 = (A + 1.0) + (A - 1.0) * cosW0 + 2.0 * sqrtA * shelfAlpha;
                    a1 = -2.0 * ((A - 1.0) + (A + 1.0) * cosW0);
                    a2 = (A + 1.0) + (A - 1.0) * cosW0 - 2.0 * sqrtA * shelfAlpha;
                    break;
                }
                case EQBandType.HighShelf:
                {
                    double A = Math.Pow(10.0, band.GainDb / 40.0);
                    double sqrtA = Math.Sqrt(A);
                    double shelfAlpha = (sinW0 / 2.0) * Math.Sqrt(Math.Max((A + 1.0 / A) * (1.0 / band.Q - 1.0) + 2.0, 0.01));
                    b0 = A * ((A + 1.0) + (A - 1.0) * cosW0 + 2.0 * sqrtA * shelfAlpha);
                    b1 = -2.0 * A * ((A - 1.0) + (A + 1.0) * cosW0);
                    b2 = A * ((A + 1.0) + (A - 1.0) * cosW0 - 2.0 * sqrtA * shelfAlpha);
                    a0 = (A + 1.0) - (A - 1.0) * cosW0 + 2.0 * sqrtA * shelfAlpha;
                    a1 = 2.0 * ((A - 1.0) - (A + 1.0) * cosW0);
                    a2 = (A + 1.0) - (A - 1.0) * cosW0 - 2.0 * sqrtA * shelfAlpha;
                    break;
                }
                default: // Peak
                {
                    // At 0 dB, A is 1, the numerator and denominator match, and the band passes
                    // audio unchanged. At +6 dB the centre gain is A² ≈ 2.0.
                    double A = Math.Pow(10.0, band.GainDb / 40.0);
                    double peakAlpha = sinW0 / (2.0 * Math.Max(band.Q, 0.01));
                    b0 = 1.0 + peakAlpha * A;
                    b1 = -2.0 * cosW0;
                    b2 = 1.0 - peakAlpha * A;
                    a0 = 1.0 + peakAlpha / A;
                    a1 = -2.0 * cosW0;
                    a2 = 1.0 - peakAlpha / A;
                    break;
                }
            }

            // Dividing everything by a0 makes the leading denominator term 1, which is the form
            // the stored B0..A2 coefficients take.
            double invA0 = 1.0 / a0;
            for (int ch = 0; ch < 2; ch++)
            {
                _states[i, ch].B0 = b0 * invA0;
                _states[i, ch].B1 = b1 * invA0;
                _states[i, ch].B2 = b2 * invA0;
                _states[i, ch].A1 = a1 * invA0;
                _states[i, ch].A2 = a2 * invA0;
                _states[i, ch].UseCascade = useCascade;
            }
        }
    }

    /// <summary>
    /// Calculates the combined EQ magnitude response in dB at a given frequency.
    /// Uses the biquad transfer function evaluated at e^(jω₀) on the unit circle.
    /// Used for drawing the EQ response curve overlay on the spectrum analyzer.
    /// </summary>
    public double GetMagnitudeDb(double freqHz)
    {
        // Sums dB across bands, which equals multiplying the linear responses of bands in series.
        double totalDb = 0;
        for (int i = 0; i < BandCount; i++)
        {
            var b = Bands[i];
            if (!b.Enabled) continue;

            // Rebuilds coefficients from the band fields rather than reading _states. The curve
            // therefore follows the settings before Read has picked up the Dirty flags, and a
            // disabled band adds 0 dB.
            double w0b = 2.0 * Math.PI * b.Frequency / _sampleRate;
            double cosW0b = Math.Cos(w0b);
            double sinW0b = Math.Sin(w0b);
            double alphaB = sinW0b / (2.0 * Math.Max(b.Q, 0.01));

            double bb0, bb1, bb2, ba0, ba1, ba2;
            bool cascade = false;

            switch (b.Type)
            {
                case EQBandType.HighPass:
                    bb0 = (1.0 + cosW0b) / 2.0; bb1 = -(1.0 + cosW0b); bb2 = (1.0 + cosW0b) / 2.0;
                    ba0 = 1.0 + alphaB; ba1 = -2.0 * cosW0b; ba2 = 1.0 - alphaB;
                    cascade = b.Slope >= 24;
                    break;
                case EQBandType.LowPass:
                    bb0 = (1.0 - cosW0b) / 2.0; bb1 = 1.0 - cosW0b; bb2 = (1.0 - cosW0b) / 2.0;
                    ba0 = 1.0 + alphaB; ba1 = -2.0 * cosW0b; ba2 = 1.0 - alphaB;
                    cascade = b.Slope >= 24;
                    break;
                case EQBandType.LowShelf:
                {
                    double A = Math.Pow(10.0, b.GainDb / 40.0);
                    double sqA = Math.Sqrt(A);
                    double sa = (sinW0b / 2.0) * Math.Sqrt(Math.Max((A + 1.0 / A) * (1.0 / b.Q - 1.0) + 2.0, 0.01));
                    bb0 = A * ((A + 1.0) - (A - 1.0) * cosW0b + 2.0 * sqA * sa);
                    bb1 = 2.0 * A * ((A - 1.0) - (A + 1.0) * cosW0b);
                    bb2 = A * ((A + 1.0) - (A - 1.0) * cosW0b - 2.0 * sqA * sa);
                    ba0 = (A + 1.0) + (A - 1.0) * cosW0b + 2.0 * sqA * sa;
                    ba1 = -2.0 * ((A - 1.0) + (A + 1.0) * cosW0b);
                    ba2 = (A + 1.0) + (A - 1.0) * cosW0b - 2.0 * sqA * sa;
                    break;
                }
                case EQBandType.HighShelf:
                {
                    double A = Math.Pow(10.0, b.GainDb / 40.0);
                    double sqA = Math.Sqrt(A);
                    double sa = (sinW0b / 2.0) * Math.Sqrt(Math.Max((A + 1.0 / A) * (1.0 / b.Q - 1.0) + 2.0, 0.01));
                    bb0 = A * ((A + 1.0) + (A - 1.0) * cosW0b + 2.0 * sqA * sa);
                    bb1 = -2.0 * A * ((A - 1.0) + (A + 1.0) * cosW0b);
                    bb2 = A * ((A + 1.0) + (A - 1.0) * cosW0b - 2.0 * sqA * sa);
                    ba0 = (A + 1.0) - (A - 1.0) * cosW0b + 2.0 * sqA * sa;
                    ba1 = 2.0 * ((A - 1.0) - (A + 1.0) * cosW0b);
                    ba2 = (A + 1.0) - (A - 1.0) * cosW0b - 2.0 * sqA * sa;
                    break;
                }
                default:
                {
                    double A = Math.Pow(10.0, b.GainDb / 40.0);
                    double pa = sinW0b / (2.0 * Math.Max(b.Q, 0.01));
                    bb0 = 1.0 + pa * A; bb1 = -2.0 * cosW0b; bb2 = 1.0 - pa * A;
                    ba0 = 1.0 + pa / A; ba1 = -2.0 * cosW0b; ba2 = 1.0 - pa / A;
                    break;
                }
            }

            // Evaluate at target frequency
            double w0t = 2.0 * Math.PI * freqHz / _sampleRate;
            double cosT = Math.Cos(w0t);
            double sinT = Math.Sin(w0t);
            double cosT2 = Math.Cos(2.0 * w0t);
            double sinT2 = Math.Sin(2.0 * w0t);
            double invA0 = 1.0 / ba0;
            double nb0 = bb0 * invA0, nb1 = bb1 * invA0, nb2 = bb2 * invA0;
            double na1 = ba1 * invA0, na2 = ba2 * invA0;

            // Evaluates (b0 + b1·e^-jω + b2·e^-2jω) / (1 + a1·e^-jω + a2·e^-2jω), split into real
            // and imaginary parts with Euler's formula.
            double numRe = nb0 + nb1 * cosT + nb2 * cosT2;
            double numIm = -nb1 * sinT - nb2 * sinT2;
            double denRe = 1.0 + na1 * cosT + na2 * cosT2;
            double denIm = -na1 * sinT - na2 * sinT2;

            double numMag2 = numRe * numRe + numIm * numIm;
            double denMag2 = denRe * denRe + denIm * denIm;
            // Takes the ratio of squared magnitudes, so 10·log10 gives the 20·log10 amplitude
            // figure. At 0 Hz an enabled high-pass numerator sums to zero, and the result is
            // negative infinity.
            double bandDb = 10.0 * Math.Log10(numMag2 / denMag2);
            if (cascade) bandDb *= 2.0; // 2 cascaded biquads

            totalDb += bandDb;
        }
        return totalDb;
    }

    /// <summary>
    /// Returns the latest 4096 output samples (mono) for spectrum analysis.
    /// Returns null if no new data is ready since last call.
    /// </summary>
    public float[]? GetCapturedSamples()
    {
        // Reading and clearing the flag consumes the buffer even when the silence test below then
        // returns null.
        if (!_captureReady) return null;
        _captureReady = false;

        // Picks the buffer the writer is not filling. After A fills, the swap flag is 1, the
        // writer moves on to B and this returns A.
        var src = _captureSwap == 0 ? _captureBufB : _captureBufA;
        // Only return if there's actual signal (avoid analyzing silence)
        double rms = 0;
        for (int i = 0; i < CaptureSize; i++)
            rms += src[i] * (double)src[i];
        // An RMS below 0.001 (about −60 dBFS) counts as silence and yields null.
        if (Math.Sqrt(rms / CaptureSize) < 0.001)
            return null;

        // Hands back a private copy, so the caller keeps stable data while the writer overwrites
        // the source buffer on a later pass.
        var copy = new float[CaptureSize];
        Array.Copy(src, copy, CaptureSize);
        return copy;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // Source samples are read first and then filtered in place; the count from the source is
        // returned unchanged on every path.
        int read = _source.Read(buffer, offset, count);
        // Bypass when disabled
        if (!_enabled)
        {
            if (CaptureEnabled) CaptureOutput(buffer, offset, read);
            return read;
        }

        // Check if any band needs processing — skip entirely if all disabled
        bool anyEnabled = false;
        // With every band off, coefficients are not updated. Dirty flags stay set until a Read
        // finds some band enabled.
        for (int band = 0; band < BandCount; band++)
            if (Bands[band].Enabled) { anyEnabled = true; break; }

        if (!anyEnabled)
        {
            if (CaptureEnabled) CaptureOutput(buffer, offset, read);
            return read;
        }

        // Runs on the audio thread, so coefficients change only between buffers, never in the
        // middle of one.
        UpdateCoefficients();

        int channels = WaveFormat.Channels;

        // Mono path — single loop, no interleaving branches
        if (channels == 1)
        {
            // Each band filters the whole buffer before the next band starts; per-band state keeps
            // every filter continuous across calls.
            for (int band = 0; band < BandCount; band++)
            {
                if (!Bands[band].Enabled) continue;
                for (int n = offset; n < offset + read; n++)
                    buffer[n] = _states[band, 0].Process(buffer[n]);
            }
        }
        else
        {
            // Stereo or multi-channel: process each interleaved channel
            for (int band = 0; band < BandCount; band++)
            {
                if (!Bands[band].Enabled) continue;
                // Steps one frame at a time. Only channel 0 and 1 states exist, so samples of any
                // further channels are left as read.
                for (int n = offset; n < offset + read; n += channels)
                {
                    buffer[n] = _states[band, 0].Process(buffer[n]);
                    if (channels >= 2)
                        buffer[n + 1] = _states[band, 1].Process(buffer[n + 1]);
                }
            }
        }

        // Capture output for spectrum analysis (after all filtering)
        if (CaptureEnabled)
            CaptureOutput(buffer, offset, read);

        return read;
    }

    /// <summary>Writes output samples to capture buffers for spectrum FFT.</summary>
    private void CaptureOutput(float[] buffer, int offset, int count)
    {
        // Must see post-filter samples, which is why Read calls it last on the processing path.
        var dest = _captureSwap == 0 ? _captureBufA : _captureBufB;
        int channels = WaveFormat.Channels;

        // Write one mono sample per frame for the FFT
        for (int n = 0; n < count; n += channels)
        {
            // Uses the first sample of each frame, averaged with the second when there is one.
            // Example: L 0.4, R 0.2 gives 0.3.
            float sample = buffer[offset + n];
            // Mix to mono if stereo
            if (channels >= 2)
                sample = (sample + buffer[offset + n + 1]) * 0.5f;

            dest[_captureWriteIdx] = sample;
            _captureWriteIdx++;

            // 4096 mono frames fill a buffer. For stereo that is 8192 interleaved samples, which
            // can span several Read calls.
            if (_captureWriteIdx >= CaptureSize)
            {
                _captureWriteIdx = 0;
                _captureSwap = _captureSwap == 0 ? 1 : 0;
                _captureReady = true;
                // Switches target in the middle of the loop so the rest of this block goes on into
                // the other buffer without losing samples.
                dest = _captureSwap == 0 ? _captureBufA : _captureBufB;
            }
        }
    }
}

/// <summary>
/// Single-band compressor with envelope follower and makeup gain.
/// Placed after the parametric EQ in the audio chain.
/// </summary>
public class CompressorProvider : ISampleProvider
{
    private readonly ISampleProvider _source;

    // Compressor parameters
    public float ThresholdDb { get => _thresholdDb; set => _thresholdDb = value; }
    /// <summary>
    /// Ratio ≥ 1 keeps (1 − 1/ratio) in [0, 1), so the stage never boosts. The time minimums keep
    /// the coefficient exponents finite.
    /// </summary>
    public float Ratio { get => _ratio; set => _ratio = Math.Max(1.0f, value); }
    public float AttackMs { get => _attackMs; set => _attackMs = Math.Max(0.1f, value); }
    public float ReleaseMs { get => _releaseMs; set => _releaseMs = Math.Max(1.0f, value); }
    public float MakeupGainDb { get => _makeupGainDb; set => _makeupGainDb = value; }
    public bool Bypass { get => _bypass; set => _bypass = value; }

    /// <summary>
    /// Volatile backing fields let UI threads change settings that Read takes as a snapshot per
    /// buffer.
    /// </summary>
    private volatile float _thresholdDb = -20.0f;
    private volatile float _ratio = 4.0f;
    private volatile float _attackMs = 10.0f;
    private volatile float _releaseMs = 100.0f;
    private volatile float _makeupGainDb = 0.0f;
    private volatile bool _bypass = true;

    // Envelope follower state (in dB domain)
    private double _envDb = -100.0; // current envelope level in dB
    /// <summary>
    /// Deepest gain reduction of the last buffer, as zero or a negative dB value.
    /// </summary>
    private volatile float _currentGainReductionDb = 0f;

    // Peak metering (dB) — written on audio thread, read on UI thread
    private volatile float _currentInputPeakDb = -100f;
    private volatile float _currentOutputPeakDb = -100f;

    public CompressorProvider(ISampleProvider source)
    {
        _source = source;
    }

    /// <summary>
    /// Restarts the envelope from silence (−100 dB) so the next attack begins fresh.
    /// </summary>
    public void Reset()
    {
        _envDb = -100.0;
        _currentGainReductionDb = 0f;
        _currentInputPeakDb = -100f;
        _currentOutputPeakDb = -100f;
    }

    public float CurrentGainReductionDb => _currentGainReductionDb;
    public float CurrentInputPeakDb => _currentInputPeakDb;
    public float CurrentOutputPeakDb => _currentOutputPeakDb;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);

        // While bypassed, audio is untouched and the envelope is frozen; only meters update, and
        // input and output report the same peak.
        if (_bypass)
        {
            _currentGainReductionDb = 0f;
            // Still meter input peak when bypassed
            float bypassPeak = 0f;
            for (int i = 0; i < read; i++)
            {
                float abs = Math.Abs(buffer[offset + i]);
                if (abs > bypassPeak) bypassPeak = abs;
            }
            // Peaks of 1e-10 or less read as −100 dB. Example: a peak of 0.5 gives −6.02 dB.
            float bypassDb = bypassPeak > 1e-10f ? (float)(20.0 * Math.Log10(bypassPeak)) : -100f;
            _currentInputPeakDb = bypassDb;
            _currentOutputPeakDb = bypassDb;
            return read;
        }

        int channels = WaveFormat.Channels;
        int sampleRate = WaveFormat.SampleRate;

        // Pre-compute coefficients
        double attackCoeff = Math.Exp(-1.0 / (sampleRate * _attackMs / 1000.0));
        // Both are one-pole smoothing factors. At 48000 Hz a 10 ms attack gives exp(−1/480) ≈
        // 0.99792, and a 100 ms release gives exp(−1/4800) ≈ 0.99979.
        double releaseCoeff = Math.Exp(-1.0 / (sampleRate * _releaseMs / 1000.0));
        // Settings are copied once so a change mid-buffer cannot mix old and new values.
        float threshold = _thresholdDb;
        float ratio = _ratio;
        float makeup = (float)Math.Pow(10.0, _makeupGainDb / 20.0);

        // Works on a local copy and writes it back after the loop, so the envelope carries on
        // between buffers.
        double envDb = _envDb;
        float lastGr = 0f;
        float minGr = 0f;
        float inputPeak = 0f;
        float outputPeak = 0f;

        for (int n = 0; n < read; n += channels)
        {
            // Compute input level (peak across channels)
            float maxAbs = 0f;
            // The bound on read guards a partial last frame when read is not a multiple of the
            // channel count.
            for (int ch = 0; ch < channels && n + ch < read; ch++)
            {
                float abs = Math.Abs(buffer[offset + n + ch]);
                if (abs > maxAbs) maxAbs = abs;
            }

            // Track input peak
            if (maxAbs > inputPeak) inputPeak = maxAbs;

            // Convert to dB (avoid log(0))
            double inputDb = maxAbs > 1e-10f ? 20.0 * Math.Log10(maxAbs) : -100.0;

            // Envelope follower: attack when level rises, release when it falls
            double coeff = inputDb > envDb ? attackCoeff : releaseCoeff;
            // Moves the envelope a fraction (1 − coeff) toward the frame level, in dB, once per
            // frame.
            envDb = coeff * envDb + (1.0 - coeff) * inputDb;

            // Compute gain reduction in dB (only when above threshold, negative value)
            double grDb = 0.0;
            // Example: threshold −20, ratio 4, envelope −8 gives (−12)·0.75 = −9 dB. The output
            // sits 3 dB over the threshold, which is 12 dB over divided by 4.
            if (envDb > threshold)
            {
                // Gain reduction = (threshold - envelope) * (1 - 1/ratio)
                grDb = (threshold - envDb) * (1.0 - 1.0 / ratio);
            }

            lastGr = (float)grDb;
            // Keeps the most negative value, so the meter shows the deepest reduction in the
            // buffer rather than the last one.
            if (lastGr < minGr) minGr = lastGr;

            // Apply: negative gain (reduction) + makeup
            float gain = (float)(Math.Pow(10.0, grDb / 20.0)) * makeup;

            // The same gain is applied to every channel of the frame, so the stereo image does not
            // shift.
            for (int ch = 0; ch < channels && n + ch < read; ch++)
            {
                buffer[offset + n + ch] *= gain;
                float absOut = Math.Abs(buffer[offset + n + ch]);
                if (absOut > outputPeak) outputPeak = absOut;
            }
        }

        // Meter values are published once per buffer for the UI thread to poll.
        _envDb = envDb;
        _currentGainReductionDb = minGr;
        _currentInputPeakDb = inputPeak > 1e-10f ? (float)(20.0 * Math.Log10(inputPeak)) : -100f;
        _currentOutputPeakDb = outputPeak > 1e-10f ? (float)(20.0 * Math.Log10(outputPeak)) : -100f;
        return read;
    }
}

/// <summary>
/// Smooth gain provider with click-free ramping across each buffer.
/// Tracks peak level since last reset for meter display.
/// </summary>
public class MasterGainProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private volatile float _gain = 1.0f;
    /// <summary>
    /// Gain reached at the end of the previous buffer; the next ramp starts from it.
    /// </summary>
    private float _currentGain = 1.0f;
    /// <summary>
    /// Linear peak after gain, kept until ResetPeak.
    /// </summary>
    private float _peakLevel = 0f;

    public float Gain { get => _gain; set => _gain = value; }
    public float PeakLevel => _peakLevel;
    public void ResetPeak() => _peakLevel = 0f;

    public MasterGainProvider(ISampleProvider source) => _source = source;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        // Read once so the ramp aims at a single target even if Gain changes during the loop.
        float targetGain = _gain;

        // Linear ramp from the previous gain to the target across this buffer
        float gainStep = read > 0 ? (targetGain - _currentGain) / read : 0f;
        float g = _currentGain;

        float peak = _peakLevel;
        // Example: current 1.0, target 0.5, read 4 gives a step of −0.125 and gains of 0.875,
        // 0.75, 0.625 and 0.5. The step is per sample, so the channels of one frame get slightly
        // different gains.
        for (int i = offset; i < offset + read; i++)
        {
            g += gainStep;
            buffer[i] *= g;
            float abs = Math.Abs(buffer[i]);
            if (abs > peak) peak = abs;
        }

        // With read 0 the step is zero and no sample is changed, yet the target is still adopted,
        // so the next buffer starts at the new gain.
        _currentGain = targetGain;
        _peakLevel = peak;
        return read;
    }
}

/// <summary>
/// Pass-through provider that tracks the largest absolute sample per channel since the last
/// ResetPeak, for the wave editor's level meter. A mono source reports the same peak on both sides.
/// </summary>
public class PeakMeterSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private volatile float _peakL = 0f;
    private volatile float _peakR = 0f;

    public float PeakL => _peakL;
    public float PeakR => _peakR;
    public void ResetPeak() { _peakL = 0f; _peakR = 0f; }

    public PeakMeterSampleProvider(ISampleProvider source) => _source = source;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        int channels = WaveFormat.Channels;
        // Starts from the stored peaks, so values build up across calls until ResetPeak.
        float peakL = _peakL, peakR = _peakR;

        for (int n = offset; n < offset + read; n += channels)
        {
            float l = Math.Abs(buffer[n]);
            // Channels past the second are not metered; mono feeds both sides.
            float r = channels >= 2 && n + 1 < offset + read ? Math.Abs(buffer[n + 1]) : l;
            // Local peaks are written back once after the loop, so a reader sees each field change
            // at most once per buffer.
            if (l > peakL) peakL = l;
            if (r > peakR) peakR = r;
        }

        _peakL = peakL;
        _peakR = peakR;
        return read;
    }
}
