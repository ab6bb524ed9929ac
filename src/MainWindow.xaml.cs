/*
 * This partial window class holds the state of a multi-tab video and audio editor. The fields
 * cover each tab: preview players, sync offsets, subtitle and video-fade settings, waveform edit
 * buffers, the EQ, compressor and reverb chains, and master export. BuildProjectFile takes a
 * snapshot of that state for a project save, grouped by tab. It combines backing fields with the
 * current values of named sliders, check boxes, radio buttons and combo boxes, so it has to run on
 * the WPF UI thread that owns those controls. ColorToHex turns the subtitle colors into text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;

using WpfApplication = System.Windows.Application;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace GuitarVideoBuilder
{
    public partial class MainWindow : Window
    {
        // プロジェクト設定保存用フィールド
        private string _lastProjectDir;
        #region プレビュータブ

        private bool _isLoadingVideo;
        private bool _vlcNoAudio;
        /// <summary>
        /// Tabs 1 to 7 each keep their own PlayState field, so a state change in one tab is not
        /// seen through another tab's field.
        /// </summary>
        private PlayState _tab1PlayState;

        #endregion

        #region 音声メニューソース・プレビュー/ミュート

        private bool _previewLoaded;

        private bool _syncNoAudio;

        #endregion

        // ── 音声同調タブの状態変数 ──
        private PlayState _tab2PlayState;

        // --- 音声微調整ハンドラ ---
        private bool _isAdjusting;  // Sync完了後の微調整中フラグ

        #region 音声微調整

        private bool _adjustPending;
        private CancellationTokenSource _adjustDebounceToken;

        /// <summary>最後にSyncで確定・プレビュー再生成した手動調整値（ms）</summary>
        private double _committedManualAdjustMs;

        /// <summary>SliderのValue変更を抑止するフラグ</summary>
        private bool _suppressSliderValueChanged;

        #endregion

        // ── 字幕タブのフィールド ──
        private MediaPlayer _subPlayer;
        private bool _isSubSeeking;
        private bool _subPreviewLoaded;
        private bool _subNoAudio;
        private PlayState _tab3PlayState;
        private bool _subtitleEnabled;
        private double _subtitleStartSec;

        // 字幕マーキーフィールド
        private bool _marqueeVisible;
        private VideoView _videoViewSub;
        private TextBlock _vlcSubOverlayText;
        private bool _subFadeInStarted;
        private bool _subFadeOutStarted;

        private Dictionary<string, string> _fontFileMap;

        private bool _subtitleBold;
        private bool _subtitleItalic;

        // 動画フェードフィールド
        private bool _videoFadeInEnabled;
        private bool _videoFadeOutEnabled;
        private double _videoFadeInDelay;
        private double _videoFadeOutDelay;

        private bool _subPlayerRotated;

        /// <summary>Tab6で適用したコーデック（Tab8の再適用判定用）</summary>
        private string _lastCodecSelection;

        #region WAVEフィールド

        private float[] _waveData;         // current WAV data (normalized float, interleaved stereo)
        private float[] _waveDataSource;   // source (original) for current effect application
        private bool _fxSourcePending;
        /// <summary>
        /// Data is interleaved, so one frame holds _waveChannels samples and frame f starts at
        /// index f × _waveChannels. For example, frame 100 in stereo starts at index 200.
        /// </summary>
        private int _waveChannels;
        private int _waveSampleRate;
        /// <summary>
        /// One absolute peak per block of about 64 frames, across all channels (BuildWaveformPeaks).
        /// </summary>
        private float[] _waveformPeaks;

        private bool _waveDataLoaded;
        private bool _waveDataDirty;      // true = data modified; flush to WAV before playback
        private double _waveScrollPos;     // horizontal scroll position (0–1 of the scrollable range)
        /// <summary>
        /// 0 zooms about the mouse, 1 keeps the head in place and 2 keeps the tail.
        /// </summary>
        private int _waveZoomAnchor;
        private int _waveViewStartFrame;
        private int _waveViewEndFrame;
        private bool _suppressScrollEvent; // prevent scroll-sync recursion
        private bool _waveSelecting;
        private double _waveSelStartX;     // drag-select origin (local canvas X)
        /// <summary>
        /// -1 to 1, negative scrolling left; each timer tick moves the 0–1 scroll position by
        /// 0.05 times this.
        /// </summary>
        private double _waveAutoScrollSpeed;

        private PlayState _tab4PlayState;
        private NAudio.Wave.WaveOutEvent _waveEditWaveOut;
        private NAudio.Wave.RawSourceWaveStream _waveEditStream;
        private PeakMeterSampleProvider _waveEditPeakMeter;
        private bool _waveEditRenderActive;
        // --- ピークメーター用WASAPI連続再生位置追跡 ---
        private long _wavePlayBasePos;       // PLAY開始時の再生位置の基準フレーム（latency補正済み・auto-scroll用）
        private long _wavePlayBaseSwTick;    // PLAY開始時のStopwatchTick
        private double _waveEditLatencySec;  // WASAPI初期化時に取得したレイテンシ（秒）
        // auto-scroll 状態
        private bool _waveAutoScrollInitialized;
        private Task _waveLoadTask;

        #endregion

        // ── 波形のカーソルライン ──
        private System.Windows.Shapes.Line _waveCursorLine;

        private PlayState _tab5PlayState;

        #region EQ8fields

        private ParametricEQProvider _eqProvider;
        // Pipeline用（スペアナ+メーター）
        private ParametricEQProvider _eqPipelineProvider;
        private MasterGainProvider _eqOutputGainProvider;
        private bool _suppressFxOrderChange;
        private bool _fxOrderInitialized;
        /// <summary>
        /// The EQ frequency range runs from 20 to 20000, a ratio of 1000, which is three decades.
        /// </summary>
        private const double EqMinFreq = 20;
        private const double EqMaxFreq = 20000;
        private const double EqMinDb = -24;
        private const double EqMaxDb = 24;
        /// <summary>
        /// This must equal EqMaxDb minus EqMinDb, 24 − (−24) = 48. It is written out as a separate
        /// constant, so change it whenever either bound changes.
        /// </summary>
        private const double EqDbRange = 48;
        private const double EqHandleRadius = 7;

        private bool _eqDragging;

        // --- シークバー排他制御（Tab5専用） ---
        private bool _isEqSeeking;

        // EQ用VLCシーク
        private double? _eqPendingSeekRatio;
        private NAudio.Wave.WaveOutEvent _eqWaveOut;
        private NAudio.Wave.AudioFileReader _eqReader;
        private bool _eqTimerInitialized;
        private double[] _spectrumMagnitudes; // 再利用可能（毎フレーム割り当て回避）
        private bool _suppressUserPresetChanged;
        #endregion

        // ── Tab7 エフェクトその他タブのフィールド ──
        private PlayState _tab7PlayState;
        private NAudio.Wave.WaveOutEvent _fxWaveOut;
        private NAudio.Wave.AudioFileReader _fxReader;
        private DryWetMixProvider _fxMixer;
        private MasterGainProvider _fxMaster;

        // --- シークバー排他制御（Tab7専用） ---
        private bool _isFxSeeking;
        private double? _fxPendingSeekRatio;

        // --- リアルタイムリバーブプロセッサフィールド ---
        private string _fxSourceWavPath;
        private TimeSpan _fxSourceWavDuration;

        // --- リバーブプリセット連動フィールド --- 
        private bool _suppressReverbUserPresetChanged;

        // ── Tab6 コンプタブのフィールド ──
        private PlayState _tab6PlayState;
        private NAudio.Wave.WaveOutEvent _compWaveOut;
        private NAudio.Wave.AudioFileReader _compReader;
        private CompressorProvider _compProvider;
        private CompressorProvider _compPipelineProvider;
        private MasterGainProvider _compOutputGainProvider;
        private bool _compTimerInitialized;

        // --- シークバー排他制御（Tab6専用） ---
        private bool _isCompSeeking;
        private double? _compPendingSeekRatio;

        private double _compGrMeterDb;
        private bool _suppressCompPresetChanged;

        #region 圧縮波形

        /// <summary>
        /// Compressor peaks are kept at this fixed count, split into min and max arrays for the
        /// left and right channels below.
        /// </summary>
        private const int CompPeakResolution = 4000; // ソース圧縮後の固定分解能（ズームは再レンダのみ）
        private float[] _compPeakMinL, _compPeakMaxL;
        private float[] _compPeakMinR, _compPeakMaxR;
        private bool _compPeaksReady;
        private double _compScrollPos;
        private bool _compOverlayTimerInitialized;

        #endregion

        #region プリセット

        private bool _suppressCompUserPresetChanged;

        #endregion

        // ── Tab8 マスターエクスポートのフィールド ──
        private string _masterMeasuredFxFingerprint;
        private string _masterSourceLevelPath;
        private string _masterFxTempWav;
        private bool _isMasterExporting;
        private CancellationTokenSource _masterExportCts;
        private double _masterVideoBitrate;   // source MP4 bitrate (kbps)

        // Tab6 測定キャッシュ フィールド
        private string _fxMeasureTempWav;
        private string _fxMeasureFingerprint;
        private bool _isFxMeasuring;

        #region Common Fields

        // --- VLC初期化 ---
        private LibVLC _libVLC;
        private LibVLC _libVLCRotated; // 回転適用済みプレビュー用（軽量プロファイル）
        private Task _libVLCInitTask;  // プリロード完了待ち
        // --- Tab1 プレビュー状態 ---
        private MediaPlayer _mediaPlayer;
        /// <summary>
        /// Readonly, so it can be assigned only in a constructor or field initializer. The same
        /// holds for _syncTimer.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _timer;
        private bool _isSeeking;
        private string _videoPath;
        private int _videoRotation; // 0, 90, 180, 270
        private string _videoCodec;

        // --- 共通状態 ---
        private TimeSpan? _inPoint;
        private TimeSpan? _outPoint;

        // 音声同調ーー
        private MediaPlayer _syncPlayer;
        private readonly System.Windows.Threading.DispatcherTimer _syncTimer;

        // --- ファイルパス ---
        private string _wavPath;
        // --- ずれ補正 ---
        private double _syncOffsetMs;
        /// <summary>
        /// BuildProjectFile saves this field next to _syncOffsetMs, not _committedManualAdjustMs.
        /// </summary>
        private double _manualAdjustMs;

        #endregion

        #region Tab2

        private bool _isSyncing;
        private bool _syncReady;
        private bool _isSyncSeeking; // Tab2シーク中フラグ
        private bool _isTabSwitching; // タブ切り替え中フラグ（グレーアウト遷移用）

        #endregion

        #region プレビュータブ状態

        private string _previewPath;
        private string _basePreviewPath; // プレビュー用VLCのパス

        /// <summary>TabGuard有効中フラグ：外部からのStop/Play/SeekをTab1で抑止する</summary>
        private bool _isTabGuardActive;

        /// <summary>Tab6トグルOFF→ON時に起動するWAV抽出タスク</summary>
        private Task<bool> _fxExtractTask;


        #endregion

        #region フェードイン／フェードアウト

        private bool _syncPlayerRotated;

        #endregion

        // ==========================================================
        //  プロジェクト設定 保存用データ構築
        // ==========================================================

        /// <summary>
        /// 現在のUI状態からProjectFileインスタンスを構築する
        /// </summary>
        private ProjectFile BuildProjectFile()
        {
            // The sections below are written through project.Common, project.Tab3Subtitle and the
            // like without null checks, so ProjectFile must create those section objects itself.
            // Otherwise the first assignment throws a NullReferenceException.
            var project = new ProjectFile();

            // Common
            project.Common.VideoPath = _videoPath;
            project.Common.WavPath = _wavPath;
            // A null in or out point is saved as 0. An unset point and a point at exactly 0 s
            // therefore look the same in the saved project.
            project.Common.InPointSec = _inPoint?.TotalSeconds ?? 0;
            project.Common.OutPointSec = _outPoint?.TotalSeconds ?? 0;
            project.Common.VideoRotation = _videoRotation;
            project.Common.SyncOffsetMs = _syncOffsetMs;
            project.Common.ManualAdjustMs = _manualAdjustMs;
            // Each entry of _effectOrder is mapped through FxTypeHelper.ToConfigKey in sequence.
            // The array keeps the effect chain order as it stands now.
            project.Common.EffectOrder = _effectOrder.Select(FxTypeHelper.ToConfigKey).ToArray();

            // Tab3 Subtitle
            project.Tab3Subtitle.Enabled = _subtitleEnabled;
            project.Tab3Subtitle.Text = _subtitleText;
            project.Tab3Subtitle.StartSec = _subtitleStartSec;
            project.Tab3Subtitle.EndSec = _subtitleEndSec;
            project.Tab3Subtitle.Position = _subtitlePosition;
            project.Tab3Subtitle.FontFamily = _subtitleFontFamily;
            project.Tab3Subtitle.FontSize = _subtitleFontSize;
            // Colors pass through ColorToHex, which drops the alpha channel. A half-transparent
            // white therefore saves as "#FFFFFF".
            project.Tab3Subtitle.FontColor = ColorToHex(_subtitleFontColor);
            project.Tab3Subtitle.Bold = _subtitleBold;
            project.Tab3Subtitle.Italic = _subtitleItalic;
            project.Tab3Subtitle.ShadowEnabled = _subtitleShadowEnabled;
            project.Tab3Subtitle.ShadowColor = ColorToHex(_subtitleShadowColor);
            project.Tab3Subtitle.OutlineWidth = _subtitleOutlineWidth;
            project.Tab3Subtitle.OutlineColor = ColorToHex(_subtitleOutlineColor);
            // The appear and disappear modes are stored as combo box indexes. A saved value only
            // means something while the item order stays the same, and it is -1 when nothing is
            // selected.
            project.Tab3Subtitle.AppearMode = cmbSubAppear.SelectedIndex;
            project.Tab3Subtitle.FadeInDur = _subtitleFadeInDur;
            project.Tab3Subtitle.DisappearMode = cmbSubDisappear.SelectedIndex;
            project.Tab3Subtitle.FadeOutDur = _subtitleFadeOutDur;

            // Tab3 VideoFade
            project.Tab3VideoFade.FadeInEnabled = _videoFadeInEnabled;
            project.Tab3VideoFade.FadeInDur = _videoFadeInDur;
            project.Tab3VideoFade.FadeInDelay = _videoFadeInDelay;
            project.Tab3VideoFade.FadeOutEnabled = _videoFadeOutEnabled;
            project.Tab3VideoFade.FadeOutDur = _videoFadeOutDur;
            project.Tab3VideoFade.FadeOutDelay = _videoFadeOutDelay;
            project.Tab3VideoFade.FadeCurve = _videoFadeCurve;

            // Tab4 WaveEdit
            project.Tab4WaveEdit.Operations = _operations.Select(o => new WaveEditData
            {
                Type = o.Type.ToString(),
                StartSample = o.StartSample,
                EndSample = o.EndSample,
                CurveType = o.CurveType
            }).ToArray();

            // Tab5 Eq
            project.Tab5Eq.Enabled = chkEqEnabled.IsChecked == true;
            project.Tab5Eq.OutputGainDb = sliderEqOutput.Value;
            // When no EQ provider exists yet, Bands is not assigned and keeps whatever default
            // ProjectFile gives it.
            if (_eqProvider != null)
            {
                // Bands are saved in provider order, and the loader applies them by index only
                // when the count matches.
                project.Tab5Eq.Bands = _eqProvider.Bands.Select(b => new ProjectEqBand
                {
                    Enabled = b.Enabled,
                    Frequency = b.Frequency,
                    GainDb = b.GainDb,
                    Q = b.Q,
                    Slope = b.Slope
                }).ToArray();
            }

            // Tab6 Comp
            project.Tab6Comp.Enabled = chkCompEnabled.IsChecked == true;
            // Compressor slider values are narrowed to float here, while the output gain stays a
            // double.
            project.Tab6Comp.ThresholdDb = (float)sliderCompThreshold.Value;
            project.Tab6Comp.Ratio = (float)sliderCompRatio.Value;
            project.Tab6Comp.AttackMs = (float)sliderCompAttack.Value;
            project.Tab6Comp.ReleaseMs = (float)sliderCompRelease.Value;
            project.Tab6Comp.MakeupDb = (float)sliderCompMakeup.Value;
            project.Tab6Comp.OutputGainDb = sliderCompOutput.Value;

            // Tab7 Reverb
            project.Tab7Reverb.Enabled = chkReverb.IsChecked == true;
            // The bounds check skips an index of -1 (no selection) and any index past the end of
            // _availableIRs. In both cases IrFile keeps its default.
            if (cmbIRPreset.SelectedIndex >= 0 && cmbIRPreset.SelectedIndex < _availableIRs.Count)
            {
                // Only the file name of the IR path is kept, so on load the IR has to be
                // looked up again by name among the available IRs.
                project.Tab7Reverb.IrFile = Path.GetFileName(_availableIRs[cmbIRPreset.SelectedIndex].Path);
            }
            project.Tab7Reverb.DryDb = sliderDry.Value;
            project.Tab7Reverb.WetDb = sliderWet.Value;
            project.Tab7Reverb.MasterDb = sliderMaster.Value;

            // Tab8 Export
            project.Tab8Export.NormalizationMode = rbNormTP.IsChecked == true ? "TP" : "LUFS";
            project.Tab8Export.TargetTP = sliderMasterTargetTP.Value;
            project.Tab8Export.TargetLUFS = sliderMasterTargetLUFS.Value;
            project.Tab8Export.TpCeiling = sliderMasterTPCeiling.Value;
            // The codec is read from cmbSubCodec as the text content of the selected ComboBoxItem.
            // A null selection, an item that is not a ComboBoxItem, or null content all give an
            // empty string.
            project.Tab8Export.Codec = (cmbSubCodec.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";

            return project;
        }

        /// <summary>
        /// Each channel is written as two uppercase hex digits. For example, R=255, G=128, B=0
        /// gives "#FF8000".
        /// </summary>
        private static string ColorToHex(Color c) =>
            $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }
}
