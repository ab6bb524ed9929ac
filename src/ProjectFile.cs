using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GuitarVideoBuilder
{
    public class ProjectFile
    {
        /// <summary>
        /// Written into every saved project; defaults apply to any property missing from the JSON.
        /// </summary>
        public string Version { get; set; } = "1.0";

        public ProjectCommon Common { get; set; } = new ProjectCommon();

        public ProjectTab3Subtitle Tab3Subtitle { get; set; } = new ProjectTab3Subtitle();

        public ProjectTab3VideoFade Tab3VideoFade { get; set; } = new ProjectTab3VideoFade();

        public ProjectTab4WaveEdit Tab4WaveEdit { get; set; } = new ProjectTab4WaveEdit();

        public ProjectTab5Eq Tab5Eq { get; set; } = new ProjectTab5Eq();

        public ProjectTab6Comp Tab6Comp { get; set; } = new ProjectTab6Comp();

        public ProjectTab7Reverb Tab7Reverb { get; set; } = new ProjectTab7Reverb();

        public ProjectTab8Export Tab8Export { get; set; } = new ProjectTab8Export();
    }

    public class ProjectCommon
    {
        public string VideoPath { get; set; }
        public string WavPath { get; set; }
        public double InPointSec { get; set; }
        public double OutPointSec { get; set; }
        public int VideoRotation { get; set; }
        public double SyncOffsetMs { get; set; }
        public double ManualAdjustMs { get; set; }
        /// <summary>
        /// Never null by default, so an empty order means no reordering rather than a null
        /// reference.
        /// </summary>
        public string[] EffectOrder { get; set; } = Array.Empty<string>();
    }

    public class ProjectTab3Subtitle
    {
        public bool Enabled { get; set; }
        public string Text { get; set; } = "";
        public double StartSec { get; set; }
        public double EndSec { get; set; } = 10.0;
        /// <summary>
        /// Subtitle position is stored as an integer code; 7 is the default.
        /// </summary>
        public int Position { get; set; } = 7;
        public string FontFamily { get; set; } = "Meiryo";
        public int FontSize { get; set; } = 28;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public string FontColor { get; set; } = "#FFFFFF";
        public bool ShadowEnabled { get; set; }
        public string ShadowColor { get; set; } = "#000000";
        public int OutlineWidth { get; set; } = 2;
        public string OutlineColor { get; set; } = "#000000";
        /// <summary>
        /// AppearMode and DisappearMode are stored as integer codes, with FadeInDur and FadeOutDur
        /// in seconds.
        /// </summary>
        public int AppearMode { get; set; }
        public int DisappearMode { get; set; }
        public double FadeInDur { get; set; } = 1.0;
        public double FadeOutDur { get; set; } = 1.0;
    }

    public class ProjectTab3VideoFade
    {
        public bool FadeInEnabled { get; set; }
        public double FadeInDelay { get; set; }
        public bool FadeOutEnabled { get; set; }
        public double FadeOutDelay { get; set; }
        public double FadeInDur { get; set; } = 1.0;
        public double FadeOutDur { get; set; } = 1.0;
        /// <summary>
        /// FadeCurve is an integer code defaulting to 1, unlike the wave-edit CurveType, which
        /// defaults to 0.
        /// </summary>
        public int FadeCurve { get; set; } = 1;
    }

    public class ProjectTab4WaveEdit
    {
        public WaveEditData[] Operations { get; set; } = Array.Empty<WaveEditData>();
    }

    public class WaveEditData
    {
        /// <summary>
        /// Stored as text matching the WaveEditType names, so renaming an enum member breaks
        /// loading of saved projects.
        /// </summary>
        public string Type { get; set; } = "Silence"; // "Silence", "FadeIn", "FadeOut"
        /// <summary>
        /// Sample indices are int, limiting positions to about 2^31 samples, which is roughly 12
        /// hours at 48 kHz.
        /// </summary>
        public int StartSample { get; set; }
        public int EndSample { get; set; }
        public int CurveType { get; set; } = 0;
    }

    public class ProjectTab5Eq
    {
        public bool Enabled { get; set; } = true;
        public double OutputGainDb { get; set; }
        /// <summary>
        /// An empty array by default, so a project without EQ bands still deserialises to a usable
        /// object.
        /// </summary>
        public ProjectEqBand[] Bands { get; set; } = Array.Empty<ProjectEqBand>();
    }

    public class ProjectEqBand
    {
        public bool Enabled { get; set; }
        public float Frequency { get; set; }
        public float GainDb { get; set; }
        public float Q { get; set; }
        public int Slope { get; set; }
    }

    public class ProjectTab6Comp
    {
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Defaults are a -20 dB threshold, a 4:1 ratio, 10 ms attack and 100 ms release.
        /// </summary>
        public float ThresholdDb { get; set; } = -20.0f;
        public float Ratio { get; set; } = 4.0f;
        public float AttackMs { get; set; } = 10.0f;
        public float ReleaseMs { get; set; } = 100.0f;
        public float MakeupDb { get; set; }
        public double OutputGainDb { get; set; }
    }

    public class ProjectTab7Reverb
    {
        public bool Enabled { get; set; } = true;
        public string IrFile { get; set; } = "";
        /// <summary>
        /// Wet, dry and master levels are in decibels; the wet level starts at -22 dB.
        /// </summary>
        public double WetDb { get; set; } = -22.0;
        public double DryDb { get; set; }
        public double MasterDb { get; set; }
    }

    public class ProjectTab8Export
    {
        public string NormalizationMode { get; set; } = "LUFS";
        /// <summary>
        /// TargetTP and TpCeiling share a default of -0.1 dBTP; TargetLUFS defaults to -18.
        /// </summary>
        public double TargetTP { get; set; } = -0.1;
        public double TargetLUFS { get; set; } = -18.0;
        public double TpCeiling { get; set; } = -0.1;
        /// <summary>
        /// An empty codec string is the default.
        /// </summary>
        public string Codec { get; set; } = "";
    }
}
