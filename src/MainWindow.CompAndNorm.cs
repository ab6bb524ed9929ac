/*
 * Draws the compressor tab's processed waveform and playback cursor under zoom and scroll, turns
 * clicks and drags into seeks or playback, keeps user compressor presets as JSON files, and
 * handles the normalization tab's mode and target controls. The waveform, cursor and click handler
 * share one mapping between a full-track ratio and the visible window, built from _compZoom and
 * _compScrollPos. When no reader exists yet, the seek handlers store the ratio in
 * _compPendingSeekRatio and update only the display. Preset code raises the suppression flags
 * around slider and combo changes it makes itself; the change handlers check those flags. Each
 * normalization change calls RecalcMasterGain.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Forms = System.Windows.Forms;
using ShapeRect = System.Windows.Shapes.Rectangle;

namespace GuitarVideoBuilder;

public partial class MainWindow : Window
{
    #region — Comp waveform drawing

    /// <summary>
    /// Runs a one-pole compressor envelope over the whole track in 64-frame blocks, even when
    /// zoomed in, because each block's gain depends on the envelope state left by every earlier
    /// block. Only blocks whose centre falls in the visible range are drawn: each block's min and
    /// max, scaled by its gain and the makeup gain, widen the extremes of one pixel column.
    /// </summary>
    private void DrawCompCompressedWaveform()
    {
        // The overlay is cleared before the early returns, so missing data or a disabled
        // compressor leaves it empty.
        canvasCompWaveOver.Children.Clear();
        if (_waveData == null || _waveData.Length == 0 || !IsCompressorEnabled) return;

        double w = gridCompWaveform.ActualWidth;
        double h = gridCompWaveform.ActualHeight;
        if (w <= 0 || h <= 0) return;

        // _waveData is interleaved, so the frame count is the sample count divided by the channel
        // count.
        long totalFrames = _waveData.Length / _waveChannels;
        bool isStereo = _waveChannels >= 2;
        int width = Math.Max(1, (int)w);

        // Zoom: visible frame range (100% = full track, 200% = half, etc.)
        long visibleFrames = Math.Max(1, (long)(totalFrames / _compZoom));
        // _compScrollPos moves the window across the part of the track that does not fit. Example:
        // 1,000,000 frames at zoom 2 gives 500,000 visible frames; at scroll 0.5 the window is
        // frames 250,000 to 750,000.
        long startFrame = (long)(Math.Max(0L, totalFrames - visibleFrames) * _compScrollPos);
        long endFrame = Math.Min(startFrame + visibleFrames, totalFrames);

        float threshold = (float)sliderCompThreshold.Value;
        float ratio = (float)sliderCompRatio.Value;
        float attackMs = (float)sliderCompAttack.Value;
        float releaseMs = (float)sliderCompRelease.Value;
        // The makeup dB value becomes a linear factor, for example 6 dB gives about 1.995.
        float makeupGain = (float)Math.Pow(10.0, sliderCompMakeup.Value / 20.0);

        // Falls back to 44100 when no sample rate is known, so the coefficient formulas still get
        // a positive rate.
        int sampleRate = _waveSampleRate > 0 ? _waveSampleRate : 44100;
        int channels = _waveChannels;
        double vZoom = _compVZoom;

        const int stepSize = 64; // Faster calculation with 64-sample steps
        long calcTotalFrames = (totalFrames + stepSize - 1) / stepSize;
        // The coefficients are per 64-sample step, not per sample. Example: 44100 Hz with 10 ms
        // attack is 441 samples, so attackCoeff = exp(-64/441) ≈ 0.865.
        double attackCoeff = Math.Exp(-stepSize / (sampleRate * attackMs / 1000.0));
        double releaseCoeff = Math.Exp(-stepSize / (sampleRate * releaseMs / 1000.0));
        // Columns start at zero, so every column spans zero, and a column that no block reaches
        // stays flat and is drawn as the 1-pixel minimum.
        float[] minV = new float[width], maxV = new float[width];
        float[] minV2 = new float[width], maxV2 = new float[width];

        // Starting at -100 dB means the first block with any signal rises under the attack
        // coefficient.
        double currGainDb = -100.0; // start at -100dB (silence)
        for (long fi = 0; fi < calcTotalFrames; fi++)
        {
            long locStart = fi * stepSize;
            long locEnd = Math.Min(locStart + stepSize, totalFrames);
            long locCenter = (locStart + locEnd) / 2;

            float maxAmp = 0f;
            float locMinV = 0f, locMaxV = 0f, locMinV2 = 0f, locMaxV2 = 0f;

            for (long frame = locStart; frame < locEnd; frame++)
            {
                // Reads only the first sample of each frame. The second channel is read only for
                // stereo, so channels after the second never affect the envelope or the drawing.
                float s = _waveData[frame * channels];
                float a = Math.Abs(s);
                if (a > maxAmp) maxAmp = a;
                // locMinV and locMaxV start at zero, so a block's min is never above 0 and its max
                // never below 0.
                if (s < locMinV) locMinV = s;
                if (s > locMaxV) locMaxV = s;

                if (isStereo)
                {
                    float s2 = _waveData[frame * channels + 1];
                    float a2 = Math.Abs(s2);
                    if (a2 > maxAmp) maxAmp = a2;
                    if (s2 < locMinV2) locMinV2 = s2;
                    if (s2 > locMaxV2) locMaxV2 = s2;
                }
            }

            // The block peak is converted to dB. Peaks at or below 1e-10 use the -100 dB floor,
            // which keeps Log10 from getting zero.
            double inputDb = maxAmp > 1e-10f ? (20.0 * Math.Log10(maxAmp)) : -100.0;
            // A rising level uses the attack coefficient and a falling one the release
            // coefficient, then the envelope moves that fraction of the way toward the block
            // level.
            double coeff = inputDb > currGainDb ? attackCoeff : releaseCoeff;
            currGainDb = coeff * currGainDb + (1.0 - coeff) * inputDb;

            // This test against the block centre is the only place the zoom window is applied; the
            // envelope above is always updated.
            if (locCenter >= startFrame && locCenter < endFrame)
            {
                double gainDb = 0.0;
                // Gain is reduced only above the threshold. Example: threshold -20, envelope -10,
                // ratio 4 gives (-20 + 10) × 0.75 = -7.5 dB.
                if (currGainDb > threshold)
                {
                    // Standard compressor formula: gainDb = (threshold - currGainDb) * (1 - 1/ratio)
                    gainDb = (threshold - currGainDb) * (1.0 - 1.0 / ratio);
                }

                // -7.5 dB gives a factor of about 0.42, which is then multiplied by the makeup
                // factor.
                float mul = (float)Math.Pow(10.0, gainDb / 20.0) * makeupGain;

                float cMinV = locMinV * mul;
                float cMaxV = locMaxV * mul;
                float cMinV2 = locMinV2 * mul;
                float cMaxV2 = locMaxV2 * mul;

                // Maps the block centre into a pixel column. Example: 500,000 visible frames and
                // width 1000 put an offset of 250,000 at x = 500. The clamps guard the edges.
                int x = (int)((locCenter - startFrame) * width / visibleFrames);
                if (x >= width) x = width - 1;
                if (x < 0) x = 0;

                // When more than 64 × width frames are visible, several blocks share one column,
                // and the column keeps the most extreme values.
                if (cMinV < minV[x]) minV[x] = cMinV;
                if (cMaxV > maxV[x]) maxV[x] = cMaxV;
                if (cMinV2 < minV2[x]) minV2[x] = cMinV2;
                if (cMaxV2 > maxV2[x]) maxV2[x] = cMaxV2;
            }
        }

        // Brush and pen are frozen before drawing.
        var brush = new SolidColorBrush(Color.FromArgb(192, 224, 160, 64));
        var pen = new Pen(brush, 1.0);
        brush.Freeze(); pen.Freeze();

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            if (isStereo)
            {
                // Stereo splits the height into two lanes centred at one quarter and three
                // quarters. Amplitude 1.0 at vZoom 1 reaches a quarter of the height from a lane's
                // centre.
                double topCenter = h * 0.25;
                double botCenter = h * 0.75;
                double halfH = (h / 2) * 0.5;
                for (int x = 0; x < width; x++)
                {
                    double yTop = topCenter - maxV[x] * vZoom * halfH;
                    double yBot = topCenter - minV[x] * vZoom * halfH;
                    // Spans shorter than one pixel are widened to a 1-pixel tick around the
                    // centre, so silence still shows a line.
                    if (yBot - yTop < 1.0) { yTop = topCenter - 0.5; yBot = topCenter + 0.5; }
                    dc.DrawLine(pen, new Point(x, yTop), new Point(x, yBot));
                    double yTop2 = botCenter - maxV2[x] * vZoom * halfH;
                    double yBot2 = botCenter - minV2[x] * vZoom * halfH;
                    if (yBot2 - yTop2 < 1.0) { yTop2 = botCenter - 0.5; yBot2 = botCenter + 0.5; }
                    dc.DrawLine(pen, new Point(x, yTop2), new Point(x, yBot2));
                }
            }
            else
            {
                double center = h / 2;
                for (int x = 0; x < width; x++)
                {
                    // Mono uses the full height, so amplitude 1.0 at vZoom 1 reaches the top and
                    // bottom edges.
                    double yTop = center - maxV[x] * vZoom * center;
                    double yBot = center - minV[x] * vZoom * center;
                    if (yBot - yTop < 1.0) { yTop = center - 0.5; yBot = center + 0.5; }
                    dc.DrawLine(pen, new Point(x, yTop), new Point(x, yBot));
                }
            }
        }
        // The drawing is wrapped in one WaveformVisualHost sized to the grid instead of one shape
        // per column.
        var host = new WaveformVisualHost(dv) { Width = w, Height = h };
        canvasCompWaveOver.Children.Add(host);
    }

    /// <summary>Positions the playback cursor; ratio is in full-track space (0=start, 1=end).</summary>
    private void DrawCompCursor(double ratio)
    {
        canvasCompCursor.Children.Clear();
        double w = gridCompWaveform.ActualWidth;
        double h = gridCompWaveform.ActualHeight;
        // The cursor canvas is cleared first, so a negative ratio or a zero-sized grid hides the
        // cursor.
        if (w <= 0 || h <= 0 || ratio < 0) return;

        // Zoom-aware: subtract scroll offset so cursor stays on the right visible frame.
        double startFrac = _compScrollPos * Math.Max(0.0, 1.0 - 1.0 / _compZoom);
        // Inverts the waveform's window mapping. Example: zoom 4, scroll 0.5 gives startFrac 0.375
        // and visibleFrac 0.25; ratio 0.5 then gives localFrac 0.5, the middle of the canvas.
        double visibleFrac = 1.0 / _compZoom;
        double localFrac = (ratio - startFrac) / visibleFrac;

        // Hide cursor when it falls outside the visible window.
        if (localFrac < 0.0 || localFrac > 1.0) return;

        double x = Math.Clamp(localFrac * w, 0.0, w);
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(255, 255, 64)), 1.0);
        pen.Freeze();
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
            dc.DrawLine(pen, new Point(x, 0), new Point(x, h));
        var host = new WaveformVisualHost(dv) { Width = w, Height = h };
        canvasCompCursor.Children.Add(host);
    }

    #endregion

    #region — Tab 6: Comp

    /// <summary>
    /// Converts a click on the zoomed waveform into a full-track ratio. A double click builds the
    /// pipeline if needed, seeks and plays; a single click only seeks, or stores a pending ratio
    /// when there is no reader.
    /// </summary>
    private void CanvasCompWave_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Does nothing until a source WAV path has been set.
        if (_fxSourceWavPath == null) return;

        var canvas = (Canvas)sender;
        double localRatio = Math.Clamp(e.GetPosition(canvas).X / canvas.ActualWidth, 0.0, 1.0);

        // Map the canvas-space x coordinate into full-track space for zoom/scroll.
        double startFrac = _compScrollPos * Math.Max(0.0, 1.0 - 1.0 / _compZoom);
        double visibleFrac = 1.0 / _compZoom;
        // Example: zoom 2, scroll 1 gives startFrac 0.5, so a click halfway across the canvas maps
        // to ratio 0.75.
        double ratio = Math.Clamp(startFrac + localRatio * visibleFrac, 0.0, 1.0);

        // Double-click → start playback from the clicked position
        if (e.ClickCount >= 2)
        {
            // Guarded by the flag so that repeated double clicks subscribe CompTimer_Tick only
            // once.
            if (!_compTimerInitialized)
            {
                _compTimer.Tick += CompTimer_Tick;
                _compTimerInitialized = true;
            }

            // Create pipeline if needed
            if (_compWaveOut == null || _tab6PlayState == PlayState.Empty)
                BuildCompPipeline();

            // Building the pipeline may leave the output or reader null; then nothing plays.
            if (_compWaveOut == null || _compReader == null) return;

            int blockAlign = _compReader.WaveFormat.BlockAlign;
            // The byte position is rounded down to a multiple of BlockAlign, so reading resumes on
            // a whole-frame boundary. Example: BlockAlign 8 with ratio × Length = 1003 seeks to
            // byte 1000.
            _compReader.Position = (long)(ratio * _compReader.Length) / blockAlign * blockAlign;
            // Called after each Position change here, in the drag path and in the double-click
            // path.
            _compPipelineProvider?.Reset();
            progressSeekComp.Value = ratio * progressSeekComp.Maximum;
            CompUpdateTimeDisplay();
            DrawCompCursor(ratio);
            _compWaveOut.Play();
            _compTimer.Start();
            _tab6PlayState = PlayState.Playing;
            UpdateCompButtons();
            txtCompStatus.Text = "Playing...";
        }
        else
        {
            // Single click → update seek position
            if (_compReader != null && _compReader.Length > 0)
            {
                int blockAlign = _compReader.WaveFormat.BlockAlign;
                _compReader.Position = (long)(ratio * _compReader.Length) / blockAlign * blockAlign;
                _compPipelineProvider?.Reset();
                progressSeekComp.Value = ratio * progressSeekComp.Maximum;
                CompUpdateTimeDisplay();
                DrawCompCursor(ratio);
            }
            else
            {
                // With no reader, only the pending ratio, seek bar, time text and cursor change.
                _compPendingSeekRatio = ratio;
                progressSeekComp.Value = ratio * progressSeekComp.Maximum;
                CompUpdateTimeDisplayFromRatio(ratio);
                DrawCompCursor(ratio);
            }
        }
    }

    /// <summary>
    /// Captures the mouse so move events keep arriving while the button is held, even outside the
    /// canvas.
    /// </summary>
    private void CanvasSeekComp_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isCompSeeking = true;
        ((UIElement)sender).CaptureMouse();
        if (_compReader == null)
        {
            var canvas = (Canvas)sender;
            double ratio = Math.Clamp(e.GetPosition(canvas).X / canvas.ActualWidth, 0.0, 1.0);
            _compPendingSeekRatio = ratio;
            progressSeekComp.Value = ratio * progressSeekComp.Maximum;
            CompUpdateTimeDisplayFromRatio(ratio);
            DrawCompCursor(ratio);
            return;
        }
        SeekCompFromMouse(e);
    }

    private void CanvasSeekComp_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isCompSeeking) return;
        if (_compReader == null)
        {
            // Uses e.Source as the canvas, as SeekCompFromMouse does.
            var canvas = (Canvas)e.Source;
            double ratio = Math.Clamp(e.GetPosition(canvas).X / canvas.ActualWidth, 0.0, 1.0);
            _compPendingSeekRatio = ratio;
            progressSeekComp.Value = ratio * progressSeekComp.Maximum;
            CompUpdateTimeDisplayFromRatio(ratio);
            DrawCompCursor(ratio);
            return;
        }
        SeekCompFromMouse(e);
    }

    private void CanvasSeekComp_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _isCompSeeking = false;
        ((UIElement)sender).ReleaseMouseCapture();
    }

    /// <summary>
    /// Losing capture ends the drag without a button-up event, so the flag is cleared here too.
    /// </summary>
    private void CanvasSeekComp_LostMouseCapture(object sender, MouseEventArgs e) => _isCompSeeking = false;

    /// <summary>
    /// Treats the x fraction directly as a full-track ratio, with no zoom mapping, unlike the
    /// waveform click handler. It does not redraw the cursor.
    /// </summary>
    private void SeekCompFromMouse(MouseEventArgs e)
    {
        if (_compReader == null || _compReader.Length <= 0) return;
        var canvas = (Canvas)e.Source;
        double localRatio = Math.Clamp(e.GetPosition(canvas).X / canvas.ActualWidth, 0.0, 1.0);
        progressSeekComp.Value = localRatio * progressSeekComp.Maximum;
        int blockAlign = _compReader.WaveFormat.BlockAlign;
        _compReader.Position = (long)(localRatio * _compReader.Length) / blockAlign * blockAlign;
        _compPipelineProvider?.Reset();
        CompUpdateTimeDisplay();
    }

    private string GetCompUserPresetsFolder() => GetUserPresetsFolder("CompPresets");

    /// <summary>User preset folder of the given name (CompPresets, EqPresets) under LocalAppData.</summary>
    private string GetUserPresetsFolder(string folderName)
    {
        // Presets live under LocalAppData in a GuitarVideoBuilder subfolder named by folderName.
        // The folder is created on demand.
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GuitarVideoBuilder", folderName);
        if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

        // Migrate legacy presets from the application folder
        string legacyFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folderName);
        // Moves *.json files from a same-named folder beside the executable. A file whose name
        // already exists in the new folder stays where it is.
        if (Directory.Exists(legacyFolder))
        {
            // Any IO error stops the remaining moves and is swallowed. The old folder is deleted
            // only when no files of any kind are left in it.
            try
            {
                foreach (string src in Directory.GetFiles(legacyFolder, "*.json"))
                {
                    string dst = Path.Combine(folder, Path.GetFileName(src));
                    if (!File.Exists(dst)) File.Move(src, dst);
                }
                // Remove legacy folder if it is now empty
                if (Directory.GetFiles(legacyFolder).Length == 0)
                    Directory.Delete(legacyFolder);
            }
            catch { /* migration is best-effort */ }
        }
        return folder;
    }

    private void RefreshCompUserPresetList() => FillUserPresetList(cmbCompUserPreset, GetCompUserPresetsFolder());

    private static void FillUserPresetList(ComboBox cmb, string folder)
    {
        cmb.Items.Clear();
        // Lists names without the extension, sorted case-insensitively.
        foreach (string file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            cmb.Items.Add(Path.GetFileNameWithoutExtension(file));
    }

    /// <summary>
    /// The file a preset Save writes, named by the combo's text or, when that is blank, by a
    /// prompt; null when the prompt is cancelled or an overwrite is refused.
    /// </summary>
    private string ChooseUserPresetPath(ComboBox cmb, string folder, string title)
    {
        // Use editable text; prompt only when blank
        string name = cmb.Text?.Trim() ?? "";
        // Typed text wins over the prompt; an empty or cancelled prompt returns null.
        if (string.IsNullOrEmpty(name))
        {
            name = PromptPresetName(title);
            if (string.IsNullOrEmpty(name)) return null;
        }

        // Sanitize file name
        foreach (char ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
        // Example: the name "Lead/Solo" becomes "Lead_Solo.json" after the invalid-character
        // replacement.
        string path = Path.Combine(folder, name + ".json");

        // Returns null unless the user confirms an overwrite of an existing file.
        if (File.Exists(path))
        {
            var confirm = System.Windows.MessageBox.Show($"Overwrite '{name}'?",
                title, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return null;
        }
        return path;
    }

    /// <summary>Deletes the preset named in the combo once the user agrees; false when nothing was deleted.</summary>
    private bool DeleteUserPreset(ComboBox cmb, string folder, TextBlock status, string title)
    {
        // The selected item is used first, then the typed text.
        string name = cmb.SelectedItem?.ToString();
        if (string.IsNullOrEmpty(name)) name = cmb.Text?.Trim();
        if (string.IsNullOrEmpty(name)) { status.Text = "Select a preset to delete"; return false; }

        string path = Path.Combine(folder, name + ".json");
        // A name without a matching file only sets the status and deletes nothing.
        if (!File.Exists(path)) { status.Text = "Preset not found: " + name; return false; }

        var confirm = System.Windows.MessageBox.Show($"Delete '{name}'?",
            title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return false;

        File.Delete(path);
        status.Text = "Deleted: " + name;
        return true;
    }

    private void BtnCompSavePreset_Click(object sender, RoutedEventArgs e)
    {
        var data = new CompPresetData
        {
            Threshold = (float)sliderCompThreshold.Value,
            Ratio = (float)sliderCompRatio.Value,
            AttackMs = (float)sliderCompAttack.Value,
            ReleaseMs = (float)sliderCompRelease.Value,
            MakeupDb = (float)sliderCompMakeup.Value
        };

        // Null means the prompt was cancelled or an overwrite was refused, so nothing is written.
        string path = ChooseUserPresetPath(cmbCompUserPreset, GetCompUserPresetsFolder(), "Save Comp Preset");
        if (path == null) return;
        string name = Path.GetFileNameWithoutExtension(path);

        var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
        string json = System.Text.Json.JsonSerializer.Serialize(data, options);
        File.WriteAllText(path, json, System.Text.Encoding.UTF8);

        RefreshCompUserPresetList();

        // Select the saved preset in the dropdown
        for (int i = 0; i < cmbCompUserPreset.Items.Count; i++)
        {
            if (cmbCompUserPreset.Items[i]?.ToString() == name)
            {
                // The flag is raised around this selection; CmbCompUserPreset_DropDownClosed
                // returns early while it is set.
                _suppressCompUserPresetChanged = true;
                cmbCompUserPreset.SelectedIndex = i;
                _suppressCompUserPresetChanged = false;
                break;
            }
        }

        txtCompStatus.Text = "Saved: " + name;
    }

    /// <summary>
    /// Loads a preset when the drop-down closes with an item selected, not on every selection
    /// change.
    /// </summary>
    private void CmbCompUserPreset_DropDownClosed(object sender, EventArgs e)
    {
        if (!IsLoaded || _suppressCompUserPresetChanged) return;
        if (cmbCompUserPreset.SelectedIndex < 0) return;

        string? name = cmbCompUserPreset.SelectedItem?.ToString();
        if (string.IsNullOrEmpty(name)) return;

        string path = Path.Combine(GetCompUserPresetsFolder(), name + ".json");
        if (!File.Exists(path)) return;

        try
        {
            string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            var data = System.Text.Json.JsonSerializer.Deserialize<CompPresetData>(json);
            if (data == null) return;

            // The flag is held across all five slider sets; the waveform is redrawn once, after
            // they all hold the new values.
            _suppressCompPresetChanged = true;
            sliderCompThreshold.Value = data.Threshold;
            sliderCompRatio.Value = data.Ratio;
            sliderCompAttack.Value = data.AttackMs;
            sliderCompRelease.Value = data.ReleaseMs;
            sliderCompMakeup.Value = data.MakeupDb;
            _suppressCompPresetChanged = false;

            // Loading a preset also turns the compressor on, so the redraw below is not skipped by
            // the IsCompressorEnabled check.
            chkCompEnabled.IsChecked = true;

            DrawCompCompressedWaveform();

            // Keep cmbCompPreset on Default without dispatching a preset redraw
            _suppressCompPresetChanged = true;
            cmbCompPreset.SelectedIndex = 0;
            _suppressCompPresetChanged = false;

            _suppressCompUserPresetChanged = true;
            // Leaves the name as text with no selected item. A later Save then reuses this name
            // through ChooseUserPresetPath without a prompt.
            cmbCompUserPreset.SelectedIndex = -1;
            cmbCompUserPreset.Text = name;
            _suppressCompUserPresetChanged = false;

            // Clears keyboard focus after the load.
            Keyboard.ClearFocus();
            txtCompStatus.Text = "Loaded: " + name;
        }
        catch (Exception ex)
        {
            txtCompStatus.Text = "Error: " + ex.Message;
        }
    }

    private void BtnCompDeletePreset_Click(object sender, RoutedEventArgs e)
    {
        if (!DeleteUserPreset(cmbCompUserPreset, GetCompUserPresetsFolder(), txtCompStatus, "Delete Comp Preset")) return;
        // The list is refilled and the text cleared under the flag, so the combo ends up with no
        // selection.
        _suppressCompUserPresetChanged = true;
        RefreshCompUserPresetList();
        cmbCompUserPreset.SelectedIndex = -1;
        cmbCompUserPreset.Text = "";
        _suppressCompUserPresetChanged = false;
    }

    #endregion

    #region — Tab 8: Norm

    /// <summary>
    /// IsChecked is a nullable bool, so the indeterminate state also counts as true-peak mode.
    /// </summary>
    private bool IsLUFSMode => rbNormLUFS.IsChecked == true;

    private void RbNormMode_Changed(object sender, RoutedEventArgs e)
    {
        // The IsLoaded checks skip events raised before the window has loaded.
        if (!IsLoaded) return;
        // Shows only the target panel for the current mode, then recomputes the gain for that
        // mode.
        panelNormTP.Visibility = IsLUFSMode ? Visibility.Collapsed : Visibility.Visible;
        panelNormLUFS.Visibility = IsLUFSMode ? Visibility.Visible : Visibility.Collapsed;
        RecalcMasterGain();
        UpdateMasterButtons();
    }

    private void SliderMasterTargetLUFS_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!IsLoaded) return;
        txtMasterTargetLUFSValue.Text = $"{sliderMasterTargetLUFS.Value:F1} LUFS";
        RecalcMasterGain();
    }

    private void SliderMasterTargetLUFS_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Each wheel notch moves the target by 0.5, clamped to the slider range. Handled stops the
        // wheel from also reaching other elements.
        sliderMasterTargetLUFS.Value = Math.Clamp(sliderMasterTargetLUFS.Value + (e.Delta > 0 ? 0.5 : -0.5),
                             sliderMasterTargetLUFS.Minimum, sliderMasterTargetLUFS.Maximum);
        e.Handled = true;
    }

    private void SliderMasterTPCeiling_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!IsLoaded) return;
        txtMasterTPCeilingValue.Text = $"{sliderMasterTPCeiling.Value:F1} dBTP";
        RecalcMasterGain();
    }

    private void SliderMasterTPCeiling_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Each wheel notch moves the ceiling by 0.1, clamped to the slider range.
        sliderMasterTPCeiling.Value = Math.Clamp(sliderMasterTPCeiling.Value + (e.Delta > 0 ? 0.1 : -0.1),
                               sliderMasterTPCeiling.Minimum, sliderMasterTPCeiling.Maximum);
        e.Handled = true;
    }


    #endregion

}
