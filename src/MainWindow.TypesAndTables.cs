/*
 * Holds the main window's fixed lookup data and small data types: the accepted video extensions,
 * fade delay and duration choices, hardware encoder names by vendor, meter and zoom brushes, EQ
 * graph grid positions and band colors, and preset tables for EQ, compressor and reverb impulse
 * responses. The nested classes hold EQ, compressor and reverb preset values and window settings
 * as public get/set properties, a shape that System.Text.Json can read and write.
 * ProjectJsonOptions makes that serializer emit indented output.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using HwndSource = System.Windows.Interop.HwndSource;
using WinForms = System.Windows.Forms;

namespace GuitarVideoBuilder;

public partial class MainWindow : Window
{
    /// <summary>
    /// WriteIndented makes the serializer write multi-line, indented JSON instead of a single
    /// compact line.
    /// </summary>
    private static readonly JsonSerializerOptions ProjectJsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// The OrdinalIgnoreCase comparer lets ".MP4" match ".mp4". Every entry has its leading dot, so
    /// a lookup key must include the dot too.
    /// </summary>
    private static readonly HashSet<string> SupportedVideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".mts", ".m2ts", ".mxf", ".avi", ".insv", ".webm", ".mpg", ".mpeg", ".wmv"
    };
    /// <summary>
    /// Ascending list of delay choices starting at zero, so no delay is one of the options.
    /// </summary>
    private static readonly double[] FadeDelayValues = { 0.0, 0.5, 1.0, 1.5, 2.0, 3.0 };

    /// <summary>
    /// These six names are exactly the H.264 and HEVC names in _hwVendors below, so adding a vendor
    /// means updating both tables.
    /// </summary>
    private static readonly string[] _hwEncoderNames = { "h264_amf", "hevc_amf", "h264_nvenc", "hevc_nvenc", "h264_qsv", "hevc_qsv" };
    /// <summary>
    /// Each tuple pairs a vendor label with its FFmpeg H.264 and HEVC encoder names. For example,
    /// "NVIDIA" maps to h264_nvenc and hevc_nvenc.
    /// </summary>
    private static readonly (string vendor, string h264, string hevc)[] _hwVendors =
    {
        ("AMD", "h264_amf", "hevc_amf"),
        ("NVIDIA", "h264_nvenc", "hevc_nvenc"),
        ("Intel", "h264_qsv", "hevc_qsv")
    };

    /// <summary>
    /// Unlike FadeDelayValues, this list has no zero entry, so the shortest duration on offer is
    /// 0.5.
    /// </summary>
    private static readonly double[] FadeDurationValues = { 0.5, 1.0, 1.5, 2.0, 2.5, 3.0 };
    private static readonly SolidColorBrush _zoomActiveBackground = new SolidColorBrush(Color.FromRgb(64, 160, 224));
    private static readonly SolidColorBrush _zoomActiveForeground = new SolidColorBrush(Colors.White);

    /// <summary>
    /// Wraps a raw native window handle as a WinForms IWin32Window, so a WinForms API that takes an
    /// owner can be given a non-WinForms window's handle.
    /// </summary>
    private class WinFormsOwnerWindow : WinForms.IWin32Window
    {
        public IntPtr Handle { get; }
        public WinFormsOwnerWindow(IntPtr handle) => Handle = handle;
    }

    /// <summary>
    /// One waveform edit, stored as a sample range from StartSample to EndSample together with its
    /// edit type and an integer curve choice.
    /// </summary>
    public class WaveEdit
    {
        public WaveEditType Type { get; set; }
        public int StartSample { get; set; }
        public int EndSample { get; set; }
        public int CurveType { get; set; }
    }

    private class EqPresetData
    {
        /// <summary>
        /// Starts as an empty array, so a newly created preset has no bands rather than a null
        /// array.
        /// </summary>
        public EqBandData[] Bands { get; set; } = Array.Empty<EqBandData>();
    }

    private class EqBandData
    {
        public bool Enabled { get; set; }
        public float Frequency { get; set; }
        public float GainDb { get; set; }
        public float Q { get; set; }
        /// <summary>
        /// In the built-in EqPresets table, slope values are 12, 18 or 24.
        /// </summary>
        public int Slope { get; set; }
    }

    private class ReverbPresetData
    {
        public float DryDb { get; set; }
        public float WetDb { get; set; }
        public float MasterDb { get; set; }
        /// <summary>
        /// Defaults to an empty string, so a preset with no file set is never null.
        /// </summary>
        public string IRFile { get; set; } = "";
    }

    private class CompPresetData
    {
        public float Threshold { get; set; }
        public float Ratio { get; set; }
        public float AttackMs { get; set; }
        public float ReleaseMs { get; set; }
        public float MakeupDb { get; set; }
    }

    private static readonly SolidColorBrush MeterBrushRed = CreateFrozenBrush(255, 68, 68);
    private static readonly SolidColorBrush MeterBrushYellow = CreateFrozenBrush(255, 215, 0);
    private static readonly SolidColorBrush MeterBrushGreen = CreateFrozenBrush(0, 200, 0);
    private static readonly string[] FxTypeLabels = { "EQ", "Comp", "Reverb" };

    /// <summary>
    /// Lines follow a 1-2-5 spacing from 20 to 20000. EqFreqGridLabels is parallel to this array:
    /// both have ten entries, and index i of one labels index i of the other, for example 1000 with
    /// "1k".
    /// </summary>
    private static readonly double[] EqFreqGridLines = { 20, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 20000 };
    private static readonly string[] EqFreqGridLabels = { "20", "50", "100", "200", "500", "1k", "2k", "5k", "10k", "20k" };
    /// <summary>
    /// Nine horizontal lines from -24 to +24 dB in 6 dB steps, with 0 in the middle.
    /// </summary>
    private static readonly double[] EqDbGridLines = { -24, -18, -12, -6, 0, 6, 12, 18, 24 };

    /// <summary>
    /// Eight colors, the same count as EqDefaultFrequencies and EqDefaultQ, so each of the eight
    /// slots can be given its own color.
    /// </summary>
    private static readonly Color[] EqBandColors = new[]
    {
        Color.FromRgb(0xE8, 0x44, 0x44),
        Color.FromRgb(0xE8, 0x9C, 0x28),
        Color.FromRgb(0xE8, 0xD8, 0x28),
        Color.FromRgb(0x44, 0xCC, 0x44),
        Color.FromRgb(0x44, 0xCC, 0xCC),
        Color.FromRgb(0x44, 0x88, 0xFF),
        Color.FromRgb(0xAA, 0x55, 0xEE),
        Color.FromRgb(0xEE, 0x55, 0xAA)
    };

    /// <summary>
    /// Bundles the stages of a built effect chain. The EQ and compressor stages and their output
    /// gains are nullable, while the mix and master stages are always set.
    /// </summary>
    private record FxChainResult(ParametricEQProvider? Eq,
        MasterGainProvider? EqOutputGain,
        CompressorProvider? Comp,
        MasterGainProvider? CompOutputGain,
        DryWetMixProvider Mix,
        MasterGainProvider Master);

    /// <summary>
    /// Each tuple is (type, enabled, freq, gain, q, slope). Within a preset the type values are
    /// unique and ascending, all between 0 and 6. In every preset the type-0 entry has zero gain,
    /// and it is the only entry whose slope may differ from 12, for example 24 in "Recording Fix".
    /// </summary>
    private static readonly Dictionary<string, (int type, bool enabled, float freq, float gain, float q, int slope)[]> EqPresets = new()
    {
        ["Low Cut (LUFS Boost)"] = new[]
        {
            (0, true, 100f, 0f, 0.71f, 18),
            (1, true, 120f, -2.0f, 0.71f, 12),
        },
        ["Warm Presence"] = new[]
        {
            (0, true, 90f, 0f, 0.71f, 12),
            (1, true, 150f, 1.5f, 0.71f, 12),
            (2, true, 250f, -1.5f, 1.5f, 12),
            (4, true, 3000f, 2.0f, 1.0f, 12),
        },
        ["Bright Air"] = new[]
        {
            (0, true, 100f, 0f, 0.71f, 12),
            (2, true, 250f, -2.0f, 1.2f, 12),
            (4, true, 4000f, 2.0f, 1.0f, 12),
            (5, true, 7000f, 1.5f, 0.8f, 12),
            (6, true, 10000f, 2.5f, 0.71f, 12),
        },
        ["Fingerpicking Detail"] = new[]
        {
            (0, true, 90f, 0f, 0.71f, 12),
            (2, true, 800f, -1.5f, 1.5f, 12),
            (4, true, 2500f, 2.0f, 1.2f, 12),
            (5, true, 5000f, 1.5f, 1.0f, 12),
            (6, true, 12000f, 1.5f, 0.71f, 12),
        },
        ["De-Mud"] = new[]
        {
            (0, true, 100f, 0f, 0.71f, 12),
            (2, true, 200f, -3.5f, 1.0f, 12),
            (3, true, 400f, -2.0f, 1.5f, 12),
            (4, true, 3000f, 1.0f, 1.0f, 12),
        },
        ["Recording Fix"] = new[]
        {
            (0, true, 120f, 0f, 0.71f, 24),
            (2, true, 300f, -3.0f, 1.2f, 12),
            (3, true, 800f, -1.5f, 2.0f, 12),
            (4, true, 3000f, 2.0f, 1.0f, 12),
            (6, true, 10000f, 2.5f, 0.71f, 12),
        },
    };

    /// <summary>
    /// This array and EqDefaultQ are parallel, eight entries each. Index i of both describes the
    /// same slot, so slot 2 defaults to 200 with Q 1.0.
    /// </summary>
    private static readonly float[] EqDefaultFrequencies = new[] { 30f, 80f, 200f, 500f, 1000f, 2500f, 6000f, 18000f };
    private static readonly float[] EqDefaultQ = new[] { 0.71f, 0.71f, 1.0f, 1.0f, 1.0f, 1.0f, 0.71f, 0.71f };

    /// <summary>
    /// Pairs a display label, prefixed by its category (Plate, Room, Ambience, Hall or Church),
    /// with an .aif file name.
    /// </summary>
    private static readonly (string label, string file)[] IRPresets =
    {
        ("Plate - Short", "Short Plate.aif"),
        ("Plate - Thin", "Thin Plate.aif"),
        ("Plate - Small", "Small Plate.aif"),
        ("Plate - A Plate", "A Plate.aif"),
        ("Plate - Silver", "Silver Plate.aif"),
        ("Plate - Slap", "Slap Plate.aif"),
        ("Plate - Echo", "Echo Plate.aif"),
        ("Plate - Guitar", "Guitar Plate.aif"),
        ("Plate - Vocal", "Vocal Plate.aif"),
        ("Plate - Fat", "Fat Plate.aif"),
        ("Plate - Large", "Large Plate.aif"),
        ("Room - Small & Bright", "Small & Bright.aif"),
        ("Room - Large", "Large Room.aif"),
        ("Room - Music Club", "Music Club.aif"),
        ("Ambience - Small", "Small Ambience.aif"),
        ("Ambience - Medium", "Medium Ambience.aif"),
        ("Ambience - Large", "Large Ambience.aif"),
        ("Ambience - Very Large", "Very Large Ambience.aif"),
        ("Ambience - Strong", "Strong Ambience.aif"),
        ("Ambience - Auto Park", "Auto Park.aif"),
        ("Hall - Small", "Small Hall.aif"),
        ("Hall - Small+Stage", "Small+Stage.aif"),
        ("Hall - Medium", "Medium Hall.aif"),
        ("Hall - Medium+Stage", "Medium Hall+Stage.aif"),
        ("Hall - Large", "Large Hall.aif"),
        ("Hall - Large+Stage", "Large+Stage.aif"),
        ("Hall - Jazz", "Jazz Hall.aif"),
        ("Church - Small", "Small Church.aif"),
        ("Church - Large", "Large Church.aif"),
    };

    /// <summary>
    /// Every preset has a negative threshold, a ratio of at least 1.5 and zero makeup gain. Attack
    /// and release are given in milliseconds.
    /// </summary>
    private static readonly Dictionary<string, (float threshold, float ratio, float attackMs, float releaseMs, float makeup)> CompPresets = new()
    {
        ["Peak Limiter"] = (-8f, 8f, 1f, 80f, 0f),
        ["Transparent"] = (-15f, 1.5f, 5f, 150f, 0f),
        ["Moderate"] = (-18f, 2.5f, 3f, 120f, 0f),
        ["Loudness Boost"] = (-20f, 3f, 3f, 150f, 0f),
        ["Loudness Max"] = (-24f, 5f, 1f, 100f, 0f),
    };

    /// <summary>
    /// The window position and size are nullable, so an unsaved value can be told apart from a real
    /// zero. StepMs is a plain int and is 0 when no value has been set.
    /// </summary>
    private class AppSettings
    {
        public string? PlayPauseKey { get; set; }
        public string? RewindKey { get; set; }
        public string? ForwardKey { get; set; }
        public int StepMs { get; set; }
        public double? WindowLeft { get; set; }
        public double? WindowTop { get; set; }
        public double? WindowWidth { get; set; }
        public double? WindowHeight { get; set; }
        public bool WindowMaximized { get; set; }
        public List<string>? EffectOrder { get; set; }
    }
}
