/*
 * Saves the window's settings to a JSON project file, restores a whole session from one, routes
 * dropped files, and runs Tab 1's video player. Saving serializes what BuildProjectFile returns
 * with ProjectJsonOptions. Loading parses the file, disables the window behind a loading popup and
 * awaits LoadProjectAsync. That method loads the video first, then the WAV and offsets, rebuilds
 * the preview with two ffmpeg passes, applies the Tab 3–8 settings and replays saved waveform
 * edits. The Tab 1 player opens a video silent and paused on its first frame, and only reopens it
 * with sound when Play is pressed. Re-entry is blocked by _isLoadingVideo, _isSyncing and
 * suppression flags that silence control handlers during programmatic updates.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using Microsoft.Win32;
using LibVLCSharp.Shared;
using NAudio.Wave;

namespace GuitarVideoBuilder
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the suggested file name from the loaded video, so "C:\clips\take3.mp4" gives
        /// "take3.gvbproj"; with no video loaded it falls back to "project.gvbproj".
        /// </summary>
        private string GetDefaultProjectFileName()
        {
            if (string.IsNullOrEmpty(_videoPath))
                return "project.gvbproj";
            return Path.GetFileNameWithoutExtension(_videoPath) + ".gvbproj";
        }

        private void MenuSaveProject_Click(object sender, RoutedEventArgs e)
        {
            // The start folder is the last folder a project was saved to or loaded from, else the
            // video's folder, else an empty string, which leaves the choice to the dialog.
            var dlg = new SaveFileDialog
            {
                Filter = "Guitar Video Builder Project (*.gvbproj)|*.gvbproj",
                DefaultExt = ".gvbproj",
                FileName = GetDefaultProjectFileName(),
                InitialDirectory = _lastProjectDir
                    ?? (string.IsNullOrEmpty(_videoPath)
                        ? ""
                        : Path.GetDirectoryName(_videoPath) ?? ""),
                OverwritePrompt = true
            };
            // ShowDialog returns a nullable bool, so comparing with true treats both false and
            // null as a cancel.
            if (dlg.ShowDialog() != true) return;

            try
            {
                // Exceptions from building, serializing or writing all land in the catch below, so
                // _lastProjectDir is only updated after the file has been written.
                var p = BuildProjectFile();
                File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(p, ProjectJsonOptions));
                _lastProjectDir = Path.GetDirectoryName(dlg.FileName);
                System.Windows.MessageBox.Show(
                    $"Saved: {Path.GetFileName(dlg.FileName)}",
                    "Project Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Failed to save project:\n" + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The file is parsed before any state is touched, so a file that fails to parse leaves the
        /// current session as it was.
        /// </summary>
        private async void MenuLoadProject_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Guitar Video Builder Project (*.gvbproj)|*.gvbproj",
                DefaultExt = ".gvbproj",
                InitialDirectory = _lastProjectDir ?? ""
            };
            if (dlg.ShowDialog() != true) return;

            ProjectFile? p;
            try
            {
                // IO errors and JSON errors are both reported here as a parse failure.
                p = JsonSerializer.Deserialize<ProjectFile>(File.ReadAllText(dlg.FileName), ProjectJsonOptions);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Failed to parse project file:\n" + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Deserialize returns null when the file's JSON is the literal null, which gets its
            // own message.
            if (p == null)
            {
                System.Windows.MessageBox.Show("Invalid project file.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The folder is remembered once parsing succeeds, even if the load below then fails.
            _lastProjectDir = Path.GetDirectoryName(dlg.FileName);

            // Show indeterminate loading popup
            var loadingWin = CreateLoadingDialog("Loading: " + Path.GetFileName(dlg.FileName));
            // Disabling the window blocks input while the load is awaited on the UI thread. The
            // finally closes the popup and re-enables the window whether the load finished or
            // threw.
            IsEnabled = false;
            loadingWin.Show();
            string? errorMsg = null;
            try
            {
                await LoadProjectAsync(p);
            }
            catch (Exception ex)
            {
                // Only the message is kept here, so the error box appears after the popup has
                // closed and the window is enabled again.
                errorMsg = ex.Message;
            }
            finally
            {
                loadingWin.Close();
                IsEnabled = true;
            }
            if (errorMsg != null)
                System.Windows.MessageBox.Show("Failed to load project:\n" + errorMsg,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            else
                System.Windows.MessageBox.Show("Loaded: " + Path.GetFileName(dlg.FileName),
                    "Project Loaded", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Builds but does not show a borderless, fixed-size, topmost window owned by this one and
        /// centered over it, holding the message and an indeterminate progress bar; the caller
        /// shows and closes it.
        /// </summary>
        private Window CreateLoadingDialog(string message)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(20)
            };
            panel.Children.Add(new TextBlock
            {
                Text = message,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12),
                FontSize = 14
            });
            panel.Children.Add(new System.Windows.Controls.ProgressBar
            {
                IsIndeterminate = true,
                Height = 16,
                Width = 260
            });
            var win = new Window
            {
                Title = "Loading",
                Width = 340,
                Height = 110,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false,
                Topmost = true,
                Content = new Border
                {
                    BorderBrush = System.Windows.SystemColors.ActiveBorderBrush,
                    BorderThickness = new Thickness(1),
                    Background = System.Windows.SystemColors.WindowBrush,
                    Child = panel
                }
            };
            return win;
        }

        /// <summary>ProjectFile からタブ1〜8のすべてのUI状態を復元する。</summary>
        private async Task LoadProjectAsync(ProjectFile p)
        {
            // Both source files are checked before anything changes, so a missing video or WAV
            // aborts the load with the current session intact and its path in the error text.
            if (string.IsNullOrEmpty(p.Common.VideoPath) || !File.Exists(p.Common.VideoPath))
                throw new FileNotFoundException("Video file not found:\n" + p.Common.VideoPath);
            if (string.IsNullOrEmpty(p.Common.WavPath) || !File.Exists(p.Common.WavPath))
                throw new FileNotFoundException("WAV file not found:\n" + p.Common.WavPath);

            // ===== Tab1: 動画読み込み + IN/OUT 復元 =====
            if (!await LoadVideoFile(p.Common.VideoPath))
                throw new Exception("The video did not load (or another load or Auto Sync was running):\n" + p.Common.VideoPath);
            // IN, OUT and rotation are set after LoadVideoFile because that call clears IN/OUT and
            // resets Tab 2's state, which would wipe values set earlier.
            _inPoint = TimeSpan.FromSeconds(p.Common.InPointSec);
            _outPoint = TimeSpan.FromSeconds(p.Common.OutPointSec);
            _videoRotation = p.Common.VideoRotation;
            txtIn.Text = "IN: " + FormatTime(_inPoint.Value);
            txtOut.Text = "OUT: " + FormatTime(_outPoint.Value);
            UpdateRotatedLibVLC();
            UpdateTab2Info();

            // ===== Tab2: WAV + バッチ一致結果 + 手動Adjust + プレビュー再生成 =====
            _wavPath = p.Common.WavPath;
            // The WAV path is stored directly rather than loaded through LoadWavFile;
            // UpdateTab2Info runs again so Tab 2 shows it.
            txtWavPath.Text = _wavPath;
            UpdateTab2Info();
            // The committed adjust value is set equal to the live one, so the restored adjust
            // starts out as already committed.
            _syncOffsetMs = p.Common.SyncOffsetMs;
            _manualAdjustMs = p.Common.ManualAdjustMs;
            _committedManualAdjustMs = p.Common.ManualAdjustMs;
            // The flag keeps the slider's change handler from reacting to this programmatic set;
            // the finally clears it even if the set throws.
            _suppressSliderValueChanged = true;
            try { sliderAdjust.Value = _manualAdjustMs; }
            finally { _suppressSliderValueChanged = false; }
            // The format gives an explicit sign: 25 shows "+25ms", -10 shows "-10ms", and 0 shows
            // "0ms".
            txtAdjust.Text = $"{_manualAdjustMs:+0;-0;0}ms";
            txtOffset.Text = "Offset: " + FormatTime(TimeSpan.FromMilliseconds(_syncOffsetMs));

            // The ticks in the name give each load a new temp file name.
            string tmpBase = Path.GetTempPath();
            string previewPath = Path.Combine(tmpBase,
                $"gvb_preview_load_{DateTime.Now.Ticks}.mkv");
            // The offset passed is the sum of the saved sync offset and manual adjust, e.g. 1200
            // ms + (-35 ms) = 1165 ms. The call returns the arguments for two ffmpeg runs and the
            // path of the intermediate WAV they share.
            var (preCutArgs, mergeArgs, preCutWavPath) = BuildMergeArgsTwoPass(
                _videoPath, _wavPath, _inPoint.Value, _outPoint.Value,
                _syncOffsetMs + _manualAdjustMs, previewPath, "copy");
            txtSyncStatus.Text = "Regenerating preview from saved offset...";
            // The first pass cuts the WAV and the second merges it with the video, each with a 120
            // s timeout. A nonzero exit code aborts the load with ffmpeg's error text.
            var (wavExit, wavErr) = await RunFFmpegAsync(preCutArgs, timeoutSec: 120);
            if (wavExit != 0) throw new Exception("Pre-cut WAV failed:\n" + wavErr);
            var (mergeExit, mergeErr) = await RunFFmpegAsync(mergeArgs, timeoutSec: 120);
            // The intermediate WAV is deleted before the merge result is checked, so it is removed
            // on success and failure alike; errors during deletion are ignored.
            try { File.Delete(preCutWavPath); } catch { }
            if (mergeExit != 0)
                throw new Exception("Preview generation failed:\n" + mergeErr);

            // The base preview and the current preview both point to the new file.
            _previewPath = previewPath;
            _basePreviewPath = previewPath;
            // As BtnSync_Click does: only the rotated LibVLC turns the preview upright.
            RecreateSyncPlayer(_videoRotation != 0);
            // The flags and buttons set here put Tab 2 into its post-sync state, so the Adjust,
            // playback and test-merge controls work on the restored offset.
            _syncReady = true;
            SetAdjustControlsEnabled(true);
            btnAdjustReset.IsEnabled = true;
            UpdateSyncPlaybackButtons();
            UpdateTestMergeButton();
            // The FX source path is cleared before extraction; a false result from
            // ExtractFxSourceWavAsync aborts the load.
            _fxSourceWavPath = null;
            if (!await ExtractFxSourceWavAsync())
                throw new Exception("FX source WAV extraction failed");
            txtSyncStatus.Text = "Project loaded.";
            btnSaveSyncWav.IsEnabled = true;

            // ===== FX 処理順復元（Tab2 のコンボ） =====
            ApplyEffectOrderFromProject(p.Common.EffectOrder);

            // ===== Tab3〜8: 字幕 / Fade / EQ / Comp / Reverb / Export =====
            ApplyTab3Subtitle(p.Tab3Subtitle);
            ApplyTab3VideoFade(p.Tab3VideoFade);
            ApplyTab5Eq(p.Tab5Eq);
            ApplyTab6Comp(p.Tab6Comp);
            ApplyTab7Reverb(p.Tab7Reverb);
            ApplyTab8Export(p.Tab8Export);

            // ===== Tab4: ウェーブフォーム編集を復元 =====
            await LoadWaveformDataAsync();
            // LoadWaveformDataAsync has finished before this point. The undo and redo stacks are
            // emptied and then refilled only from the saved operations. Any entry whose Type
            // string does not parse as a WaveEditType is skipped without an error.
            _operations.Clear();
            _redoStack.Clear();
            foreach (var op in p.Tab4WaveEdit.Operations)
            {
                if (!Enum.TryParse<WaveEditType>(op.Type, out var t)) continue;
                _operations.Add(new WaveEdit
                {
                    Type = t,
                    StartSample = op.StartSample,
                    EndSample = op.EndSample,
                    CurveType = op.CurveType
                });
            }
            // Only when at least one edit was restored is the rendered waveform rebuilt and marked
            // dirty, with FX work marked pending. With no edits, the freshly loaded waveform is
            // left as it is.
            if (_operations.Count > 0)
            {
                RebuildRendered();
                _waveDataDirty = true;
                _fxSourcePending = true;
            }

            // ===== Tab1 で終了 =====
            tabMain.SelectedIndex = 0;
            // The load ends on Tab 1 with the menu state refreshed.
            UpdateMenuState();
        }

        /// <summary>
        /// The saved order is applied only if it has exactly three names that each parse as an
        /// FxType and contains no duplicate. Any failed check returns early and leaves the current
        /// order unchanged.
        /// </summary>
        private void ApplyEffectOrderFromProject(string[]? order)
        {
            if (order == null || order.Length != 3) return;

            // order 配列から FxType への変換 + 「3 種が 1 回ずつ」を検証
            var newOrder = new FxType[3];
            for (int i = 0; i < 3; i++)
            {
                if (!Enum.TryParse<FxType>(order[i], out var t))
                    return;
                newOrder[i] = t;
            }
            // Three parsed values where two are equal give a Distinct count of 2, so an order that
            // repeats one effect and omits another is rejected.
            if (newOrder.Distinct().Count() != 3) return;

            // 内部配列を更新
            for (int i = 0; i < 3; i++)
                _effectOrder[i] = newOrder[i];

            // コンボの表示状態を抑止フラグ下で合わせる（cmbFxOrder_SelectionChanged の再入を防ぐ）
            var combos = new[] { cmbFxOrder0, cmbFxOrder1, cmbFxOrder2 };
            // The flag keeps cmbFxOrder_SelectionChanged from reacting while the three combos are
            // set. The finally clears it even if a set throws.
            _suppressFxOrderChange = true;
            try
            {
                for (int i = 0; i < combos.Length; i++)
                {
                    // The selection is set to the enum name as a string, so it only matches a
                    // combo whose items are those name strings.
                    combos[i].SelectedItem = _effectOrder[i].ToString();
                }
            }
            finally { _suppressFxOrderChange = false; }
        }

        /// <summary>
        /// Restores the subtitle settings: the backing fields are set first, then the controls are
        /// made to match them.
        /// </summary>
        private void ApplyTab3Subtitle(ProjectTab3Subtitle s)
        {
            // 画面初期化: フォントファミリー候補を入れた後で SelectedItem をセット
            PopulateFontFamilyComboBox();

            // 内部フィールドへ反映
            _subtitleEnabled = s.Enabled;
            _subtitleText = s.Text;
            _subtitleStartSec = s.StartSec;
            _subtitleEndSec = s.EndSec;
            _subtitlePosition = s.Position;
            _subtitleFontFamily = s.FontFamily;
            _subtitleFontSize = s.FontSize;
            // Colors pass through HexToColor, so a malformed saved color becomes white instead of
            // throwing.
            _subtitleFontColor = HexToColor(s.FontColor);
            _subtitleBold = s.Bold;
            _subtitleItalic = s.Italic;
            _subtitleShadowEnabled = s.ShadowEnabled;
            _subtitleShadowColor = HexToColor(s.ShadowColor);
            _subtitleOutlineWidth = s.OutlineWidth;
            _subtitleOutlineColor = HexToColor(s.OutlineColor);
            _subtitleFadeInDur = s.FadeInDur;
            _subtitleFadeOutDur = s.FadeOutDur;

            // UI 反映
            chkSubEnable.IsChecked = _subtitleEnabled;
            txtSubText.Text = _subtitleText;
            chkSubBold.IsChecked = _subtitleBold;
            chkSubItalic.IsChecked = _subtitleItalic;
            chkSubShadow.IsChecked = _subtitleShadowEnabled;
            bdrSubFontColor.Background = new SolidColorBrush(_subtitleFontColor);
            bdrSubShadowColor.Background = new SolidColorBrush(_subtitleShadowColor);
            bdrSubOutlineColor.Background = new SolidColorBrush(_subtitleOutlineColor);
            cmbSubPosition.SelectedIndex = _subtitlePosition;
            // The appear and disappear modes are set only on their combos, with no backing field
            // assigned here.
            cmbSubAppear.SelectedIndex = s.AppearMode;
            cmbSubDisappear.SelectedIndex = s.DisappearMode;
            // FontSize / FontFamily / OutlineWidth / FadeIn/Out の ComboBox
            SetComboSelectionByContent(cmbSubFontSize, _subtitleFontSize.ToString());
            SetComboSelectionByContent(cmbSubFontFamily, _subtitleFontFamily);
            SetComboSelectionByContent(cmbSubOutlineWidth, _subtitleOutlineWidth.ToString());
            SetComboSelectionByContent(cmbSubFadeInDur, $"{_subtitleFadeInDur:0.0}");
            SetComboSelectionByContent(cmbSubFadeOutDur, $"{_subtitleFadeOutDur:0.0}");
        }

        /// <summary>
        /// Restores the video fade fields and their controls in the same way as the subtitle
        /// settings, matching durations and delays by their "0.0" text.
        /// </summary>
        private void ApplyTab3VideoFade(ProjectTab3VideoFade v)
        {
            _videoFadeInEnabled = v.FadeInEnabled;
            _videoFadeInDur = v.FadeInDur;
            _videoFadeInDelay = v.FadeInDelay;
            _videoFadeOutEnabled = v.FadeOutEnabled;
            _videoFadeOutDur = v.FadeOutDur;
            _videoFadeOutDelay = v.FadeOutDelay;
            _videoFadeCurve = v.FadeCurve;

            chkVideoFadeIn.IsChecked = _videoFadeInEnabled;
            chkVideoFadeOut.IsChecked = _videoFadeOutEnabled;
            cmbVideoFadeCurve.SelectedIndex = _videoFadeCurve;
            SetComboSelectionByContent(cmbVideoFadeInDur, $"{_videoFadeInDur:0.0}");
            SetComboSelectionByContent(cmbVideoFadeOutDur, $"{_videoFadeOutDur:0.0}");
            SetComboSelectionByContent(cmbVideoFadeInDelay, $"{_videoFadeInDelay:0.0}");
            SetComboSelectionByContent(cmbVideoFadeOutDelay, $"{_videoFadeOutDelay:0.0}");
        }

        /// <summary>
        /// The enabled flag and output gain are always applied. Band settings are copied into the
        /// provider's bands in place only when the saved band count equals the provider's;
        /// otherwise every band keeps its current values.
        /// </summary>
        private void ApplyTab5Eq(ProjectTab5Eq e)
        {
            chkEqEnabled.IsChecked = e.Enabled;
            sliderEqOutput.Value = e.OutputGainDb;
            var provider = EnsureEqProvider();
            if (e.Bands.Length == provider.Bands.Length)
            {
                for (int i = 0; i < e.Bands.Length; i++)
                {
                    provider.Bands[i].Enabled = e.Bands[i].Enabled;
                    provider.Bands[i].Frequency = e.Bands[i].Frequency;
                    provider.Bands[i].GainDb = e.Bands[i].GainDb;
                    provider.Bands[i].Q = e.Bands[i].Q;
                    provider.Bands[i].Slope = e.Bands[i].Slope;
                }
            }
        }

        /// <summary>
        /// Compressor values go straight to the sliders, with no suppression flag set around them.
        /// </summary>
        private void ApplyTab6Comp(ProjectTab6Comp c)
        {
            chkCompEnabled.IsChecked = c.Enabled;
            sliderCompThreshold.Value = c.ThresholdDb;
            sliderCompRatio.Value = c.Ratio;
            sliderCompAttack.Value = c.AttackMs;
            sliderCompRelease.Value = c.ReleaseMs;
            sliderCompMakeup.Value = c.MakeupDb;
            sliderCompOutput.Value = c.OutputGainDb;
        }

        /// <summary>
        /// Loads the IR list through InitTab3 when it is still empty, so there are presets to match
        /// against.
        /// </summary>
        private void ApplyTab7Reverb(ProjectTab7Reverb r)
        {
            // 初期状態で IR リスト読み込みを先に実行
            if (_availableIRs.Count == 0) InitTab3();

            chkReverb.IsChecked = r.Enabled;
            // IR ファイル名から一致する項目を探す
            for (int i = 0; i < _availableIRs.Count; i++)
            {
                // The saved IR is matched by file name only and ignores case, and the first match
                // wins. When nothing matches, the preset selection is left as it was.
                if (string.Equals(Path.GetFileName(_availableIRs[i].Path), r.IrFile, StringComparison.OrdinalIgnoreCase))
                {
                    cmbIRPreset.SelectedIndex = i;
                    break;
                }
            }
            sliderDry.Value = r.DryDb;
            sliderWet.Value = r.WetDb;
            sliderMaster.Value = r.MasterDb;
        }

        private void ApplyTab8Export(ProjectTab8Export x)
        {
            // Only the exact string "TP" selects true-peak mode; any other value, null included,
            // selects LUFS.
            if (x.NormalizationMode == "TP") rbNormTP.IsChecked = true;
            else rbNormLUFS.IsChecked = true;
            sliderMasterTargetTP.Value = x.TargetTP;
            sliderMasterTargetLUFS.Value = x.TargetLUFS;
            sliderMasterTPCeiling.Value = x.TpCeiling;
            SetComboSelectionByContent(cmbSubCodec, x.Codec);
        }

        /// <summary>#RRGGBB 形式の文字列を Color に変換する。失敗時は Colors.White。</summary>
        private static System.Windows.Media.Color HexToColor(string hex)
        {
            // Only "#" followed by six characters passes this check: "#FF8000" gives 255, 128 and
            // 0. "#FFF" and "FF8000" fail it, and "#GG0000" throws inside Convert.ToByte and is
            // caught. Every failure returns white, and FromRgb always gives a fully opaque color.
            if (!string.IsNullOrEmpty(hex) && hex.StartsWith("#") && hex.Length == 7)
            {
                try
                {
                    byte r = Convert.ToByte(hex.Substring(1, 2), 16);
                    byte g = Convert.ToByte(hex.Substring(3, 2), 16);
                    byte b = Convert.ToByte(hex.Substring(5, 2), 16);
                    return System.Windows.Media.Color.FromRgb(r, g, b);
                }
                catch { }
            }
            return System.Windows.Media.Colors.White;
        }

        /// <summary>
        /// ComboBox の各項目（ComboBoxItem なら Content）の文字列と照合し、
        /// 一致した項目を選択する。マッチなしは何もしない。
        /// </summary>
        private static void SetComboSelectionByContent(ComboBox cb, string content)
        {
            // A null or empty target returns at once and changes nothing.
            if (string.IsNullOrEmpty(content)) return;
            for (int i = 0; i < cb.Items.Count; i++)
            {
                // For a ComboBoxItem its Content text is compared, and for any other item its
                // ToString(). A null text is compared as "". The comparison ignores case, and the
                // first match is selected.
                string? itemStr = cb.Items[i] is ComboBoxItem cbi
                    ? cbi.Content?.ToString()
                    : cb.Items[i]?.ToString();
                if (string.Equals(itemStr ?? "", content, StringComparison.OrdinalIgnoreCase))
                {
                    cb.SelectedIndex = i;
                    return;
                }
            }
        }

        #region ドラッグ&ドロップ

        /// <summary>
        /// Shows a copy cursor only for a single file with a supported video extension or ".wav";
        /// several files or any other type show no drop. The current tab is not checked here, only
        /// on drop.
        /// </summary>
        private void Window_DragOver(object sender, DragEventArgs e)
        {
            // 単一動画 / .wav を受け付ける
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop)!;
                if (files.Length == 1)
                {
                    var ext = System.IO.Path.GetExtension(files[0]);
                    if (SupportedVideoExtensions.Contains(ext) ||
                        string.Equals(ext, ".wav", StringComparison.OrdinalIgnoreCase))
                    {
                        e.Effects = DragDropEffects.Copy;
                        e.Handled = true;
                        return;
                    }
                }
            }
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            // The drop handler checks the file count and extension again, since DragOver only sets
            // the cursor shown.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var files = (string[])e.Data.GetData(DataFormats.FileDrop)!;
            if (files.Length != 1) return;

            var ext = System.IO.Path.GetExtension(files[0]);
            // A WAV is ignored during Auto Sync and only accepted on tab index 1; on any other tab
            // the user is told to switch.
            if (string.Equals(ext, ".wav", StringComparison.OrdinalIgnoreCase))
            {
                if (_isSyncing) return;
                // WAV の読み込みは Tab2 でのみ受け付ける
                if (tabMain.SelectedIndex != 1)
                {
                    System.Windows.MessageBox.Show("Please switch to Tab 2 (Sync & Audio) to load a WAV file.",
                        "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                Activate();
                LoadWavFile(files[0]);
            }
            else if (SupportedVideoExtensions.Contains(ext))
            {
                // A video drop is accepted only on tab index 0 and is ignored without a message on
                // any other tab.
                if (tabMain.SelectedIndex != 0) return;
                Activate();
                // The returned task is not awaited here; LoadVideoFile's own flag check turns away
                // a drop made while another load or Auto Sync is running.
                LoadVideoFile(files[0]);
            }
        }

        #endregion

        #region Tab 1

        /// <summary>
        /// A chosen file goes to LoadVideoFile, the same path as a video drop.
        /// </summary>
        private async void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Video Files (*.mp4;*.mov;*.mts;*.m2ts;*.mxf;*.avi;*.insv;*.webm;*.mpg;*.mpeg;*.wmv)|*.mp4;*.mov;*.mts;*.m2ts;*.mxf;*.avi;*.insv;*.webm;*.mpg;*.mpeg;*.wmv|All Files (*.*)|*.*",
                Title = "Open Video File"
            };
            if (dlg.ShowDialog() == true)
            {
                LoadVideoFile(dlg.FileName);
            }
        }


        /// <summary>Returns false when the load failed or another load or Auto Sync was running.</summary>
        private async Task<bool> LoadVideoFile(string filePath)
        {
            // Re-entrant calls, e.g. a second drop while a video is loading, return immediately so
            // two loads never interleave on the shared player; so do calls during Auto Sync, which
            // reads the video, IN/OUT and offset again after its awaits.
            if (_isLoadingVideo || _isSyncing) return false;
            // The flag is set before the first await, so a call arriving during any await below
            // sees it; the finally clears it on every exit.
            _isLoadingVideo = true;
            try
            {
                // LibVLC 初期化完了を待つ
                if (_libVLCInitTask != null) await _libVLCInitTask;

                // The path, play state and IN/OUT display are reset before the old playback is
                // stopped.
                _videoPath = filePath;
                txtFilePath.Text = _videoPath;
                _tab1PlayState = PlayState.Idle;
                _inPoint = _outPoint = null;
                txtIn.Text = "IN: --:--:--:---";
                txtOut.Text = "OUT: --:--:--:---";
                txtCutStatus.Text = "";
                progressSeek.Value = 0;
                UpdateTimeDisplay();

                // タイマー停止
                _timer.Stop();

                // 前の再生を停止
                if (_mediaPlayer != null)
                {
                    if (_mediaPlayer.State != VLCState.Stopped && _mediaPlayer.State != VLCState.NothingSpecial)
                    {
                        // Stop runs on a thread-pool thread; the local copy holds the player that
                        // was current when the call was made.
                        var mp = _mediaPlayer;
                        await Task.Run(() => mp.Stop());
                    }
                }

                videoView.Visibility = Visibility.Visible;
                videoView.MediaPlayer = _mediaPlayer;

            // VLC の VideoSurface が更新されるまで少し待つ
            await Task.Delay(100);

            // The file is opened without audio so it can be parked on its first frame silently.
            var media = new Media(_libVLC, _videoPath, FromType.FromPath);
            media.AddOption(":no-audio");
            _mediaPlayer!.Play(media);
            media.Dispose();

            // 最初のフレームが表示されるまで待機 (最大 2.5 秒)
            for (int i = 0; i < 50; i++)
            {
                // Polls every 50 ms, up to 50 times (2.5 s), and stops early once the player is
                // playing with a time above 0. When time runs out, the code pauses anyway.
                await Task.Delay(50);
                if (_mediaPlayer!.IsPlaying && _mediaPlayer.Time > 0) break;
            }

            // その場で一時停止：タイマーは start しない
            // Pause（最初のフレームを表示した状態）
            _mediaPlayer!.SetPause(true);
            // This records that the player holds the silent media, so BtnPlay_Click reopens the
            // file with audio before playing.
            _vlcNoAudio = true;

            // ボタン状態更新
            UpdatePlaybackButtons();

            // バックグラウンドでキーフレーム間隔を検出
            DetectKeyframeIntervalAsync(_videoPath);

            // 回転角度とコーデックを取得し、LibVLC に反映
            _videoRotation = await DetectVideoRotationAsync(_videoPath);
            // Rotation and codec are awaited one after the other before rotation is applied to the
            // player and Tab 2 is reset.
            _videoCodec = await DetectVideoCodecAsync(_videoPath);
            UpdateRotatedLibVLC();
            ResetTab2State();  // 動画が変わるので、Tab2 の状態をリセット
            UpdateTab2Info();
            return true;
            }
            catch (Exception ex)
            {
                // Errors become status text and a false result, which LoadProjectAsync turns into
                // an exception.
                txtCutStatus.Text = "Failed to load video: " + ex.Message;
                return false;
            }
            finally
            {
                _isLoadingVideo = false;
            }
        }

        /// <summary>
        /// Play is enabled unless playing, Pause only while playing, and Stop unless idle, and all
        /// three are disabled while no video path is set.
        /// </summary>
        private void UpdatePlaybackButtons()
        {
            bool hasVideo = _videoPath != null;
            btnPlay.IsEnabled = hasVideo && _tab1PlayState != PlayState.Playing;
            btnPause.IsEnabled = hasVideo && _tab1PlayState == PlayState.Playing;
            btnStop.IsEnabled = hasVideo && _tab1PlayState != PlayState.Idle;
            btnPlay.Content = _tab1PlayState == PlayState.Playing ? "▶ Playing" : "▶ Play";
        }

        /// <summary>
        /// Chooses among four ways to resume: silent media is reopened with audio, Paused is
        /// unpaused, Ended is replayed, and any other state is unpaused at full volume.
        /// </summary>
        private async void BtnPlay_Click(object sender, RoutedEventArgs e)
        {
            if (_videoPath == null || _mediaPlayer == null) return;

            try
            {
                // Taken on the first Play after a load or a Stop, since both leave the silent
                // media loaded.
                if (_vlcNoAudio)
                {
                    // 音声なしで開いている状態。音声ありで開き直す
                    await ReloadVlcWithAudioAsync();
                    _mediaPlayer.SetPause(false);
                }
                else if (_mediaPlayer.State == VLCState.Paused)
                {
                    _mediaPlayer.SetPause(false);
                }
                else if (_mediaPlayer.State == VLCState.Ended)
                {
                    // After the end, the media is replayed muted and the code waits up to 5 s (50
                    // × 100 ms) for a running frame. It then pauses for 100 ms and finally
                    // restores volume and resumes.
                    var media = new Media(_libVLC, _videoPath, FromType.FromPath);
                    // 再生開始時にフレームとタイムを確実に進める
                    _mediaPlayer.Volume = 0; // ミュートで開始してフレーム進行
                    _mediaPlayer.Play(media);
                    media.Dispose();

                    // Playing もしくは Time > 0 まで待つ
                    for (int i = 0; i < 50; i++)
                    {
                        await Task.Delay(100);
                        if (_mediaPlayer!.IsPlaying && _mediaPlayer.Time > 0) break;
                    }

                    // 一旦一時停止
                    _mediaPlayer!.SetPause(true);
                    await Task.Delay(100);

                    // 音声を戻して再生再開
                    _mediaPlayer.Volume = 100;
                    _mediaPlayer.SetPause(false);
                }
                else
                {
                    _mediaPlayer.Volume = 100;
                    _mediaPlayer.SetPause(false);
                }

                // State, timer and buttons change together only after a branch has succeeded; the
                // catch puts them back to Idle with the timer stopped.
                _tab1PlayState = PlayState.Playing;
                _timer.Start();
                UpdatePlaybackButtons();
            }
            catch (Exception ex)
            {
                _tab1PlayState = PlayState.Idle;
                _timer.Stop();
                UpdatePlaybackButtons();
                txtCutStatus.Text = "Playback error: " + ex.Message;
            }
        }

        /// <summary>
        /// Pauses the player, stops the timer and enables Play again.
        /// </summary>
        private void BtnPause_Click(object sender, RoutedEventArgs e)
        {
            if (_mediaPlayer == null) return;
            _tab1PlayState = PlayState.Paused;
            _mediaPlayer.SetPause(true);
            _timer.Stop();
            UpdatePlaybackButtons();
        }

        /// <summary>
        /// Stops playback and resets the time display. It then reopens the file silent and parks it
        /// on its first frame, the same way LoadVideoFile does, leaving _vlcNoAudio set for the
        /// next Play.
        /// </summary>
        private async void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            if (_mediaPlayer == null) return;
            _tab1PlayState = PlayState.Idle;
            _timer.Stop();
            _mediaPlayer.Stop();
            progressSeek.Value = 0;
            txtTime.Text = "00:00:00.000 / 00:00:00.000";

            // 最初のフレームを再ロード
            if (_videoPath != null)
            {
                var media = new Media(_libVLC, _videoPath, FromType.FromPath);
                media.AddOption(":no-audio");
                _mediaPlayer.Play(media);
                media.Dispose();
                for (int i = 0; i < 50; i++)
                {
                    await Task.Delay(50);
                    if (_mediaPlayer.IsPlaying && _mediaPlayer.Time > 0) break;
                }
                // Paused（最初のフレームを表示した状態）
                _mediaPlayer.SetPause(true);
                _vlcNoAudio = true;
            }
            UpdatePlaybackButtons();
        }
        #endregion

        #region Slider control priority


        /// <summary>
        /// Walks up the visual tree from node with VisualTreeHelper.GetParent until it reaches
        /// target or a null parent at the root; node itself counts as a match.
        /// </summary>
        private static bool IsVisualDescendantOrSelf(DependencyObject node, DependencyObject target)
        {
            while (node != null)
            {
                if (ReferenceEquals(node, target)) return true;
                node = System.Windows.Media.VisualTreeHelper.GetParent(node);
            }
            return false;
        }


        #endregion

    }
}
