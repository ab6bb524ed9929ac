/*
 * Runs the effects-order combos and the parametric EQ editor. The EQ editor draws a
 * log-frequency/dB grid, the response curve and one handle per band on three canvases that share
 * the size of gridEqCurve. Mouse input, band buttons and presets change EQBand fields on the
 * lazily built _eqProvider, and each change is followed by DrawEqCurve, DrawEqHandles and
 * UpdateEqBandInfo. DrawEqCurve also calls InvalidateFxMeasure, so every band edit clears the
 * stored measurement. Selection and dragging are shared through _eqSelectedBand, _eqDragBand and
 * _eqDragging. Drawing and hit-testing return early until the grid has a nonzero laid-out size.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using LibVLCSharp.Shared;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace GuitarVideoBuilder;

public partial class MainWindow
{
    // ── Reset Level Meter ───────────────────────────────────────────────────

    private void ResetLevelMeter()
    {
        // Both channel bars drop to zero height and the peak markers are hidden, so the meter
        // shows no signal and the text shows a placeholder instead of a dB value.
        meterL.Height = 0;
        meterR.Height = 0;
        meterLPeak.Visibility = Visibility.Collapsed;
        meterRPeak.Visibility = Visibility.Collapsed;
        txtPeakDb.Text = "---";
    }

    // ── FX Order UI ─────────────────────────────────────────────────────────

    private void InitFxOrderUI()
    {
        // Without this guard, a second call would clear the combos and fill them again.
        if (_fxOrderInitialized) return;
        _fxOrderInitialized = true;

        // Adding items and setting SelectedItem raise SelectionChanged, which would run the swap
        // logic and drop the FX pipeline while the combos are only half filled.
        _suppressFxOrderChange = true;
        var combos = new[] { cmbFxOrder0, cmbFxOrder1, cmbFxOrder2 };
        foreach (var cmb in combos)
        {
            cmb.Items.Clear();
            foreach (var label in FxTypeLabels)
                cmb.Items.Add(label);
        }
        // Selection matches by string equality with the enum's ToString(), so a slot whose name is
        // not among FxTypeLabels ends up with no selection.
        for (int i = 0; i < 3; i++)
            combos[i].SelectedItem = _effectOrder[i].ToString();
        _suppressFxOrderChange = false;
    }

    /// <summary>
    /// Keeps the three slots a permutation. If slots hold A, B, C and the user picks C in slot 0,
    /// the loop finds C in slot 2 and gives it A, which gives A, B... wait, C, B, A.
    /// </summary>
    private void CmbFxOrder_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressFxOrderChange) return;
        if (sender is not ComboBox changed) return;

        var combos = new[] { cmbFxOrder0, cmbFxOrder1, cmbFxOrder2 };
        int changedIdx = Array.IndexOf(combos, changed);
        // Leaves early if the sender is not one of the three combos or has no string selection.
        if (changedIdx < 0 || changed.SelectedItem is not string newSelection) return;

        // Find which slot had this value before (the old one that needs swapping)
        for (int i = 0; i < 3; i++)
        {
            if (i == changedIdx) continue;
            if (combos[i].SelectedItem is string other && other == newSelection)
            {
                // The programmatic change would otherwise re-enter this handler and swap again.
                _suppressFxOrderChange = true;
                // _effectOrder[changedIdx] still holds the old value here because the sync loop
                // has not run yet, so the duplicate slot receives exactly what the changed slot
                // gave up.
                combos[i].SelectedItem = _effectOrder[changedIdx].ToString();
                _suppressFxOrderChange = false;
                break;
            }
        }

        // Sync _effectOrder from combos
        for (int i = 0; i < 3; i++)
        {
            // An entry that fails to parse leaves that slot of _effectOrder unchanged.
            if (combos[i].SelectedItem is string s &&
                Enum.TryParse<FxType>(s, out var val))
                _effectOrder[i] = val;
        }

        // Running previews on tabs 5–7 are stopped before the chains are disposed below, so none
        // keeps playing through a chain that is being dropped.
        if (_tab5PlayState != PlayState.Idle) StopEqPreview();
        if (_tab6PlayState != PlayState.Idle) StopCompPreview();
        if (_tab7PlayState != PlayState.Idle) StopFxPreview();
        // A stopped Tab 7 preview keeps its chain, so the chains are dropped to be rebuilt in the
        // new order, and a measurement of the old order no longer holds.
        DisposeFxPipeline();
        InvalidateFxMeasure();
    }

    // ── EQ: Log Scale Helpers ─────────────────────────────────────────────

    private double EqFreqToX(double freq, double width)
    {
        // Log mapping example with limits of 20 Hz and 20 kHz and a width of 600: 200 Hz gives
        // (log 200 − log 20) / 3 = 1/3, so x = 200.
        double logMin = Math.Log10(EqMinFreq);
        double logMax = Math.Log10(EqMaxFreq);
        // The frequency is clamped first, so values outside the range sit on the canvas edges.
        return (Math.Log10(Math.Clamp(freq, EqMinFreq, EqMaxFreq)) - logMin) / (logMax - logMin) * width;
    }

    private double EqXToFreq(double x, double width)
    {
        double logMin = Math.Log10(EqMinFreq);
        double logMax = Math.Log10(EqMaxFreq);
        // Clamping t means a pointer past either edge, which can happen while the mouse is
        // captured during a drag, maps to exactly the minimum or maximum frequency.
        double t = Math.Clamp(x / width, 0, 1);
        return Math.Pow(10, logMin + t * (logMax - logMin));
    }

    private double EqDbToY(double db, double height)
    {
        // The top of the canvas is EqMaxDb and y grows downward. If EqMaxDb were 12 and EqDbRange
        // 24, +6 dB on a 240 px canvas maps to (12 − 6) / 24 × 240 = 60.
        return (EqMaxDb - Math.Clamp(db, EqMinDb, EqMaxDb)) / EqDbRange * height;
    }

    private double EqYToDb(double y, double height)
    {
        // The result is not clamped here; the drag handler clamps it to the band's gain limits.
        return EqMaxDb - (y / height) * EqDbRange;
    }

    // ── EQ: Drawing ─────────────────────────────────────────────────────────

    private void DrawEqGrid()
    {
        // The grid is rebuilt from scratch on every call. A canvas that has not been laid out yet
        // is left empty.
        canvasEqGrid.Children.Clear();
        double w = gridEqCurve.ActualWidth;
        double h = gridEqCurve.ActualHeight;
        if (w <= 0 || h <= 0) return;

        // All lines and labels go into one DrawingVisual hosted on the canvas, rather than one UI
        // element per line.
        DrawingVisual visual = new();
        using DrawingContext dc = visual.RenderOpen();
        // Passing the window's pixels-per-DIP lets FormattedText render crisply at the current
        // DPI.
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        var typeface = new Typeface(new FontFamily("Consolas"), FontStyles.Normal,
            FontWeights.Normal, FontStretches.Normal);
        var gridPen = new Pen(new SolidColorBrush(Color.FromRgb(48, 48, 72)), 1.0);
        gridPen.Freeze();
        var labelBrush = new SolidColorBrush(Color.FromRgb(144, 144, 168));
        labelBrush.Freeze();

        // Vertical frequency lines + labels
        for (int i = 0; i < EqFreqGridLines.Length; i++)
        {
            double x = EqFreqToX(EqFreqGridLines[i], w);
            dc.DrawLine(gridPen, new Point(x, 0), new Point(x, h));

            var ft = new FormattedText(EqFreqGridLabels[i], CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, typeface, 11, labelBrush, pixelsPerDip);
            // Labels are centered on their line and skipped if they would overhang either edge, so
            // lines near the ends may have no label.
            double lx = x - ft.Width / 2;
            if (lx >= 0 && lx + ft.Width <= w)
                dc.DrawText(ft, new Point(lx, h - ft.Height - 2));
        }

        // Minor grid: per-decade 2-9 multiples
        var minorGridPen = new Pen(new SolidColorBrush(Color.FromRgb(36, 36, 56)), 0.5);
        minorGridPen.Freeze();
        // Decades times 2–9 cover 20 Hz to 90 kHz. Anything outside EqMinFreq..EqMaxFreq is
        // skipped by the check below.
        double[] decades = new double[] { 10, 100, 1000, 10000 };
        foreach (double decade in decades)
        {
            for (int mult = 2; mult <= 9; mult++)
            {
                double freq = decade * mult;
                if (freq < EqMinFreq || freq > EqMaxFreq) continue;
                double x = EqFreqToX(freq, w);
                dc.DrawLine(minorGridPen, new Point(x, 0), new Point(x, h));
            }
        }

        // Horizontal dB lines + labels
        var centerGridPen = new Pen(new SolidColorBrush(Color.FromRgb(80, 80, 104)), 1.5);
        centerGridPen.Freeze();
        var hGridPen = new Pen(new SolidColorBrush(Color.FromRgb(48, 48, 72)), 1.0);
        hGridPen.Freeze();
        var dbLabelBrush = new SolidColorBrush(Color.FromRgb(144, 144, 168));
        dbLabelBrush.Freeze();
        for (int i = 0; i < EqDbGridLines.Length; i++)
        {
            double db = EqDbGridLines[i];
            double y = EqDbToY(db, h);
            // The 0 dB line uses the heavier pen. The 0.1 tolerance avoids an exact floating-point
            // comparison.
            Pen pen = Math.Abs(db) < 0.1 ? centerGridPen : hGridPen;
            dc.DrawLine(pen, new Point(0, y), new Point(w, y));

            // Positive values get an explicit '+', negative values carry their own '-', and zero
            // is shown as plain "0".
            var ft = new FormattedText(db > 0 ? $"+{db:0}" : $"{db:0}", CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, typeface, 11, dbLabelBrush, pixelsPerDip);
            dc.DrawText(ft, new Point(3, y - ft.Height / 2));
        }

        // The host is sized to the canvas so the visual is measured and shown at full size.
        WaveformVisualHost host = new(visual);
        host.Width = w;
        host.Height = h;
        canvasEqGrid.Children.Add(host);
    }

    private void DrawEqCurve()
    {
        // Every curve redraw follows a band or enable change, so this clears any measurement of
        // the current effects chain.
        InvalidateFxMeasure();
        canvasEqCurve.Children.Clear();
        double w = gridEqCurve.ActualWidth;
        double h = gridEqCurve.ActualHeight;
        if (w <= 0 || h <= 0) return;

        ParametricEQProvider? provider = _eqProvider;

        ISampleProvider? dummyProbe = null;
        // With no provider yet, a throwaway provider on a silent generator supplies the default
        // response without creating _eqProvider. The sample rate falls back to 44100 when no wave
        // is loaded.
        if (provider == null)
        {
            int probeRate = _waveSampleRate > 0 ? _waveSampleRate : 44100;
            dummyProbe = new SignalGenerator(probeRate, 2) { Gain = 0, Type = SignalGeneratorType.Sin };
            provider = new ParametricEQProvider(dummyProbe);
        }

        DrawingVisual visual = new();
        using DrawingContext dc = visual.RenderOpen();

        // The curve is sampled every 2 px: a 600 px width gives 300 segments and 301 points.
        // Math.Max keeps at least two points on very narrow widths.
        int pixelCount = Math.Max(1, (int)(w / 2));
        Point[] curvePoints = new Point[pixelCount + 1];
        for (int i = 0; i <= pixelCount; i++)
        {
            // The x positions are evenly spaced, so the sampled frequencies are spaced
            // logarithmically.
            double x = (double)i / pixelCount * w;
            double freq = EqXToFreq(x, w);
            double db = provider.GetMagnitudeDb(freq);
            double y = EqDbToY(db, h);
            curvePoints[i] = new Point(x, y);
        }

        // Fill under curve
        StreamGeometry fillGeom = new();
        using (StreamGeometryContext ctx = fillGeom.Open())
        {
            // The fill region runs from the 0 dB line under the first point, along the curve, and
            // back to 0 dB at the last x. Boosts therefore fill above the centre line and cuts
            // fill below it.
            double zeroY = EqDbToY(0, h);
            ctx.BeginFigure(new Point(curvePoints[0].X, zeroY), isFilled: true, isClosed: true);
            for (int i = 0; i <= pixelCount; i++)
                ctx.LineTo(curvePoints[i], isStroked: false, isSmoothJoin: false);
            ctx.LineTo(new Point(curvePoints[pixelCount].X, zeroY), isStroked: false, isSmoothJoin: false);
        }
        fillGeom.Freeze();
        SolidColorBrush fillBrush = new(Color.FromArgb(48, 64, 160, 255));
        fillBrush.Freeze();
        dc.DrawGeometry(fillBrush, null, fillGeom);

        // Stroke polyline
        StreamGeometry strokeGeom = new();
        using (StreamGeometryContext ctx = strokeGeom.Open())
        {
            // The outline is a separate open, unfilled figure, so the fill's closing edges along 0
            // dB are not stroked.
            ctx.BeginFigure(curvePoints[0], isFilled: false, isClosed: false);
            for (int i = 1; i <= pixelCount; i++)
                ctx.LineTo(curvePoints[i], isStroked: true, isSmoothJoin: true);
        }
        strokeGeom.Freeze();
        Pen strokePen = new(new SolidColorBrush(Color.FromRgb(64, 160, 255)), 2.0);
        strokePen.Freeze();
        dc.DrawGeometry(null, strokePen, strokeGeom);

        WaveformVisualHost host = new(visual);
        host.Width = w;
        host.Height = h;
        canvasEqCurve.Children.Add(host);
    }

    // ── EQ: Build Provider ──────────────────────────────────────────────────

    private ParametricEQProvider EnsureEqProvider()
    {
        // The provider is created once. Its sample rate is fixed at creation from _waveSampleRate,
        // or 44100 if none is loaded, and is not updated here later.
        if (_eqProvider != null) return _eqProvider;
        int sr = _waveSampleRate > 0 ? _waveSampleRate : 44100;
        ISampleProvider dummy = new SignalGenerator(sr, 2) { Gain = 0, Type = SignalGeneratorType.Sin };
        // It starts as the checkbox says, since ChkEqEnabled_Changed reaches only an existing one.
        _eqProvider = new ParametricEQProvider(dummy) { Enabled = chkEqEnabled.IsChecked == true };
        return _eqProvider;
    }

    /// <summary>
    /// Unlike DrawEqCurve, this method creates _eqProvider if it does not exist yet.
    /// </summary>
    private void DrawEqHandles()
    {
        canvasEqHandles.Children.Clear();
        double w = gridEqCurve.ActualWidth;
        double h = gridEqCurve.ActualHeight;
        if (w <= 0 || h <= 0) return;

        ParametricEQProvider provider = EnsureEqProvider();
        for (int i = 0; i < ParametricEQProvider.BandCount; i++)
        {
            EQBand band = provider.Bands[i];
            double x = EqFreqToX(band.Frequency, w);
            double y;

            // HP/LP handles sit on the 0 dB line because dragging never changes their gain. Other
            // handles sit on the combined curve at their frequency, so overlapping bands raise or
            // lower each other's handles.
            if (band.Type == EQBandType.HighPass || band.Type == EQBandType.LowPass)
                y = EqDbToY(0, h);
            else
                y = EqDbToY(provider.GetMagnitudeDb(band.Frequency), h);

            Color col = EqBandColors[i];
            bool isSelected = (i == _eqSelectedBand);
            bool bandEnabled = band.Enabled;
            // The selected handle is drawn larger, and disabled bands use half the alpha for both
            // outline and fill.
            double r = isSelected ? 9.0 : EqHandleRadius;
            byte alpha = bandEnabled ? (byte)255 : (byte)128;
            byte fillAlpha = bandEnabled ? (byte)128 : (byte)64;

            Color fillColor = Color.FromArgb(fillAlpha, col.R, col.G, col.B);
            Color strokeColor = Color.FromArgb(alpha, col.R, col.G, col.B);

            // The ellipses are not hit-test visible, so clicks reach the canvas handlers, which do
            // their own distance-based hit testing.
            Ellipse ellipse = new()
            {
                Width = r * 2,
                Height = r * 2,
                Fill = new SolidColorBrush(fillColor),
                Stroke = new SolidColorBrush(strokeColor),
                StrokeThickness = isSelected ? 2.5 : 2.0,
                IsHitTestVisible = false,
                Tag = i,
            };
            Canvas.SetLeft(ellipse, x - r);
            Canvas.SetTop(ellipse, y - r);
            canvasEqHandles.Children.Add(ellipse);

            if (isSelected)
            {
                double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
                // The label is cut to its first three characters.
                string labelText = band.Label.Length > 3 ? band.Label.Substring(0, 3) : band.Label;
                Typeface tf = new(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
                SolidColorBrush brush = new(strokeColor);
                // This FormattedText is used only to measure the text, so the TextBlock, which has
                // the same font, size and weight, can be centered over the handle.
                FormattedText ft = new(labelText, CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, tf, 9.0, brush, pixelsPerDip);

                TextBlock label = new()
                {
                    Text = labelText,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 9.0,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(strokeColor),
                    IsHitTestVisible = false,
                };
                Canvas.SetLeft(label, x - ft.Width / 2);
                // The label sits 2 px above the top of the handle circle.
                Canvas.SetTop(label, y - r - ft.Height - 2);
                canvasEqHandles.Children.Add(label);
            }
        }
    }

    /// <summary>
    /// This is the only EQ path that redraws the grid. Band edits call the three narrower methods
    /// because the grid does not depend on band settings.
    /// </summary>
    private void RefreshEqDisplay()
    {
        DrawEqGrid();
        DrawEqCurve();
        DrawEqHandles();
        UpdateEqBandInfo();
    }

    private void UpdateEqBandInfo()
    {
        // A placeholder is shown when no band is selected or the provider has not been created
        // yet.
        if (_eqSelectedBand < 0 || _eqProvider == null)
        {
            txtEqBandInfo.Text = "Click a band button to select";
            return;
        }
        EQBand band = _eqProvider.Bands[_eqSelectedBand];
        // Frequency text example: 2500 becomes "2.50kHz" and 250 becomes "250Hz".
        string freqStr = band.Frequency >= 1000 ? $"{band.Frequency / 1000f:F2}kHz" : $"{band.Frequency:F0}Hz";
        if (band.Type == EQBandType.HighPass || band.Type == EQBandType.LowPass)
            txtEqBandInfo.Text = $"{band.Label}  |  Freq: {freqStr}  |  Slope: {band.Slope}dB/oct  |  {(band.Enabled ? "ON" : "OFF")}";
        else
            txtEqBandInfo.Text = $"{band.Label}  |  Freq: {freqStr}  |  Gain: {band.GainDb:+0.0;-0.0;0.0}dB  |  Q: {band.Q:F2}  |  {(band.Enabled ? "ON" : "OFF")}";
    }

    /// <summary>
    /// Array position i is the button for band index i. The selection loops rely on this when they
    /// check only button i == band.
    /// </summary>
    private ToggleButton[] GetEqBandButtons() => new[]
    {
        btnEqBand0, btnEqBand1, btnEqBand2, btnEqBand3,
        btnEqBand4, btnEqBand5, btnEqBand6, btnEqBand7
    };

    // ── EQ: Band Selection ──────────────────────────────────────────────────

    private void BtnEqBand_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton btn) return;
        // The band index comes from the button's Tag; a Tag that is not numeric is ignored.
        if (!int.TryParse(btn.Tag?.ToString(), out int bandIdx)) return;
        ParametricEQProvider provider = EnsureEqProvider();
        var buttons = GetEqBandButtons();

        // A ToggleButton unchecks itself when clicked again, so it is forced back on to keep the
        // selection visible.
        if (bandIdx == _eqSelectedBand)
        {
            // Re-click selected band: keep it checked, do nothing else
            btn.IsChecked = true;
        }
        else
        {
            _eqSelectedBand = bandIdx;
            EQBand band = provider.Bands[bandIdx];
            // Selecting a band from its button also switches it on.
            if (!band.Enabled)
                band.Enabled = true;
            for (int i = 0; i < buttons.Length; i++)
                buttons[i].IsChecked = (i == bandIdx);
        }
        DrawEqCurve();
        DrawEqHandles();
        UpdateEqBandInfo();
    }

    // ── EQ: Reset ───────────────────────────────────────────────────────────

    private void BtnEqReset_Click(object sender, RoutedEventArgs e)
    {
        // Reset to flat defaults and deselect preset
        ResetEqToFlat();
        // The preset handler listens to DropDownClosed rather than SelectionChanged, so setting
        // the index here does not run it a second time.
        cmbEqPreset.SelectedIndex = 0; // "Default"
        // Also reset user preset combo to blank
        _suppressUserPresetChanged = true;
        cmbEqUserPreset.SelectedIndex = -1;
        cmbEqUserPreset.Text = "";
        _suppressUserPresetChanged = false;
    }

    /// <summary>
    /// Flat Q is 1.0 for Peak bands and 0.71 for every other type. The provider's Enabled flag and
    /// the checkbox are left as they are.
    /// </summary>
    private void ResetEqToFlat()
    {
        // Reset to flat defaults (all bands disabled, 0dB gain, original default freqs)
        ParametricEQProvider provider = EnsureEqProvider();
        for (int i = 0; i < ParametricEQProvider.BandCount; i++)
        {
            EQBand band = provider.Bands[i];
            band.Enabled = false;
            band.GainDb = 0f;
            band.Frequency = EqDefaultFrequencies[i];
            band.Q = (band.Type == EQBandType.Peak) ? 1.0f : 0.71f;
            band.Slope = 12;
        }
        _eqSelectedBand = -1;
        foreach (ToggleButton tb in GetEqBandButtons())
            tb.IsChecked = false;
        RefreshEqDisplay();
    }

    // ── EQ: Preset ──────────────────────────────────────────────────────────

    private void CmbEqPreset_DropDownClosed(object? sender, EventArgs e)
    {
        // This runs each time the dropdown closes, even if the same entry stays selected, so
        // closing it re-applies the chosen preset over any manual edits.
        if (!IsLoaded) return;
        if (cmbEqPreset.SelectedIndex < 0) return;

        // If user selected "Default" (index 0), reset to flat defaults
        if (cmbEqPreset.SelectedIndex == 0)
        {
            ResetEqToFlat();
            _suppressUserPresetChanged = true;
            cmbEqUserPreset.SelectedIndex = -1;
            cmbEqUserPreset.Text = "";
            _suppressUserPresetChanged = false;
            return;
        }

        // Preset entries are ComboBoxItems whose Content is looked up in EqPresets; a name with no
        // match leaves everything unchanged.
        var item = cmbEqPreset.SelectedItem as ComboBoxItem;
        string? presetName = item?.Content?.ToString();
        if (presetName == null || !EqPresets.TryGetValue(presetName, out var bands)) return;

        ParametricEQProvider provider = EnsureEqProvider();
        // Reset all to flat first
        for (int i = 0; i < ParametricEQProvider.BandCount; i++)
        {
            EQBand band = provider.Bands[i];
            band.Enabled = false;
            band.GainDb = 0f;
            band.Frequency = EqDefaultFrequencies[i];
            band.Q = (band.Type == EQBandType.Peak) ? 1.0f : 0.71f;
            band.Slope = 12;
        }
        // Apply preset bands
        foreach (var (index, enabled, freq, gain, q, slope) in bands)
        {
            // Preset tuples that point outside the band range are skipped.
            if (index < 0 || index >= ParametricEQProvider.BandCount) continue;
            EQBand band = provider.Bands[index];
            band.Enabled = enabled;
            band.Frequency = freq;
            band.GainDb = gain;
            band.Q = q;
            band.Slope = slope;
        }

        // Sync EQ Enable checkbox with preset state
        chkEqEnabled.IsChecked = true;
        provider.Enabled = true;

        // Reset user preset combo — built-in preset is active
        _suppressUserPresetChanged = true;
        cmbEqUserPreset.SelectedIndex = -1;
        cmbEqUserPreset.Text = "";
        _suppressUserPresetChanged = false;

        _eqSelectedBand = -1;
        ToggleButton[] buttons = GetEqBandButtons();
        for (int i = 0; i < buttons.Length; i++)
            buttons[i].IsChecked = false;
        RefreshEqDisplay();
    }

    private void ChkEqEnabled_Changed(object sender, RoutedEventArgs e)
    {
        // The IsLoaded guard ignores events raised while the window is still initializing. With no
        // provider yet, only the redraw runs, and EnsureEqProvider later reads the checkbox.
        if (!IsLoaded) return;
        if (_eqProvider != null)
            _eqProvider.Enabled = chkEqEnabled.IsChecked == true;
        DrawEqCurve();
        DrawEqHandles();
        InvalidateFxMeasure();
    }

    // ── EQ: Reset ──────────────────────────────────────────────────────────

    private void ResetBandToDefault(int bandIdx)
    {
        // Only frequency, gain, Q and slope are reset; the band keeps its Enabled state. Q comes
        // from EqDefaultQ rather than the per-type values used in ResetEqToFlat.
        ParametricEQProvider provider = EnsureEqProvider();
        
        if (bandIdx < 0 || bandIdx >= ParametricEQProvider.BandCount) return;
        EQBand band = provider.Bands[bandIdx];
        band.Frequency = EqDefaultFrequencies[bandIdx];
        band.GainDb = 0f;
        band.Q = EqDefaultQ[bandIdx];
        band.Slope = 12;
        DrawEqCurve();
        DrawEqHandles();
        UpdateEqBandInfo();
    }

    // ── EQ: Handle Dragging ─────────────────────────────────────────────────

    private void CanvasEqHandles_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ParametricEQProvider provider = EnsureEqProvider();
        double w = gridEqCurve.ActualWidth;
        double h = gridEqCurve.ActualHeight;
        if (w <= 0 || h <= 0) return;

        Point pos = e.GetPosition(canvasEqHandles);

        // Find closest handle within 13px radius
        int bestBand = -1;
        double bestDist = double.MaxValue;
        for (int i = 0; i < ParametricEQProvider.BandCount; i++)
        {
            EQBand band = provider.Bands[i];
            double hx = EqFreqToX(band.Frequency, w);
            double hy = (band.Type == EQBandType.HighPass || band.Type == EQBandType.LowPass)
                ? EqDbToY(0, h)
                : EqDbToY(provider.GetMagnitudeDb(band.Frequency), h);
            double dx = pos.X - hx;
            double dy = pos.Y - hy;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            if (dist < bestDist) { bestDist = dist; bestBand = i; }
        }

        // The 13 px hit radius is larger than the drawn handle, which has a radius of 9 px when
        // selected.
        double hitRadius = 13.0;
        if (bestBand < 0 || bestDist > hitRadius) return;

        // On a double-click the first press has already selected the band and started a drag. This
        // second press then toggles an HP/LP band or resets any other type.
        if (e.ClickCount == 2)
        {
            // Double-click: LP/HP toggle on/off for HP/LP, or reset for peak/shelf
            EQBand tBand = provider.Bands[bestBand];
            if (tBand.Type == EQBandType.HighPass || tBand.Type == EQBandType.LowPass)
            {
                // HP/LP bands are switched on only here or by their band button, because a single
                // click leaves their Enabled state alone.
                tBand.Enabled = !tBand.Enabled;
                _eqSelectedBand = bestBand;
                var btns = GetEqBandButtons();
                for (int i = 0; i < btns.Length; i++)
                    btns[i].IsChecked = (i == bestBand);
                DrawEqCurve();
                DrawEqHandles();
                UpdateEqBandInfo();
            }
            else
                ResetBandToDefault(bestBand);
            e.Handled = true;
            return;
        }

        // Single-click: start drag
        _eqSelectedBand = bestBand;
        _eqDragBand = bestBand;
        _eqDragging = true;

        var buttons = GetEqBandButtons();
        for (int i = 0; i < buttons.Length; i++)
            buttons[i].IsChecked = (i == bestBand);

        // A single click switches on a disabled peak or shelf band so the drag is audible; HP/LP
        // bands keep their state.
        if (!provider.Bands[bestBand].Enabled)
        {
            switch (provider.Bands[bestBand].Type)
            {
                case EQBandType.HighPass:
                case EQBandType.LowPass:
                    break;
                default:
                    provider.Bands[bestBand].Enabled = true;
                    break;
            }
        }

        // Capturing the mouse keeps MouseMove and MouseUp coming while the pointer is outside the
        // canvas, and EqXToFreq clamps any such position.
        canvasEqHandles.CaptureMouse();
        DrawEqCurve();
        DrawEqHandles();
        UpdateEqBandInfo();
        e.Handled = true;
    }

    private void CanvasEqHandles_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_eqDragging || _eqDragBand < 0) return;
        ParametricEQProvider provider = EnsureEqProvider();
        EQBand band = provider.Bands[_eqDragBand];

        double w = gridEqCurve.ActualWidth;
        double h = gridEqCurve.ActualHeight;
        if (w <= 0 || h <= 0) return;

        Point pos = e.GetPosition(canvasEqHandles);

        double freq = EqXToFreq(pos.X, w);
        // The frequency is clamped to the band's own MinFreq/MaxFreq, which can be narrower than
        // the canvas range.
        band.Frequency = (float)Math.Clamp(freq, band.MinFreq, band.MaxFreq);

        if (band.Type != EQBandType.HighPass && band.Type != EQBandType.LowPass)
        {
            // Gain is taken straight from the pointer's dB, but the handle is drawn at the
            // combined response. With overlapping bands the handle can therefore sit off the
            // pointer.
            double gainDb = EqYToDb(pos.Y, h);
            band.GainDb = (float)Math.Clamp(gainDb, band.MinGain, band.MaxGain);
        }

        DrawEqCurve();
        DrawEqHandles();
        UpdateEqBandInfo();
    }

    private void CanvasEqHandles_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Releasing capture also raises LostMouseCapture, which clears the same fields a second
        // time without harm.
        if (!_eqDragging) return;
        _eqDragging = false;
        _eqDragBand = -1;
        canvasEqHandles.ReleaseMouseCapture();
    }

    private void CanvasEqHandles_LostMouseCapture(object? sender, MouseEventArgs e)
    {
        // This also ends a drag when capture is taken away without a button release, so the drag
        // state does not stay set.
        _eqDragging = false;
        _eqDragBand = -1;
    }

    private void CanvasEqHandles_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        ParametricEQProvider provider = EnsureEqProvider();
        double w = gridEqCurve.ActualWidth;
        double h = gridEqCurve.ActualHeight;
        if (w <= 0 || h <= 0) return;

        Point pos = e.GetPosition(canvasEqHandles);

        // Only allow slope toggle on LP/HP bands
        int bestBand = -1;
        double bestDist = double.MaxValue;
        for (int i = 0; i < ParametricEQProvider.BandCount; i++)
        {
            EQBand band = provider.Bands[i];
            if (band.Type != EQBandType.HighPass && band.Type != EQBandType.LowPass)
                continue;

            double hx = EqFreqToX(band.Frequency, w);
            double hy = EqDbToY(0, h);

            double dx = pos.X - hx, dy = pos.Y - hy;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            if (dist < bestDist) { bestDist = dist; bestBand = i; }
        }

        double hitRadius = 13.0;
        if (bestBand < 0 || bestDist > hitRadius) return;

        EQBand tBand = provider.Bands[bestBand];
        // The slope toggles between 12 and 24: any value of 24 or more becomes 12, and anything
        // lower becomes 24.
        tBand.Slope = tBand.Slope >= 24 ? 12 : 24;

        _eqSelectedBand = bestBand;
        var buttons = GetEqBandButtons();
        for (int i = 0; i < buttons.Length; i++)
            buttons[i].IsChecked = (i == bestBand);

        DrawEqCurve();
        DrawEqHandles();
        UpdateEqBandInfo();
        e.Handled = true;
    }

    /// <summary>
    /// The wheel acts on the selected band wherever the pointer is. Each event scales Q by 1.15,
    /// whatever the Delta size: 1.0 goes to 1.15 and then 1.3225, or down to about 0.870. The
    /// result is clamped to the band's Q limits.
    /// </summary>
    private void CanvasEqHandles_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_eqSelectedBand < 0) return;
        ParametricEQProvider provider = EnsureEqProvider();
        EQBand band = provider.Bands[_eqSelectedBand];
        double factor = e.Delta > 0 ? 1.15 : (1.0 / 1.15);
        float newQ = (float)(band.Q * factor);
        band.Q = Math.Clamp(newQ, band.MinQ, band.MaxQ);
        // Any band type is switched on here, including HP/LP.
        if (!band.Enabled)
            band.Enabled = true;

        DrawEqCurve();
        DrawEqHandles();
        UpdateEqBandInfo();
        // Marking the tunneling event handled stops a parent from also scrolling on the same wheel
        // movement.
        e.Handled = true;
    }
}
