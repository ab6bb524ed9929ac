/*
 * Tests the convolution reverb and the dry/wet mixer with a 12-tap impulse response written to a
 * temporary WAV file. xUnit builds a new instance for each test, so each test gets its own file,
 * created in the constructor and deleted in Dispose. The block size is forced to 8, which fixes
 * where the impulse response appears in the output.
 */
using NAudio.Wave;
using Xunit;

namespace GuitarVideoBuilder.Tests;

public class ReverbTests : IDisposable
{
    private const int Block = 8;
    private static readonly float[] Ir = { 0.9f, -0.5f, 0.25f, 0.1f, -0.05f, 0.4f, 0.3f, -0.2f, 0.15f, 0.1f, 0.05f, 0.02f };
    /// <summary>
    /// The GUID in the name keeps tests running in parallel from sharing a file.
    /// </summary>
    private readonly string _irPath = Path.Combine(Path.GetTempPath(), $"gvb_test_ir_{Guid.NewGuid():N}.wav");

    public ReverbTests()
    {
        // The file is 32-bit float mono at 48 kHz, the same format as ArraySampleProvider's
        // default.
        using var w = new WaveFileWriter(_irPath, WaveFormat.CreateIeeeFloatWaveFormat(48000, 1));
        w.WriteSamples(Ir, 0, Ir.Length);
    }

    public void Dispose() => File.Delete(_irPath);

    private static DryWetMixProvider Mix(float[] input, float dry, float wet, string irPath = null)
    {
        var mix = new DryWetMixProvider(new ArraySampleProvider(input)) { DryGain = dry, WetGain = wet };
        // This is set before enabling and loading, so the convolver works in 8-sample blocks.
        mix.Convolution.OverrideBlockSize = Block;
        mix.Convolution.Enabled = true;
        if (irPath != null) mix.Convolution.LoadIR(irPath);
        // A read of nothing applies the gains at once instead of ramping them over the first buffer.
        mix.Read(new float[1], 0, 0);
        return mix;
    }

    [Fact]
    public void ImpulseThroughWetPathComesOutAsTheIrAfterOneBlock()
    {
        var impulse = new float[64];
        impulse[0] = 1f;
        // With dry at 0 and wet at 1, only the convolved signal is heard.
        var mix = Mix(impulse, dry: 0f, wet: 1f, _irPath);

        // Reading in 16-sample chunks means each read spans two of the convolver's 8-sample
        // blocks.
        var outp = TestAudio.ReadAll(mix, impulse.Length, block: 16);

        for (int i = 0; i < outp.Length; i++)
        {
            // The wet path lags by Block - 1 = 7 samples, so output[7] should be Ir[0] = 0.9 and
            // output[18] should be Ir[11]. Every other sample should be zero.
            int k = i - (Block - 1);
            float expected = k >= 0 && k < Ir.Length ? Ir[k] : 0f;
            Assert.True(Math.Abs(outp[i] - expected) < 1e-4, $"sample {i}: {outp[i]} vs {expected}");
        }
    }

    [Fact]
    public void WithoutIrTheWetPathAddsNothing()
    {
        var input = TestAudio.Sine(440, 0.5, 256);
        // With no IR loaded and dry at 1, the output must equal the input exactly.
        var mix = Mix(input, dry: 1f, wet: 1f);

        Assert.False(mix.Convolution.IrLoaded);
        Assert.Equal(input, TestAudio.ReadAll(mix, input.Length, block: 64));
    }

    [Fact]
    public void DisabledProviderPassesSamplesUnchanged()
    {
        var input = TestAudio.Sine(440, 0.5, 64);
        // Enabled is never set here, so this test relies on the provider starting disabled even
        // with an IR loaded.
        var conv = new ConvolutionReverbProvider(new ArraySampleProvider(input)) { OverrideBlockSize = Block };
        conv.LoadIR(_irPath);

        Assert.Equal(input, TestAudio.ReadAll(conv, input.Length, block: 16));
    }

    [Fact]
    public void FailedLoadClearsThePreviousIr()
    {
        var conv = new ConvolutionReverbProvider(new ArraySampleProvider(new float[16]));
        conv.LoadIR(_irPath);
        Assert.Equal(Ir.Length, conv.IrLengthSamples);

        // Loading a missing file throws, and the earlier IR must not survive the failed load.
        Assert.ThrowsAny<Exception>(() => conv.LoadIR(_irPath + ".missing.wav"));
        Assert.False(conv.IrLoaded);
    }

    [Fact]
    public void EveryShippedIrLoads()
    {
        // Expects exactly 29 .aif files in an IR folder beside the test binaries.
        var files = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "IR"), "*.aif");
        Assert.Equal(29, files.Length);
        foreach (var file in files)
        {
            var conv = new ConvolutionReverbProvider(new ArraySampleProvider(new float[16], 44100));
            conv.LoadIR(file);
            Assert.True(conv.IrLengthSamples > 0, file);
        }
    }
}
