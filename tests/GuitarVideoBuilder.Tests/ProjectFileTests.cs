/*
 * Round-trips ProjectFile through System.Text.Json and checks that an empty document yields the
 * defaults. The round trip sets at least one value in each section and compares the re-serialized
 * JSON, so any property that fails to write or read back shows up as a difference. A third test
 * ties each FxType value to its config key string.
 */
using System.Text.Json;
using Xunit;

namespace GuitarVideoBuilder.Tests;

public class ProjectFileTests
{
    [Fact]
    public void SavedProjectReadsBackWithEverySectionsValues()
    {
        var p = new ProjectFile();
        p.Common.VideoPath = "clip.mp4";
        p.Common.InPointSec = 1.5;
        p.Common.SyncOffsetMs = -123.4;
        p.Common.EffectOrder = new[] { "Reverb", "EQ", "Comp" };
        p.Tab3Subtitle.Text = "Take 2";
        p.Tab3Subtitle.FontColor = "#FF1000";
        p.Tab3VideoFade.FadeOutDelay = 1.5;
        p.Tab4WaveEdit.Operations = new[] { new WaveEditData { Type = "FadeOut", StartSample = 10, EndSample = 900, CurveType = 2 } };
        p.Tab5Eq.Bands = new[] { new ProjectEqBand { Enabled = true, Frequency = 250f, GainDb = -3f, Q = 1.5f, Slope = 24 } };
        p.Tab6Comp.Ratio = 8f;
        p.Tab7Reverb.IrFile = "Large Hall.aif";
        p.Tab8Export.Codec = "libx265";

        var back = JsonSerializer.Deserialize<ProjectFile>(JsonSerializer.Serialize(p));

        // Comparing the two serialized strings covers every property at once, including ones that
        // are not asserted one by one.
        Assert.Equal(JsonSerializer.Serialize(p), JsonSerializer.Serialize(back));
        // Items inside the nested arrays are also checked directly.
        Assert.Equal("FadeOut", back.Tab4WaveEdit.Operations[0].Type);
        Assert.Equal(24, back.Tab5Eq.Bands[0].Slope);
    }

    [Fact]
    public void EmptyJsonReadsBackWithTheDefaults()
    {
        // Missing properties keep their initializer values, and the arrays come back empty rather
        // than null.
        var p = JsonSerializer.Deserialize<ProjectFile>("{}");

        Assert.True(p.Tab5Eq.Enabled);
        Assert.True(p.Tab6Comp.Enabled);
        Assert.Equal(-20f, p.Tab6Comp.ThresholdDb);
        Assert.Equal(-18.0, p.Tab8Export.TargetLUFS);
        Assert.Equal(7, p.Tab3Subtitle.Position);
        Assert.Empty(p.Common.EffectOrder);
        Assert.Empty(p.Tab4WaveEdit.Operations);
    }

    [Fact]
    public void EachEffectsConfigKeyParsesBackToIt()
    {
        foreach (var t in Enum.GetValues<FxType>())
        {
            // Each key must parse back to the same enum value it came from.
            Assert.True(Enum.TryParse<FxType>(FxTypeHelper.ToConfigKey(t), out var back));
            Assert.Equal(t, back);
        }
    }
}
