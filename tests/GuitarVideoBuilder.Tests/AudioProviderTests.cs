/*
 * Drives the EQ, compressor, master gain and peak meter through ArraySampleProvider, then compares
 * the output with levels worked out in decibels. Level checks use TestAudio.PeakDb over the second
 * half of the output, so filter and envelope start-up has passed before anything is measured. Each
 * test builds its own provider chain, because the source keeps a read position and is used up
 * after one pass.
 */
using Xunit;

namespace GuitarVideoBuilder.Tests;

public class ParametricEqTests
{
    /// <summary>
    /// At the helper's default 48 kHz, 48000 frames is one second of audio.
    /// </summary>
    private const int Frames = 48000;

    [Fact]
    public void PeakBandRaisesToneByItsGainAndMagnitudeAgrees()
    {
        // Amplitude 0.1 is -20 dBFS, which is the reference subtracted when the peak is checked
        // below.
        var eq = new ParametricEQProvider(new ArraySampleProvider(TestAudio.Sine(1000, 0.1, Frames)));
        var band = eq.Bands[4];
        // The test relies on band index 4 being a peak band by default.
        Assert.Equal(EQBandType.Peak, band.Type);
        band.Frequency = 1000f;
        band.GainDb = 12f;
        band.Enabled = true;

        var outp = TestAudio.ReadAll(eq, Frames);

        // The boost is the output peak minus the -20 dBFS input, so a 12 dB band should measure
        // between 11.5 and 12.5 dB.
        Assert.InRange(TestAudio.PeakDb(outp, Frames / 2, Frames) - (-20), 11.5, 12.5);
        // GetMagnitudeDb reports the band's computed response, and it must agree with the measured
        // boost to within 0.1 dB.
        Assert.InRange(eq.GetMagnitudeDb(1000), 11.9, 12.1);
    }

    [Fact]
    public void HighPassAtSlope24CutsBelowCornerMoreThanSlope12()
    {
        // Returns the level change at 100 Hz, two octaves below the 400 Hz corner, after taking
        // off the input level of 20·log10(0.5) ≈ -6.02 dB.
        double CutDb(int slope)
        {
            var eq = new ParametricEQProvider(new ArraySampleProvider(TestAudio.Sine(100, 0.5, Frames)));
            eq.Bands[0].Frequency = 400f;
            eq.Bands[0].Slope = slope;
            eq.Bands[0].Enabled = true;
            return TestAudio.PeakDb(TestAudio.ReadAll(eq, Frames), Frames / 2, Frames) - 20 * Math.Log10(0.5);
        }

        double cut12 = CutDb(12), cut24 = CutDb(24);
        Assert.True(cut12 < -15, $"slope 12 cut {cut12:0.0} dB");
        // Going from slope 12 to slope 24 must add more than 15 dB of cut on top of the slope-12
        // result.
        Assert.True(cut24 < cut12 - 15, $"slope 24 cut {cut24:0.0} dB vs {cut12:0.0} dB");
    }

    [Fact]
    public void ShelvesAtHighGainAndHighQStayFinite()
    {
        // Indices 1 and 6 are the bands this test treats as shelves, and extreme gain and Q must
        // not produce NaN or infinity in either the audio or the reported response.
        foreach (int i in new[] { 1, 6 })
        {
            var eq = new ParametricEQProvider(new ArraySampleProvider(TestAudio.Sine(1000, 0.1, 4800)));
            eq.Bands[i].GainDb = 24f;
            eq.Bands[i].Q = 10f;
            eq.Bands[i].Enabled = true;

            Assert.All(TestAudio.ReadAll(eq, 4800), s => Assert.True(float.IsFinite(s)));
            // The band's label is the failure message, so it names the band that broke.
            Assert.True(double.IsFinite(eq.GetMagnitudeDb(eq.Bands[i].Frequency)), eq.Bands[i].Label);
        }
    }

    [Fact]
    public void DisabledProviderPassesSamplesUnchanged()
    {
        var input = TestAudio.Sine(1000, 0.3, 4800, channels: 2);
        // With the provider disabled, a boosted and enabled band must still leave every stereo
        // sample identical.
        var eq = new ParametricEQProvider(new ArraySampleProvider(input, channels: 2)) { Enabled = false };
        eq.Bands[4].GainDb = 12f;
        eq.Bands[4].Enabled = true;

        Assert.Equal(input, TestAudio.ReadAll(eq, input.Length));
    }
}

public class CompressorTests
{
    [Fact]
    public void ToneTwentyDbOverThresholdAtRatioFourSettlesToFifteenDbReduction()
    {
        const int frames = 48000;
        // A -20 dBFS sine over a -40 dB threshold.
        var comp = new CompressorProvider(new ArraySampleProvider(TestAudio.Sine(1000, 0.1, frames)))
        {
            // The tone is 20 dB over the threshold, and a 4:1 ratio leaves 5 dB above it. Gain
            // reduction should therefore settle near -15 dB, and the -20 dBFS tone should come out
            // near -35 dBFS.
            ThresholdDb = -40f, Ratio = 4f, AttackMs = 1f, ReleaseMs = 500f, Bypass = false
        };

        var outp = TestAudio.ReadAll(comp, frames);

        // CurrentGainReductionDb is read as a negative number of dB.
        Assert.InRange(comp.CurrentGainReductionDb, -16.5f, -14.5f);
        Assert.InRange(TestAudio.PeakDb(outp, frames / 2, frames), -36.5, -33.5);
    }

    [Fact]
    public void BypassLeavesSamplesAsTheyAre()
    {
        var input = TestAudio.Sine(1000, 0.9, 4800);
        var comp = new CompressorProvider(new ArraySampleProvider(input)) { ThresholdDb = -40f, Bypass = true };

        Assert.Equal(input, TestAudio.ReadAll(comp, input.Length));
        // In bypass the reduction reading stays at exactly zero.
        Assert.Equal(0f, comp.CurrentGainReductionDb);
    }
}

public class GainAndMeterTests
{
    [Fact]
    public void MasterGainReachesNewGainByEndOfOneBuffer()
    {
        var ones = Enumerable.Repeat(1f, 2000).ToArray();
        var gain = new MasterGainProvider(new ArraySampleProvider(ones)) { Gain = 0.5f };
        var buf = new float[1000];

        // The gain ramps to 0.5 across this one buffer, so the first sample is still near 1 and
        // the last sample equals 0.5.
        gain.Read(buf, 0, 1000);

        Assert.True(buf[0] > 0.99f);
        Assert.Equal(0.5f, buf[999], 4);
        // Once the new gain is reached, it holds flat for the whole next buffer.
        gain.Read(buf, 0, 1000);
        Assert.All(buf, s => Assert.Equal(0.5f, s, 4));
    }

    [Fact]
    public void MasterGainPeakHoldsUntilReset()
    {
        var input = new float[] { 0.2f, -0.8f, 0.1f, 0.3f, 0.1f, 0.2f };
        var gain = new MasterGainProvider(new ArraySampleProvider(input));
        var buf = new float[3];

        gain.Read(buf, 0, 3);
        // The second block peaks at only 0.3, so PeakLevel must keep the 0.8 from the first read
        // until ResetPeak.
        gain.Read(buf, 0, 3);
        Assert.Equal(0.8f, gain.PeakLevel);
        gain.ResetPeak();
        Assert.Equal(0f, gain.PeakLevel);
    }

    [Fact]
    public void PeakMeterKeepsLeftAndRightApartUntilReset()
    {
        // The samples are interleaved left/right pairs: left is 0.1, -0.4, 0.3 (peak 0.4) and
        // right is -0.7, 0.2, 0.1 (peak 0.7).
        var stereo = new float[] { 0.1f, -0.7f, -0.4f, 0.2f, 0.3f, 0.1f };
        var meter = new PeakMeterSampleProvider(new ArraySampleProvider(stereo, channels: 2));
        var buf = new float[6];

        // The meter must pass the audio through untouched and return the full count.
        Assert.Equal(6, meter.Read(buf, 0, 6));
        Assert.Equal(stereo, buf);
        Assert.Equal(0.4f, meter.PeakL);
        Assert.Equal(0.7f, meter.PeakR);
        meter.ResetPeak();
        Assert.Equal(0f, meter.PeakL);
        Assert.Equal(0f, meter.PeakR);
    }

    [Fact]
    public void PeakMeterOnMonoReportsSamePeakOnBothSides()
    {
        // With one channel, its peak of 0.6 is reported on both sides.
        var meter = new PeakMeterSampleProvider(new ArraySampleProvider(new[] { 0.2f, -0.6f, 0.1f }));
        meter.Read(new float[3], 0, 3);

        Assert.Equal(0.6f, meter.PeakL);
        Assert.Equal(0.6f, meter.PeakR);
    }
}
