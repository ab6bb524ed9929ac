/*
 * Checks LoudnessMeter.Measure against three known cases: a steady -20 dBFS stereo sine, digital
 * silence, and a clip too short for a loudness range. Amplitude 0.1 is -20 dBFS, so integrated
 * loudness and true peak are both expected within about half a dB of -20.
 */
using Xunit;

namespace GuitarVideoBuilder.Tests;

public class LoudnessTests
{
    [Fact]
    public void StereoSineAtMinus20DbfsMeasuresMinus20Lufs()
    {
        // Five seconds of stereo audio at 48 kHz.
        var s = TestAudio.Sine(1000, 0.1, 48000 * 5, channels: 2);

        var r = LoudnessMeter.Measure(s, 48000, 2);

        Assert.InRange(r.IntegratedLufs, -20.5, -19.5);
        Assert.InRange(r.TruePeakDbtp, -20.3, -19.7);
    }

    [Fact]
    public void SilenceIsNegativeInfinity()
    {
        // Four seconds of stereo zeros, for which both readings must be negative infinity rather
        // than a finite floor.
        var r = LoudnessMeter.Measure(new float[48000 * 4 * 2], 48000, 2);

        Assert.Equal(double.NegativeInfinity, r.IntegratedLufs);
        Assert.Equal(double.NegativeInfinity, r.TruePeakDbtp);
    }

    [Fact]
    public void UnderThreeSecondsTheLoudnessRangeIsZero()
    {
        // Two seconds at two very different levels would have a wide range if it were measured.
        var s = TestAudio.Sine(1000, 0.5, 96000);
        // Multiplying the second second by 0.01 drops it 40 dB, from amplitude 0.5 to 0.005.
        for (int i = 48000; i < s.Length; i++) s[i] *= 0.01f;

        Assert.Equal(0, LoudnessMeter.Measure(s, 48000, 1).Lra);
    }
}
