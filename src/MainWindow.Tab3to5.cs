/*
 * Holds the settings behind Tab 3's subtitle and video fade, the Tab 4 wave editor's selection,
 * zoom and undo state, and Tab 5's EQ preview and user presets. InitTab3Combos fills the Tab 3
 * combos once, as text, and selects each field's value. After that, Tab3Setting_Changed and the
 * colour swatches write each control change back into its field. EQ user presets are JSON files in
 * their own folder. Save copies the provider's bands into a file, loading copies them back and
 * turns the EQ on, and Delete removes the file. _suppressUserPresetChanged is raised while the
 * preset list is refilled, so a DropDownClosed raised meanwhile loads nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace GuitarVideoBuilder;

public partial class MainWindow
{
    #region Tab 3: subtitle and video fade

    // Start values are those of ProjectTab3Subtitle and ProjectTab3VideoFade.
    private string _subtitleText = "";
    private double _subtitleEndSec = 10.0;
    /// <summary>
    /// Index into cmbSubPosition, since Tab3Setting_Changed stores its SelectedIndex.
    /// </summary>
    private int _subtitlePosition = 7;
    private string _subtitleFontFamily = "Meiryo";
    private int _subtitleFontSize = 28;
    private Color _subtitleFontColor = Colors.White;     // #FFFFFF
    private Color _subtitleShadowColor = Colors.Black;   // #000000
    private Color _subtitleOutlineColor = Colors.Black;  // #000000
    private bool _subtitleShadowEnabled;
    private int _subtitleOutlineWidth = 2;
    private double _subtitleFadeInDur = 1.0;
    private double _subtitleFadeOutDur = 1.0;
    private double _videoFadeInDur = 1.0;
    private double _videoFadeOutDur = 1.0;
    /// <summary>
    /// Index into cmbVideoFadeCurve, stored the same way as the position.
    /// </summary>
    private int _videoFadeCurve = 1;

    /// <summary>
    /// InitTab3Combos turns these into the size combo's strings, and ComboNumber parses the
    /// selected one back.
    /// </summary>
    private static readonly int[] SubtitleFontSizes = { 16, 20, 24, 28, 32, 36, 40, 48, 56, 64, 72 };

    /// <summary>
    /// Copies only the control that changed into its field, so the fields stay right while
    /// ApplyTab3Subtitle and ApplyTab3VideoFade fill the controls one by one.
    /// </summary>
    private void Tab3Setting_Changed(object sender, RoutedEventArgs e)
    {
        // Change events raised before the window has loaded are ignored, so control defaults
        // cannot overwrite the start values above.
        if (!IsLoaded) return;
        // A sender not named in this chain changes no field.
        if (sender == chkSubEnable) _subtitleEnabled = chkSubEnable.IsChecked == true;
        else if (sender == txtSubText) _subtitleText = txtSubText.Text;
        else if (sender == chkSubBold) _subtitleBold = chkSubBold.IsChecked == true;
        else if (sender == chkSubItalic) _subtitleItalic = chkSubItalic.IsChecked == true;
        else if (sender == chkSubShadow) _subtitleShadowEnabled = chkSubShadow.IsChecked == true;
        else if (sender == chkVideoFadeIn) _videoFadeInEnabled = chkVideoFadeIn.IsChecked == true;
        else if (sender == chkVideoFadeOut) _videoFadeOutEnabled = chkVideoFadeOut.IsChecked == true;
        else if (sender == cmbSubFontFamily) _subtitleFontFamily = cmbSubFontFamily.SelectedItem as string ?? _subtitleFontFamily;
        else if (sender == cmbSubPosition) _subtitlePosition = cmbSubPosition.SelectedIndex;
        else if (sender == cmbVideoFadeCurve) _videoFadeCurve = cmbVideoFadeCurve.SelectedIndex;
        else if (sender == cmbSubFontSize) _subtitleFontSize = (int)ComboNumber(cmbSubFontSize, _subtitleFontSize);
        else if (sender == cmbSubOutlineWidth) _subtitleOutlineWidth = (int)ComboNumber(cmbSubOutlineWidth, _subtitleOutlineWidth);
        else if (sender == cmbSubFadeInDur) _subtitleFadeInDur = ComboNumber(cmbSubFadeInDur, _subtitleFadeInDur);
        else if (sender == cmbSubFadeOutDur) _subtitleFadeOutDur = ComboNumber(cmbSubFadeOutDur, _subtitleFadeOutDur);
        else if (sender == cmbVideoFadeInDur) _videoFadeInDur = ComboNumber(cmbVideoFadeInDur, _videoFadeInDur);
        else if (sender == cmbVideoFadeOutDur) _videoFadeOutDur = ComboNumber(cmbVideoFadeOutDur, _videoFadeOutDur);
        else if (sender == cmbVideoFadeInDelay) _videoFadeInDelay = ComboNumber(cmbVideoFadeInDelay, _videoFadeInDelay);
        else if (sender == cmbVideoFadeOutDelay) _videoFadeOutDelay = ComboNumber(cmbVideoFadeOutDelay, _videoFadeOutDelay);
    }

    /// <summary>The number the selected item of a number combo shows, or fallback when none is selected.</summary>
    private static double ComboNumber(ComboBox cb, double fallback) =>
        double.TryParse(cb.SelectedItem as string, out double v) ? v : fallback;

    private void BdrSubColor_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border bdr) return;
        // Any border other than the font and shadow swatches is treated as the outline swatch.
        Color current = bdr == bdrSubFontColor ? _subtitleFontColor
                      : bdr == bdrSubShadowColor ? _subtitleShadowColor : _subtitleOutlineColor;
        // The dialog takes a System.Drawing colour built from R, G and B only, so alpha is neither
        // passed in nor returned.
        using var dlg = new Forms.ColorDialog
        {
            Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B),
            FullOpen = true
        };
        // The dialog is owned by this window's handle. Cancel leaves both the field and the swatch
        // as they were.
        if (dlg.ShowDialog(new WinFormsOwnerWindow(new WindowInteropHelper(this).Handle)) != Forms.DialogResult.OK) return;

        // FromRgb gives full alpha, so a picked colour is always opaque.
        Color picked = Color.FromRgb(dlg.Color.R, dlg.Color.G, dlg.Color.B);
        if (bdr == bdrSubFontColor) _subtitleFontColor = picked;
        else if (bdr == bdrSubShadowColor) _subtitleShadowColor = picked;
        else _subtitleOutlineColor = picked;
        // The swatch now shows the colour the field holds.
        bdr.Background = new SolidColorBrush(picked);
    }

    /// <summary>Fills cmbSubFontFamily once with the system's font family names, sorted.</summary>
    private void PopulateFontFamilyComboBox()
    {
        // A list that is already filled is left as it is, so repeated calls add no duplicates.
        if (cmbSubFontFamily.Items.Count > 0) return;
        // Names are the families' Source strings, ordered case-insensitively.
        foreach (string name in Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            cmbSubFontFamily.Items.Add(name);
    }

    /// <summary>
    /// Fills the Tab 3 combos once at start-up, in the text form ApplyTab3Subtitle and
    /// ApplyTab3VideoFade match, and selects the value each field holds.
    /// </summary>
    private void InitTab3Combos()
    {
        PopulateFontFamilyComboBox();
        SetComboSelectionByContent(cmbSubFontFamily, _subtitleFontFamily);
        FillTab3Combo(cmbSubFontSize, SubtitleFontSizes.Select(s => s.ToString()), _subtitleFontSize.ToString());
        // Outline widths 0 to 5.
        FillTab3Combo(cmbSubOutlineWidth, Enumerable.Range(0, 6).Select(w => w.ToString()), _subtitleOutlineWidth.ToString());
        // Formatting and ComboNumber's TryParse both use the current culture, so 1.0 becomes "1.0"
        // and parses back to 1.0.
        string[] durations = FadeDurationValues.Select(v => $"{v:0.0}").ToArray();
        string[] delays = FadeDelayValues.Select(v => $"{v:0.0}").ToArray();
        FillTab3Combo(cmbSubFadeInDur, durations, $"{_subtitleFadeInDur:0.0}");
        FillTab3Combo(cmbSubFadeOutDur, durations, $"{_subtitleFadeOutDur:0.0}");
        FillTab3Combo(cmbVideoFadeInDur, durations, $"{_videoFadeInDur:0.0}");
        FillTab3Combo(cmbVideoFadeOutDur, durations, $"{_videoFadeOutDur:0.0}");
        FillTab3Combo(cmbVideoFadeInDelay, delays, $"{_videoFadeInDelay:0.0}");
        FillTab3Combo(cmbVideoFadeOutDelay, delays, $"{_videoFadeOutDelay:0.0}");
    }

    /// <summary>
    /// Appends without clearing, so each combo must be filled only once.
    /// </summary>
    private static void FillTab3Combo(ComboBox cb, IEnumerable<string> items, string selected)
    {
        foreach (string item in items) cb.Items.Add(item);
        SetComboSelectionByContent(cb, selected);
    }

    #endregion

    #region Tab 4: wave editor state

    /// <summary>Selection bounds and cursor in frames; -1 means none.</summary>
    private int _waveSelStartSample = -1;
    /// <summary>
    /// Like the start, this is -1 until a selection exists.
    /// </summary>
    private int _waveSelEndSample = -1;
    private int _waveCursorFrame = -1;
    /// <summary>
    /// Edits and their redo stack; DropWaveEditorData clears both when the wave data is dropped.
    /// </summary>
    private readonly List<WaveEdit> _operations = new();
    private readonly Stack<WaveEdit> _redoStack = new();
    private double _waveZoom = 1.0;
    private double _waveVZoom = 1.0;
    /// <summary>
    /// Meter levels start at -60 dB.
    /// </summary>
    private double _waveEditMeterDbL = -60.0;
    private double _waveEditMeterDbR = -60.0;
    private readonly Stopwatch _wavePlaySw = new();

    #endregion

    #region Tab 5: EQ state and user presets

    /// <summary>
    /// -1 means no band is selected or being dragged.
    /// </summary>
    private int _eqSelectedBand = -1;
    private int _eqDragBand = -1;

    /// <summary>
    /// Can be called when no preview is playing. Afterwards both fields are null and Tab 5 is Idle.
    /// </summary>
    private void StopEqPreview()
    {
        _eqWaveOut?.Stop();
        _eqWaveOut?.Dispose();
        _eqWaveOut = null;
        _eqReader?.Dispose();
        _eqReader = null;
        _tab5PlayState = PlayState.Idle;
    }

    private void SliderEqOutput_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!IsLoaded) return;
        // Converts the slider's dB value to a linear factor: -6 dB gives 10^(-0.3), about 0.501,
        // and 0 dB gives 1.
        float gain = (float)Math.Pow(10.0, sliderEqOutput.Value / 20.0);
        // Only chains that have an EQ output gain stage are updated.
        ForEachFxChain(c => { if (c.EqOutputGain != null) c.EqOutputGain.Gain = gain; });
        InvalidateFxMeasure();
    }

    private void GridEqCurve_SizeChanged(object sender, SizeChangedEventArgs e) => RefreshEqDisplay();

    private string GetEqUserPresetsFolder() => GetUserPresetsFolder("EqPresets");

    private void RefreshEqUserPresetList() => FillUserPresetList(cmbEqUserPreset, GetEqUserPresetsFolder());

    private void BtnEqSavePreset_Click(object sender, RoutedEventArgs e)
    {
        // The snapshot is taken before the file dialog, from the provider EnsureEqProvider
        // returns.
        var data = new EqPresetData
        {
            Bands = EnsureEqProvider().Bands.Select(b => new EqBandData
            {
                Enabled = b.Enabled,
                Frequency = b.Frequency,
                GainDb = b.GainDb,
                Q = b.Q,
                Slope = b.Slope
            }).ToArray()
        };

        string path = ChooseUserPresetPath(cmbEqUserPreset, GetEqUserPresetsFolder(), "Save EQ Preset");
        // null means the user cancelled, so nothing is written.
        if (path == null) return;
        string name = Path.GetFileNameWithoutExtension(path);

        // Writes UTF-8 JSON and replaces any file of that name.
        File.WriteAllText(path, JsonSerializer.Serialize(data, ProjectJsonOptions), Encoding.UTF8);

        // The list is refilled and the saved name selected with the flag raised, so no load runs
        // meanwhile.
        _suppressUserPresetChanged = true;
        RefreshEqUserPresetList();
        cmbEqUserPreset.SelectedItem = name;
        _suppressUserPresetChanged = false;

        txtEqBandInfo.Text = "Saved: " + name;
    }

    private void CmbEqUserPreset_DropDownClosed(object sender, EventArgs e)
    {
        if (!IsLoaded || _suppressUserPresetChanged) return;
        // The selected item is the preset's file name without ".json".
        string name = cmbEqUserPreset.SelectedItem?.ToString();
        if (string.IsNullOrEmpty(name)) return;

        string path = Path.Combine(GetEqUserPresetsFolder(), name + ".json");
        if (!File.Exists(path)) return;

        try
        {
            var data = JsonSerializer.Deserialize<EqPresetData>(File.ReadAllText(path, Encoding.UTF8));
            // A file whose JSON is the literal null deserialises to null and is skipped.
            if (data == null) return;

            ParametricEQProvider provider = EnsureEqProvider();
            // Only the first BandCount bands are copied. With fewer bands in the file, the
            // remaining bands keep their current settings.
            for (int i = 0; i < Math.Min(data.Bands.Length, ParametricEQProvider.BandCount); i++)
            {
                EQBand band = provider.Bands[i];
                band.Enabled = data.Bands[i].Enabled;
                band.Frequency = data.Bands[i].Frequency;
                band.GainDb = data.Bands[i].GainDb;
                band.Q = data.Bands[i].Q;
                band.Slope = data.Bands[i].Slope;
            }
            // The checkbox and the provider are both switched on, so the loaded curve is heard.
            chkEqEnabled.IsChecked = true;
            provider.Enabled = true;
            // Setting the index raises no DropDownClosed, so the built-in reset does not run.
            cmbEqPreset.SelectedIndex = 0; // "Default"
            // Redraws the curve from the updated bands.
            RefreshEqDisplay();

            // Keep the loaded name as text so Save and Delete target it.
            _suppressUserPresetChanged = true;
            // Clearing the selection while keeping the text lets a later DropDownClosed with
            // nothing selected load nothing.
            cmbEqUserPreset.SelectedIndex = -1;
            cmbEqUserPreset.Text = name;
            _suppressUserPresetChanged = false;

            Keyboard.ClearFocus();
            txtEqBandInfo.Text = "Loaded: " + name;
        }
        catch (Exception ex)
        {
            // Unreadable JSON or a failed read is shown here instead of being thrown.
            txtEqBandInfo.Text = "Error: " + ex.Message;
        }
    }

    private void BtnEqDeletePreset_Click(object sender, RoutedEventArgs e)
    {
        // false means nothing was deleted, so the list is left alone.
        if (!DeleteUserPreset(cmbEqUserPreset, GetEqUserPresetsFolder(), txtEqBandInfo, "Delete EQ Preset")) return;
        _suppressUserPresetChanged = true;
        RefreshEqUserPresetList();
        cmbEqUserPreset.SelectedIndex = -1;
        // The deleted name is cleared from the box so that Save and Delete no longer target it.
        cmbEqUserPreset.Text = "";
        _suppressUserPresetChanged = false;
    }

    #endregion
}
