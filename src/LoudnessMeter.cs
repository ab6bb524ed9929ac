/*
 * Measures the loudness of interleaved float audio and returns integrated loudness in LUFS, true
 * peak in dBTP and loudness range in LU. Measure first cuts the requested frame range out of the
 * input and splits it into one buffer per channel. For each channel, in parallel, it takes an
 * oversampled peak and runs the two-biquad K-weighting chain. It then turns each weighted channel
 * into a prefix sum of squares. The integrated and range calculations both read these shared
 * prefix sums, so any block's mean square costs two lookups per channel.
 */
namespace GuitarVideoBuilder;

using System.Runtime.InteropServices;

/// <summary>
/// Provides ITU-R BS.1770-4 / EBU R128 compliant loudness measurement.
/// Calculates Integrated Loudness (LUFS), True Peak (dBTP), and Loudness Range (LRA).
/// </summary>
public static class LoudnessMeter
{
    /// <summary>
    /// Measures audio loudness according to ITU-R BS.1770-4 and EBU R128 standards.
    /// </summary>
    public static LoudnessResult Measure(float[] samples, int sampleRate, int channels, long startSample = 0, long endSample = -1)
    {
        // Integer division drops a trailing partial frame; for example, 7 samples in stereo give 3
        // frames.
        var totalFrames = samples.Length / channels;

        startSample = Math.Clamp(startSample, 0, totalFrames);
        // A negative endSample means measure to the end of the input. A positive endSample below
        // startSample is raised to startSample, so start 100 and end 50 gives an empty range.
        endSample = endSample < 0 ? totalFrames : Math.Clamp(endSample, startSample, totalFrames);

        // The range is in frames, not samples, so frameCount is the number of samples in each
        // channel buffer.
        var frameCount = (int)(endSample - startSample);
        if (frameCount == 0)
            return new LoudnessResult(double.NegativeInfinity, double.NegativeInfinity, 0);

        // Deinterleave to separate channel buffers for better cache efficiency
        var channelData = Deinterleave(samples, channels, startSample, endSample);

        // Process channels in parallel - true peak and K-weighting are independent per channel
        var perChannelPeak = new double[channels];
        var kWeighted = new float[channels][];

        // Each iteration writes only its own channel's slot in both arrays, so the parallel loop
        // needs no locking.
        Parallel.For(0, channels, ch =>
        {
            perChannelPeak[ch] = CalculateChannelTruePeak(channelData[ch]);
            kWeighted[ch] = ApplyKWeighting(channelData[ch], sampleRate);
        });

        // Aggregate true peak across channels
        var maxTruePeak = 0.0;
        // The maximum starts at 0.0, so all-silent input keeps it at zero and the next line
        // reports negative infinity.
        for (var ch = 0; ch < channels; ch++)
        {
            if (perChannelPeak[ch] > maxTruePeak)
                maxTruePeak = perChannelPeak[ch];
        }

        // The peak is a linear magnitude, so 20·log10 gives dB; a peak of 0.5 gives about -6.02
        // dBTP.
        var truePeakDb = maxTruePeak > 0 ? 20 * Math.Log10(maxTruePeak) : double.NegativeInfinity;

        // Build cumulative sum of squares per channel (prefix sums for O(1) window queries)
        // Build per-channel cumulative sums in parallel
        var cumSumSq = new double[channels][];
        Parallel.For(0, channels, ch =>
        {
            cumSumSq[ch] = BuildCumulativeSumOfSquares(kWeighted[ch]);
        });

        // Calculate Integrated Loudness using 400ms blocks with 75% overlap
        // BS.1770-4 specifies 400ms blocks for integrated loudness and LRA
        var weights = GetChannelWeights(channels);
        // The length has to be read before kWeighted is cleared on the next line. From here on
        // only the prefix sums are used.
        var length = kWeighted[0].Length;
        kWeighted = null!; // Release original arrays to reduce memory pressure

        var integratedLufs = CalculateIntegratedLoudness(cumSumSq, length, sampleRate, weights);
        var lra = CalculateLra(cumSumSq, length, sampleRate, weights);

        return new LoudnessResult(integratedLufs, truePeakDb, lra);
    }

    /// <summary>
    /// Returns n+1 entries with result[0] = 0, so the sum of squares over samples [a, b) is
    /// result[b] - result[a]. Accumulating in double keeps long inputs from losing the precision a
    /// float running sum would.
    /// </summary>
    private static double[] BuildCumulativeSumOfSquares(float[] kWeighted)
    {
        var n = kWeighted.Length;
        var result = new double[n + 1];
        double sum = 0;

        for (var i = 0; i < n; i++)
        {
            var sample = (double)kWeighted[i];
            sum += sample * sample;
            result[i + 1] = sum;
        }

        return result;
    }

    /// <summary>
    /// Reads frame i, channel ch from index (startSample + i)·channels + ch. Taking baseOffset as a
    /// long keeps the start offset from overflowing int.
    /// </summary>
    private static float[][] Deinterleave(float[] samples, int channels, long startSample, long endSample)
    {
        var frameCount = (int)(endSample - startSample);
        var result = new float[channels][];
        for (var ch = 0; ch < channels; ch++)
            result[ch] = new float[frameCount];

        var baseOffset = startSample * channels;
        for (var i = 0; i < frameCount; i++)
        {
            for (var ch = 0; ch < channels; ch++)
                result[ch][i] = samples[baseOffset + (i * channels) + ch];
        }

        return result;
    }

    /// <summary>
    /// Applies K-weighting filter (two-stage: pre-filter and RLB) per ITU-R BS.1770-4.
    /// </summary>
    private static float[] ApplyKWeighting(float[] input, int sampleRate)
    {
        // Stage 1: Pre-filter (high shelf)
        (var preB0, var preB1, var preB2, var preA1, var preA2) = CalcPreFilterCoeffs(sampleRate);
        // The pre-filter and the high-pass are applied in this order, and each pass starts from
        // zero filter state. Coefficients are recomputed for each channel call from the sample
        // rate alone.
        var temp = ApplyBiquad(input, preB0, preB1, preB2, preA1, preA2);

        // Stage 2: RLB (high-pass)
        (var rlbB0, var rlbB1, var rlbB2, var rlbA1, var rlbA2) = CalcRlbCoeffs(sampleRate);
        return ApplyBiquad(temp, rlbB0, rlbB1, rlbB2, rlbA1, rlbA2);
    }

    /// <summary>
    /// Pre-filter coefficients (High Shelf) for K-weighting.
    /// Frequency: 1681.974450955533 Hz, Gain: +4.0 dB, Q: 0.7071752369554196
    /// </summary>
    private static (double B0, double B1, double B2, double A1, double A2) CalcPreFilterCoeffs(double sampleRate)
    {
        const double f0 = 1681.974450955533;
        const double G = 3.999843853973347;
        const double Q = 0.7071752369554196;

        // K = tan(π·f0/fs) is the bilinear-transform prewarp. Because of it the shelf lands at f0
        // whatever the sample rate.
        var K = Math.Tan(Math.PI * f0 / sampleRate);
        var Vh = Math.Pow(10.0, G / 20.0);
        var Vb = Math.Pow(Vh, 0.4996667741545416);

        // Every coefficient is divided by a0, so ApplyBiquad can treat the leading denominator
        // term as 1.
        var a0 = 1.0 + (K / Q) + (K * K);
        var b0 = (Vh + (Vb * K / Q) + (K * K)) / a0;
        var b1 = 2.0 * ((K * K) - Vh) / a0;
        var b2 = (Vh - (Vb * K / Q) + (K * K)) / a0;
        var a1 = 2.0 * ((K * K) - 1.0) / a0;
        var a2 = (1.0 - (K / Q) + (K * K)) / a0;

        return (b0, b1, b2, a1, a2);
    }

    /// <summary>
    /// RLB filter coefficients (High Pass) for K-weighting.
    /// Frequency: 38.13547087602444 Hz, Q: 0.5003270373238773
    /// </summary>
    private static (double B0, double B1, double B2, double A1, double A2) CalcRlbCoeffs(double sampleRate)
    {
        const double f0 = 38.13547087602444;
        const double Q = 0.5003270373238773;

        var K = Math.Tan(Math.PI * f0 / sampleRate);

        var a0 = 1.0 + (K / Q) + (K * K);
        // The numerator is fixed at 1, -2, 1 scaled by 1/a0, which gives a second-order high-pass
        // with zeros at DC.
        var b0 = 1.0 / a0;
        var b1 = -2.0 / a0;
        var b2 = 1.0 / a0;
        var a1 = 2.0 * ((K * K) - 1.0) / a0;
        var a2 = (1.0 - (K / Q) + (K * K)) / a0;

        return (b0, b1, b2, a1, a2);
    }

    private static float[] ApplyBiquad(float[] input, double b0, double b1, double b2, double a1, double a2)
    {
        var length = input.Length;
        var output = new float[length];

        double x1 = 0, x2 = 0;
        double y1 = 0, y2 = 0;

        for (var i = 0; i < length; i++)
        {
            var x0 = (double)input[i];
            var y0 = (b0 * x0) + (b1 * x1) + (b2 * x2) - (a1 * y1) - (a2 * y2);

            output[i] = (float)y0;

            x2 = x1;
            x1 = x0;
            y2 = y1;
            y1 = y0;
        }

        return output;
    }

    /// <summary>
    /// The weights apply by channel position. A 0.0 weight leaves that channel out entirely, as at
    /// index 3 in the 6 and 8 channel layouts. A weight of about 1.414 adds about 1.5 dB, since
    /// 10·log10(1.414) ≈ 1.5. Counts not listed, such as 7 or 9, weight every channel as 1.0.
    /// </summary>
    private static double[] GetChannelWeights(int channels) => channels switch
    {
        1 => [1.0],
        2 => [1.0, 1.0],
        3 => [1.0, 1.0, 1.0],
        4 => [1.0, 1.0, 1.4142135623730951, 1.4142135623730951],
        5 => [1.0, 1.0, 1.0, 1.4142135623730951, 1.4142135623730951],
        6 => [1.0, 1.0, 1.0, 0.0, 1.4142135623730951, 1.4142135623730951],
        8 => [1.0, 1.0, 1.0, 0.0, 1.4142135623730951, 1.4142135623730951, 1.4142135623730951, 1.4142135623730951],
        _ => DefaultAllOnes(channels),
    };

    private static double[] DefaultAllOnes(int n)
    {
        var w = new double[n];
        for (var i = 0; i < n; i++)
            w[i] = 1.0;
        return w;
    }

    /// <summary>
    /// Uses blocks of 0.4 s that advance by 0.1 s. At 48 kHz that is 19200 samples stepping 4800,
    /// so 48000 samples give (48000-19200)/4800+1 = 7 blocks. Samples after the last full block are
    /// not counted.
    /// </summary>
    private static double CalculateIntegratedLoudness(double[][] cumSumSq, int totalSamples, int sampleRate, double[] weights)
    {
        var channels = cumSumSq.Length;
        var blockSize = (int)(0.4 * sampleRate);
        var stepSize = (int)(0.1 * sampleRate);

        // Input shorter than one block skips gating altogether. Measure's early return for empty
        // input keeps totalSamples above zero here.
        if (totalSamples < blockSize)
            return CalculateUngatedLoudness(cumSumSq, totalSamples, weights);

        var blockCount = ((totalSamples - blockSize) / stepSize) + 1;
        var blockLoudnesses = new double[blockCount][];
        var blockLoudnessDb = new double[blockCount];

        for (var b = 0; b < blockCount; b++)
        {
            var blockStart = b * stepSize;

            var channelMs = new double[channels];
            var weightedSum = 0.0;

            for (var ch = 0; ch < channels; ch++)
            {
                var meanSquare = (cumSumSq[ch][blockStart + blockSize] - cumSumSq[ch][blockStart]) / blockSize;
                channelMs[ch] = meanSquare;
                weightedSum += weights[ch] * meanSquare;
            }

            // Per-channel mean squares are kept for each block. This lets the gated averages below
            // be taken in the power domain, not by averaging dB values.
            blockLoudnesses[b] = channelMs;
            blockLoudnessDb[b] = weightedSum > 0 ? -0.691 + (10.0 * Math.Log10(weightedSum)) : double.NegativeInfinity;
        }

        // Stage 1: Absolute threshold (-70 LUFS)
        var absoluteGated = new List<int>();
        for (var b = 0; b < blockLoudnessDb.Length; b++)
        {
            // A block passes only if it is strictly louder than -70. A silent block's negative
            // infinity always fails.
            if (blockLoudnessDb[b] > -70.0)
                absoluteGated.Add(b);
        }

        if (absoluteGated.Count == 0)
            return double.NegativeInfinity;

        // Stage 2: Relative threshold (10 LU below average)
        var avgChannelMs = new double[channels];
        foreach (var blockIdx in absoluteGated)
        {
            for (var ch = 0; ch < channels; ch++)
                avgChannelMs[ch] += blockLoudnesses[blockIdx][ch];
        }

        var avgWeightedSum = 0.0;
        for (var ch = 0; ch < channels; ch++)
            avgWeightedSum += weights[ch] * avgChannelMs[ch] / absoluteGated.Count;

        // The relative threshold comes from the power average of the blocks that passed the
        // absolute gate. If that average is -23 LUFS, blocks must exceed -33 to count.
        var avgLufs = avgWeightedSum > 0 ? -0.691 + (10.0 * Math.Log10(avgWeightedSum)) : double.NegativeInfinity;
        var relativeThreshold = avgLufs - 10.0;

        var relativeGated = new List<int>();
        foreach (var blockIdx in absoluteGated)
        {
            if (blockLoudnessDb[blockIdx] > relativeThreshold)
                relativeGated.Add(blockIdx);
        }

        if (relativeGated.Count == 0)
            return double.NegativeInfinity;

        // Recalculate with relative gating
        var finalChannelMs = new double[channels];

        foreach (var blockIdx in relativeGated)
        {
            for (var ch = 0; ch < channels; ch++)
                finalChannelMs[ch] += blockLoudnesses[blockIdx][ch];
        }

        var finalWeightedSum = 0.0;
        for (var ch = 0; ch < channels; ch++)
            finalWeightedSum += weights[ch] * finalChannelMs[ch] / relativeGated.Count;

        if (finalWeightedSum <= 0)
            return double.NegativeInfinity;

        // Each result is a weighted mean square mapped through -0.691 + 10·log10. The same mapping
        // is used throughout the file.
        return -0.691 + (10.0 * Math.Log10(finalWeightedSum));
    }

    /// <summary>
    /// Takes a single mean square over the whole weighted signal with no gating. It serves only
    /// inputs shorter than one 0.4 s block.
    /// </summary>
    private static double CalculateUngatedLoudness(double[][] cumSumSq, int length, double[] weights)
    {
        var channels = cumSumSq.Length;
        var weightedSum = 0.0;

        for (var ch = 0; ch < channels; ch++)
        {
            var sum = cumSumSq[ch][length] - cumSumSq[ch][0];
            weightedSum += weights[ch] * sum / length;
        }

        if (weightedSum <= 0)
            return double.NegativeInfinity;

        return -0.691 + (10.0 * Math.Log10(weightedSum));
    }

    /// <summary>
    /// Uses blocks of 3 s that advance by 0.1 s. It returns 0 when the input is shorter than 3 s,
    /// or when fewer than two blocks survive either gate.
    /// </summary>
    private static double CalculateLra(double[][] cumSumSq, int totalSamples, int sampleRate, double[] weights)
    {
        var channels = cumSumSq.Length;
        var blockSize = 3 * sampleRate;
        var stepSize = (int)(0.1 * sampleRate);

        if (totalSamples < blockSize)
            return 0;

        var blockCount = ((totalSamples - blockSize) / stepSize) + 1;
        var blockLoudness = new List<double>(blockCount);

        for (var b = 0; b < blockCount; b++)
        {
            var blockStart = b * stepSize;
            var weightedSum = 0.0;

            for (var ch = 0; ch < channels; ch++)
            {
                var channelSum = cumSumSq[ch][blockStart + blockSize] - cumSumSq[ch][blockStart];
                var meanSquare = channelSum / blockSize;
                weightedSum += weights[ch] * meanSquare;
            }

            blockLoudness.Add(weightedSum > 0 ? -0.691 + (10.0 * Math.Log10(weightedSum)) : double.NegativeInfinity);
        }

        // Absolute gate at -70 LUFS
        var aboveAbsGate = blockLoudness.Where(l => l > -70.0).ToList();
        if (aboveAbsGate.Count < 2)
            return 0;

        // EBU R128 calculation procedure for LRA:
        // 1. Calculate arithmetic mean (in dB-to-power domain) as roughly Gamma_a
        // 2. Convert Gamma_a to LUFS: -0.691 + 10*log10(avg_power)
        // 3. Compute relative gating threshold: gamma_r = gamma_a_lufs - 20 (fixed 20 LU per EBU R128)
        // 4. Apply -20 LU relative gate starting from Gamma_a
        // 5. Compute percentiles on the gated set
        const double relativeGateOffsetLu = 20.0;

        // The block loudnesses are converted back to power, averaged, then converted to LUFS
        // again, so loud blocks dominate the gate reference.
        var avgPower = aboveAbsGate.Average(l => Math.Pow(10.0, (l + 0.691) / 10.0));
        var gammaA = -0.691 + (10.0 * Math.Log10(avgPower));
        var gammaR = gammaA - relativeGateOffsetLu;

        var gated = aboveAbsGate.Where(l => l > gammaR).OrderBy(l => l).ToList();
        if (gated.Count < 2)
            return 0;

        // These are the 10th and 95th percentile positions in the ascending list. With 100 gated
        // blocks, lowIdx is ceil(10)-1 = 9 and highIdx is ceil(95)-1 = 94. The clamps keep both
        // indices in range for small counts.
        var lowIdx = Math.Max(0, (int)Math.Ceiling(gated.Count * 0.1) - 1);
        var highIdx = Math.Min(gated.Count - 1, (int)Math.Ceiling(gated.Count * 0.95) - 1);

        // Because the list is sorted ascending, the difference is never negative.
        return gated[highIdx] - gated[lowIdx];
    }

    // Polyphase branches for 4x oversampling (BS.1770 reference)
    private static readonly double[][] TruePeakCoeffs = new double[][]
    {
        new double[] { 0.0017089843750, 0.0109863281250, -0.0196533203125, 0.0332031250000, -0.0594482421875, 0.1373291015625, 0.9721679687500, -0.1022949218750, 0.0476074218750, -0.0266113281250, 0.0148925781250, -0.0083007812500 },
        new double[] { -0.0291748046875, 0.0292968750000, -0.0517578125000, 0.0891113281250, -0.1665039062500, 0.4650878906250, 0.7797851562500, -0.2003173828125, 0.1015625000000, -0.0582275390625, 0.0330810546875, -0.0189208984375 },
        new double[] { -0.0189208984375, 0.0330810546875, -0.0582275390625, 0.1015625000000, -0.2003173828125, 0.7797851562500, 0.4650878906250, -0.1665039062500, 0.0891113281250, -0.0517578125000, 0.0292968750000, -0.0291748046875 },
        new double[] { -0.0083007812500, 0.0148925781250, -0.0266113281250, 0.0476074218750, -0.1022949218750, 0.9721679687500, 0.1373291015625, -0.0594482421875, 0.0332031250000, -0.0196533203125, 0.0109863281250, 0.0017089843750 },
    };

    /// <summary>
    /// Returns the largest absolute value among four interpolated points per input sample, as a
    /// linear value. Measure converts it to dB. The history starts at zero, so the first 11 samples
    /// are filtered against silence.
    /// </summary>
    private static double CalculateChannelTruePeak(float[] input)
    {
        var length = input.Length;
        var maxPeak = 0.0;

        const int numBranches = 4;
        const int tapsPerBranch = 12;
        var buffer = new double[tapsPerBranch * 2];
        var bufferPos = 0;

        // The four 12-tap rows are copied into one flat array so each phase is a contiguous slice.
        // The rows come in mirrored pairs: row 3 is row 0 reversed, and row 2 is row 1 reversed.
        var coeffs = new double[numBranches * tapsPerBranch];
        for (var i = 0; i < numBranches; i++)
        {
            for (var j = 0; j < tapsPerBranch; j++)
                coeffs[(i * tapsPerBranch) + j] = TruePeakCoeffs[i][j];
        }

        for (var i = 0; i < length; i++)
        {
            var sample = (double)input[i];

            buffer[bufferPos] = sample;
            // Each sample is written twice, 12 slots apart. That way buffer[readEnd - n] is always
            // the sample n steps back, for n from 0 to 11, without a wraparound check.
            buffer[bufferPos + tapsPerBranch] = sample;
            var readEnd = bufferPos + tapsPerBranch;

            for (var branch = 0; branch < numBranches; branch++)
            {
                var branchOffset = branch * tapsPerBranch;
                var interpolated = 0.0;

                for (var n = 0; n < tapsPerBranch; n++)
                    interpolated += coeffs[branchOffset + n] * buffer[readEnd - n];

                var absVal = Math.Abs(interpolated);
                if (absVal > maxPeak)
                    maxPeak = absVal;
            }

            bufferPos++;
            if (bufferPos == tapsPerBranch)
                bufferPos = 0;
        }

        return maxPeak;
    }

    /// <summary>
    /// Result of loudness measurement.
    /// </summary>
    public record LoudnessResult(
        double IntegratedLufs,
        double TruePeakDbtp,
        double Lra);
}
