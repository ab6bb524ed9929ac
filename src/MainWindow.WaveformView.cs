/*
 * Reads a WAV file into an interleaved float sample array and draws it as a zoomable, scrollable
 * min/max waveform with a time ruler, a dB ruler and a selection rectangle. PreloadWaveformData
 * can start the read in the background ahead of time, and LoadWaveformDataAsync awaits that task
 * if it exists or reads the file itself; both paths fill the same fields and reset edit history
 * and selection. DrawWaveform derives the visible frame window from _waveZoom and _waveScrollPos
 * and stores it in _waveViewStartFrame/_waveViewEndFrame, which XToFrame, FrameToX, the selection
 * and both rulers read, so it must run before them. Wheel, scrollbar, zoom buttons and an
 * auto-scroll timer change zoom or scroll and redraw, while clicks seek playback, start a
 * selection, or play on double-click.
 */
using System;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.ComponentModel;

namespace GuitarVideoBuilder
{
    public partial class MainWindow
    {
        #region Waveform Editor

        // ── Preload ──

        private void PreloadWaveformData()
        {
            // At most one preload runs at a time, and it only starts when a source path exists and
            // nothing is loaded yet.
            if (_waveDataLoaded || _fxSourceWavPath == null || _waveLoadTask != null) return;
            string path = _fxSourceWavPath;
            // The task is kept in _waveLoadTask so that LoadWaveformDataAsync can await it rather
            // than read the file a second time.
            _waveLoadTask = Task.Run(() =>
            {
                using var r = new AudioFileReader(path);
                int ch = r.WaveFormat.Channels;
                int rate = r.WaveFormat.SampleRate;
                // Counts float samples across all channels as byte length divided by bytes per
                // sample; for example, 10 s of 44.1 kHz stereo is 3,528,000 bytes / 4 = 882,000
                // samples.
                int total = (int)(r.Length / (r.WaveFormat.BitsPerSample / 8));
                var data = new float[total];
                int n = 0;
                // Read can return fewer samples than asked for, so it is called again until the
                // array is full or it returns 0 at end of stream.
                while (n < total) { int rd = r.Read(data, n, total - n); if (rd == 0) break; n += rd; }
                // If the stream ended early, the array is shrunk so its length matches the samples
                // actually read, since later code derives frame counts from it.
                if (n < total) Array.Resize(ref data, n);
                return (data, ch, rate, r.TotalTime);
            }).ContinueWith(t =>
            {
                // This runs on the UI thread. A faulted load is rethrown for LoadWaveformDataAsync
                // to show, and the result is skipped when another path has already loaded the
                // data, so that newer state is not overwritten.
                if (t.IsFaulted) throw t.Exception!.InnerException!;
                if (_waveDataLoaded) return;
                var (data, ch, rate, _) = t.Result;
                // _waveData is a clone, so changes to it leave the samples in _waveDataSource as
                // read from the file.
                _waveDataSource = data;
                _waveData = (float[])data.Clone();
                _waveChannels = ch;
                _waveSampleRate = rate;
                _waveDataLoaded = true;
                _waveDataDirty = false;
                // Freshly loaded data starts with empty operation and redo history, and no
                // selection, where -1 marks both ends as unset.
                _operations.Clear();
                _redoStack.Clear();
                _fxSourcePending = false;
                _waveSelStartSample = _waveSelEndSample = -1;
                // BuildCompPeaks runs on the thread pool and is not awaited.
                Task.Run(BuildCompPeaks);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // ── Waveform load ──

        private async Task LoadWaveformDataAsync()
        {
            if (_fxSourceWavPath == null) return;

            // The flag makes sure the Tick handler is attached once, so that repeated visits do
            // not make each tick scroll several times.
            if (!_waveAutoScrollInitialized)
            {
                _waveAutoScrollTimer!.Tick += WaveAutoScroll_Tick;
                _waveAutoScrollInitialized = true;
            }

            try
            {
                if (!_waveDataLoaded)
                {
                    if (_waveLoadTask != null)
                    {
                        // Awaiting the preload also surfaces an exception rethrown by its
                        // continuation into the catch below; on success the continuation has
                        // already filled the fields.
                        await _waveLoadTask;
                        _waveLoadTask = null;
                    }
                    else
                    {
                        // This is the same read as the preload, but here the fields are assigned
                        // after the await, back on the calling thread.
                        string wavPath = _fxSourceWavPath!;
                        var (data, channels, sampleRate, _) = await Task.Run(() =>
                        {
                            using var reader = new AudioFileReader(wavPath);
                            int ch = reader.WaveFormat.Channels;
                            int rate = reader.WaveFormat.SampleRate;
                            int total = (int)(reader.Length / (reader.WaveFormat.BitsPerSample / 8));
                            var d = new float[total];
                            int n = 0;
                            while (n < total) { int r = reader.Read(d, n, total - n); if (r == 0) break; n += r; }
                            if (n < total) Array.Resize(ref d, n);
                            return (d, ch, rate, reader.TotalTime);
                        });

                        _waveDataSource = data;
                        _waveData = (float[])data.Clone();
                        _waveChannels = channels;
                        _waveSampleRate = sampleRate;
                        _waveDataLoaded = true;
                        _waveDataDirty = false;
                        _operations.Clear();
                        _redoStack.Clear();
                        _fxSourcePending = false;
                        _waveSelStartSample = _waveSelEndSample = -1;
                    }
                }

                // A null peak array means it has not been built yet, and it is built here
                // synchronously before drawing.
                if (_waveformPeaks == null)
                    BuildWaveformPeaks();

                if (!_compPeaksReady)
                    Task.Run(BuildCompPeaks);

                if (_waveDataLoaded && _waveData != null && _waveSampleRate > 0)
                {
                    // Integer frames divided by the rate give the length; 882,000 samples / 2
                    // channels = 441,000 frames / 44,100 Hz = 10 s.
                    var totalTime = TimeSpan.FromSeconds((double)(_waveData.Length / _waveChannels) / _waveSampleRate);
                    txtWaveTime.Text = $"00:00:00.000 / {FormatTime(totalTime)}";
                }

                // Drawing is queued at Loaded priority so that layout has sized gridWaveform,
                // because DrawWaveform draws nothing while ActualWidth or ActualHeight is 0.
                Dispatcher.InvokeAsync(DrawWaveform, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                // A failed preload is dropped, so the next visit reads the file again.
                _waveLoadTask = null;
                txtWaveEditStatus.Text = "Failed to load WAV: " + ex.Message;
            }
        }

        /// <summary>
        /// Builds one absolute peak per block of about 64 frames, taken over all channels. For
        /// 441,000 frames this gives 6,890 bars of 64 frames each. Fewer than 64 frames give a
        /// single bar spanning the whole clip.
        /// </summary>
        private void BuildWaveformPeaks()
        {
            if (_waveData == null) return;
            // The frame count relies on _waveChannels being nonzero.
            int frames = _waveData.Length / _waveChannels;
            int numBars = Math.Max(1, frames / 64);
            _waveformPeaks = new float[numBars];
            int framesPerBar = frames / numBars;
            for (int b = 0; b < numBars; b++)
            {
                float peak = 0;
                int start = b * framesPerBar;
                int end = Math.Min(start + framesPerBar, frames);
                for (int i = start; i < end; i++)
                    for (int ch = 0; ch < _waveChannels; ch++)
                    {
                        float a = Math.Abs(_waveData[i * _waveChannels + ch]);
                        if (a > peak) peak = a;
                    }
                _waveformPeaks[b] = peak;
            }
        }

        // ── Drawing ──

        private void DrawWaveform()
        {
            // Both canvases are cleared before the guards, so an early return leaves them empty
            // rather than showing an old view.
            canvasWaveform.Children.Clear();
            canvasWaveSelection.Children.Clear();
            if (_waveData == null || _waveData.Length == 0) return;

            double width = gridWaveform.ActualWidth, height = gridWaveform.ActualHeight;
            if (width <= 0 || height <= 0) return;

            int frames = _waveData.Length / _waveChannels;
            bool isStereo = _waveChannels >= 2;
            // With 441,000 frames at zoom 4, 110,250 frames are visible, maxViewStart is 330,750,
            // and a scroll position of 0.5 starts the view at frame 165,375.
            int viewFrames = Math.Max(1, (int)(frames / _waveZoom));
            int maxViewStart = frames - viewFrames;
            // These view fields are shared state that coordinate conversion, the selection and the
            // time ruler read after this point.
            _waveViewStartFrame = Math.Clamp((int)(maxViewStart * _waveScrollPos), 0, maxViewStart);
            _waveViewEndFrame = Math.Min(_waveViewStartFrame + viewFrames, frames);

            int pixels = Math.Max(1, (int)width);
            var maxL = new float[pixels]; var minL = new float[pixels];
            var maxR = new float[pixels]; var minR = new float[pixels];
            // Each pixel column gets the min and max of every frame mapped to it. The long product
            // keeps p * viewFrames from overflowing an int. When fewer frames than pixels are
            // visible, some columns get no frames and stay at zero.
            for (int p = 0; p < pixels; p++)
            {
                int fS = _waveViewStartFrame + (int)((long)p * viewFrames / pixels);
                int fE = _waveViewStartFrame + (int)((long)(p + 1) * viewFrames / pixels);
                fE = Math.Min(fE, _waveViewEndFrame);
                // Min and max start at 0, so every column's bar reaches the zero line.
                float mxL = 0, mnL = 0, mxR = 0, mnR = 0;
                for (int f = fS; f < fE; f++)
                {
                    // Only channels 0 and 1 are read, so any further channels are not drawn.
                    float s = _waveData[f * _waveChannels];
                    if (s < mnL) mnL = s; if (s > mxL) mxL = s;
                    if (isStereo) { s = _waveData![f * _waveChannels + 1]; if (s < mnR) mnR = s; if (s > mxR) mxR = s; }
                }
                maxL[p] = mxL; minL[p] = mnL; maxR[p] = mxR; minR[p] = mnR;
            }

            var fill = new SolidColorBrush(Color.FromRgb(64, 160, 224));
            var pen = new Pen(fill, 1.0);
            var zeroPenSec = new Pen(new SolidColorBrush(Color.FromRgb(64, 64, 96)), 0.5);
            var zeroPenMid = new Pen(new SolidColorBrush(Color.FromRgb(80, 80, 112)), 0.5);
            // Frozen brushes and pens cannot be changed, which lets WPF render them without change
            // tracking.
            fill.Freeze(); pen.Freeze(); zeroPenSec.Freeze(); zeroPenMid.Freeze();

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                double vZoom = _waveVZoom;
                if (isStereo)
                {
                    // In stereo, the left lane is centered at a quarter of the height and the
                    // right lane at three quarters, each with a half-height of a quarter of the
                    // grid.
                    double midL = height * 0.25, midR = height * 0.75, half = height * 0.25;
                    dc.DrawLine(zeroPenSec, new Point(0, midL), new Point(width, midL));
                    dc.DrawLine(zeroPenSec, new Point(0, midR), new Point(width, midR));
                    dc.DrawLine(zeroPenMid, new Point(0, height / 2), new Point(width, height / 2));
                    for (int x = 0; x < pixels; x++)
                    {
                        // The y value is the center minus sample × vertical zoom × half-height; a
                        // 0.5 peak with zoom 1 and half-height 100 px sits 50 px above the center.
                        double yTop = midL - maxL[x] * vZoom * half, yBot = midL - minL[x] * vZoom * half;
                        // A bar shorter than 1 px is widened to 1 px around the center, so silent
                        // stretches still show a line.
                        if (yBot - yTop < 1) { yTop = midL - 0.5; yBot = midL + 0.5; }
                        dc.DrawLine(pen, new Point(x, yTop), new Point(x, yBot));
                        yTop = midR - maxR[x] * vZoom * half; yBot = midR - minR[x] * vZoom * half;
                        if (yBot - yTop < 1) { yTop = midR - 0.5; yBot = midR + 0.5; }
                        dc.DrawLine(pen, new Point(x, yTop), new Point(x, yBot));
                    }
                }
                else
                {
                    double mid = height / 2;
                    dc.DrawLine(zeroPenSec, new Point(0, mid), new Point(width, mid));
                    for (int x = 0; x < pixels; x++)
                    {
                        double yTop = mid - maxL[x] * vZoom * mid, yBot = mid - minL[x] * vZoom * mid;
                        if (yBot - yTop < 1) { yTop = mid - 0.5; yBot = mid + 0.5; }
                        dc.DrawLine(pen, new Point(x, yTop), new Point(x, yBot));
                    }
                }
            }
            // The whole waveform is one DrawingVisual added as a single child sized to the grid,
            // instead of one shape per column.
            var host = new WaveformVisualHost(dv);
            host.Width = width; host.Height = height;
            canvasWaveform.Children.Add(host);
            // The selection and rulers are drawn after the view window fields are updated above,
            // because they depend on them.
            DrawSelection();
            DrawTimeScale();
            DrawDbScale();
            txtWaveEditStatus.Text = "";
        }

        private void DrawSelection()
        {
            canvasWaveSelection.Children.Clear();
            // Despite their names, the selection fields hold frame indices; FrameToX is given them
            // directly.
            if (_waveSelStartSample < 0 || _waveSelEndSample < 0 || _waveData == null) return;
            double width = gridWaveform.ActualWidth, height = gridWaveform.ActualHeight;
            if (width <= 0 || height <= 0) return;

            double startX = FrameToX(_waveSelStartSample);
            double endX = FrameToX(_waveSelEndSample);
            // Swapping the ends lets a drag go leftwards. Clipping keeps the rectangle on screen,
            // and a selection entirely outside the view draws nothing.
            if (startX > endX) (startX, endX) = (endX, startX);
            startX = Math.Max(0, startX);
            endX = Math.Min(width, endX);
            if (endX <= startX) return;

            var rect = new Rectangle
            {
                Width = Math.Max(1, endX - startX), Height = height,
                Fill = new SolidColorBrush(Color.FromArgb(64, 68, 136, 255)),
                Stroke = new SolidColorBrush(Color.FromArgb(128, 102, 170, 255)), StrokeThickness = 1
            };
            Canvas.SetLeft(rect, startX); Canvas.SetTop(rect, 0);
            canvasWaveSelection.Children.Add(rect);
        }

        // ── Coordinate conversion ──

        private int XToFrame(double x)
        {
            if (_waveData == null) return 0;
            double totalWidth = gridWaveform.ActualWidth;
            if (totalWidth <= 0) return 0;
            int frames = _waveData.Length / _waveChannels;
            int viewFrames = _waveViewEndFrame - _waveViewStartFrame;
            // Maps the x fraction of the width onto the visible window. With width 1000 and a view
            // of 165,375–275,625, x = 500 gives 165,375 + 55,125 = 220,500, clamped to the last
            // frame.
            int absFrame = _waveViewStartFrame + (int)((x / totalWidth) * viewFrames);
            return Math.Clamp(absFrame, 0, frames - 1);
        }

        private double FrameToX(int frame)
        {
            double totalWidth = gridWaveform.ActualWidth;
            int viewFrames = _waveViewEndFrame - _waveViewStartFrame;
            if (viewFrames <= 0) return 0;
            // This is the inverse of XToFrame. Frames outside the view give x below 0 or above the
            // width, which DrawSelection clips.
            return ((double)(frame - _waveViewStartFrame) / viewFrames) * totalWidth;
        }

        // ── Size change ──

        private void CanvasWaveform_SizeChanged(object sender, SizeChangedEventArgs e) { if (_waveDataLoaded) DrawWaveform(); }
        /// <summary>
        /// Redraws only after data is loaded, since the rulers need the sample rate and view
        /// window.
        /// </summary>
        private void CanvasDbScale_SizeChanged(object sender, SizeChangedEventArgs e) { if (_waveDataLoaded) DrawDbScale(); }

        // ── Time scale ──

        private void DrawTimeScale()
        {
            canvasTimeScale.Children.Clear();
            if (_waveData == null || _waveSampleRate <= 0) return;
            double w = canvasTimeScale.ActualWidth, h = canvasTimeScale.ActualHeight;
            if (w <= 0 || h <= 0) return;
            double viewStartSec = (double)_waveViewStartFrame / _waveSampleRate;
            double viewEndSec = (double)_waveViewEndFrame / _waveSampleRate;
            double viewDurationSec = viewEndSec - viewStartSec;
            if (viewDurationSec <= 0) return;

            // The major interval is the smallest entry spaced at least 80 px apart; at 1000 px
            // over 2.5 s, or 400 px/s, 0.2 s gives exactly 80 px and is chosen. Too few pixels per
            // second fall back to 600 s.
            double[] niceIntervals = { 0.01, 0.02, 0.05, 0.1, 0.2, 0.5, 1.0, 2.0, 5.0, 10.0, 15.0, 30.0, 60.0, 120.0, 300.0, 600.0 };
            double pixelsPerSecond = w / viewDurationSec;
            double bigInterval = niceIntervals[^1];
            foreach (double iv in niceIntervals)
            {
                if (iv * pixelsPerSecond >= 80) { bigInterval = iv; break; }
            }
            var tickPen = new Pen(new SolidColorBrush(Color.FromRgb(96, 96, 128)), 1.0);
            var smallTickPen = new Pen(new SolidColorBrush(Color.FromRgb(64, 64, 88)), 1.0);
            tickPen.Freeze();
            smallTickPen.Freeze();
            var labelBrush = new SolidColorBrush(Color.FromRgb(144, 144, 168));
            labelBrush.Freeze();
            var typeface = new Typeface(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // The first major tick is the first multiple of the interval at or after the view
                // start.
                double firstTick = Math.Ceiling(viewStartSec / bigInterval) * bigInterval;
                for (double t = firstTick; t <= viewEndSec; t += bigInterval)
                {
                    double x = ((t - viewStartSec) / viewDurationSec) * w;
                    dc.DrawLine(tickPen, new Point(x, h - 6), new Point(x, h));
                    string label;
                    // Sub-second intervals label seconds with two decimals. Longer ones use m:ss,
                    // or h:mm:ss once the time reaches an hour.
                    if (bigInterval < 1.0)
                        label = $"{t:F2}";
                    else
                    {
                        var s = TimeSpan.FromSeconds(t);
                        label = s.TotalHours >= 1 ? $"{(int)s.TotalHours}:{s.Minutes:D2}:{s.Seconds:D2}" : $"{(int)s.TotalMinutes}:{s.Seconds:D2}";
                    }
                    var ft = new FormattedText(label, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 9, labelBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    double labelX = x - ft.Width / 2;
                    // A label that would run past either edge is skipped, while its tick is still
                    // drawn.
                    if (labelX >= 0 && labelX + ft.Width <= w) dc.DrawText(ft, new Point(labelX, 0));
                }

                // There are five minor steps per major interval, drawn only if at least 5 px
                // apart. Minor ticks that fall on a major tick are skipped, using a small
                // tolerance because repeated additions drift in floating point.
                double subInterval = bigInterval / 5;
                if (subInterval * pixelsPerSecond >= 5)
                {
                    double firstSub = Math.Ceiling(viewStartSec / subInterval) * subInterval;
                    for (double t = firstSub; t <= viewEndSec; t += subInterval)
                    {
                        double rel = t / bigInterval;
                        if (Math.Abs(rel - Math.Round(rel)) < 0.001) continue;
                        double x = ((t - viewStartSec) / viewDurationSec) * w;
                        dc.DrawLine(smallTickPen, new Point(x, h - 3), new Point(x, h));
                    }
                }
            }
            var host = new WaveformVisualHost(dv);
            host.Width = w; host.Height = h;
            canvasTimeScale.Children.Add(host);
        }

        // ── dB scale ──

        private void DrawDbScale()
        {
            canvasDbScale.Children.Clear();
            if (_waveData == null) return;
            double w = canvasDbScale.ActualWidth, h = canvasDbScale.ActualHeight;
            if (w <= 0 || h <= 0) return;
            bool isStereo = _waveChannels >= 2;

            var pen = new Pen(new SolidColorBrush(Color.FromRgb(80, 80, 104)), 1.0); pen.Freeze();
            var zeroPen = new Pen(new SolidColorBrush(Color.FromRgb(255, 68, 68)), 1.0); zeroPen.Freeze();
            var textBrush = new SolidColorBrush(Color.FromRgb(144, 144, 168)); textBrush.Freeze();
            var typeface = new Typeface(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            // Each lane gets marks at these levels, using the same lane centers and half-heights
            // as DrawWaveform.
            double[] dbValues = { 0, -6, -12, -24, -48 };

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                if (isStereo)
                {
                    DrawDbTicksForChannel(dc, w, h * 0.25, h * 0.25, dbValues, pen, zeroPen, textBrush, typeface);
                    DrawDbTicksForChannel(dc, w, h * 0.75, h * 0.25, dbValues, pen, zeroPen, textBrush, typeface);
                }
                else
                {
                    DrawDbTicksForChannel(dc, w, h / 2.0, h / 2.0, dbValues, pen, zeroPen, textBrush, typeface);
                }
            }
            var host = new WaveformVisualHost(dv);
            host.Width = w; host.Height = h;
            canvasDbScale.Children.Add(host);
        }

        private void DrawDbTicksForChannel(DrawingContext dc, double w, double centerY, double halfHeight, double[] dbValues, Pen tickPen, Pen zeroPen, Brush textBrush, Typeface typeface)
        {
            foreach (double db in dbValues)
            {
                // The ticks follow the vertical zoom as DrawWaveform does; one above the lane is
                // left out.
                double amp = Math.Pow(10, db / 20) * _waveVZoom;
                if (amp > 1) continue;
                double yTop = centerY - amp * halfHeight;
                double yBot = centerY + amp * halfHeight;
                Pen actualPen = db == 0 ? zeroPen : tickPen;
                dc.DrawLine(actualPen, new Point(0, yTop), new Point(4, yTop));
                dc.DrawLine(actualPen, new Point(0, yBot), new Point(4, yBot));
                // The 0 label is padded to two characters so it lines up with the negative labels.
                string label = db == 0 ? " 0" : $"{db:0}";
                var ft = new FormattedText(label, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 8, textBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                double labelY = yTop - ft.Height / 2;
                // Labels sit at the upper mark only, and are drawn only if they stay within the
                // lane plus 2 px.
                if (labelY >= centerY - halfHeight - 2 && labelY + ft.Height <= centerY + halfHeight + 2) dc.DrawText(ft, new Point(5, labelY));
            }
        }

        // ── Mouse events ──

        private void GridWaveform_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!_waveDataLoaded || _waveData == null) return;
            e.Handled = true;
            // Ctrl+wheel changes only vertical zoom, by 1.3 per notch clamped to 1–100. The
            // readout adds the V part only above 1.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                double vFactor = e.Delta > 0 ? 1.3 : 1.0 / 1.3;
                _waveVZoom = Math.Clamp(_waveVZoom * vFactor, 1.0, 100.0);
                DrawWaveform();
                txtWavZoom.Text = _waveVZoom > 1.01 ? $"x{_waveZoom:F1} V{_waveVZoom:F1}" : $"x{_waveZoom:F1}";
                return;
            }
            double mouseX = e.GetPosition(gridWaveform).X, totalWidth = gridWaveform.ActualWidth;
            if (totalWidth <= 0) return;
            int frames = _waveData.Length / _waveChannels;
            // Horizontal zoom changes by 1.3 per notch, clamped to 1–500.
            double oldZoom = _waveZoom, newZoom = e.Delta > 0 ? oldZoom * 1.3 : oldZoom / 1.3;
            _waveZoom = Math.Clamp(newZoom, 1.0, 500.0);
            int newViewFrames = Math.Max(1, (int)(frames / _waveZoom));
            int newMaxViewStart = Math.Max(0, frames - newViewFrames);
            // Anchor 1 pins the view to the start and anchor 2 to the end. Anchor 0 keeps the
            // frame under the mouse at the same x.
            if (_waveZoomAnchor == 1)
                _waveScrollPos = 0;
            else if (_waveZoomAnchor == 2)
                _waveScrollPos = 1;
            else
            {
                // XToFrame still uses the old view window here, because DrawWaveform has not run
                // yet. At x = 500 of 1000 over frame 220,500 with 84,807 new frames, the offset is
                // 42,403, the start is 178,097, and the scroll position is 178,097 / 356,193 ≈
                // 0.5.
                int anchorFrame = XToFrame(mouseX);
                int anchorOffsetInView = (int)((mouseX / totalWidth) * newViewFrames);
                int newViewStart = anchorFrame - anchorOffsetInView;
                newViewStart = Math.Clamp(newViewStart, 0, newMaxViewStart);
                _waveScrollPos = newMaxViewStart > 0 ? (double)newViewStart / newMaxViewStart : 0;
            }
            // DrawWaveform turns the new _waveScrollPos into the actual view window.
            UpdateScrollBar();
            DrawWaveform();
            UpdateZoomButtonHighlight();
            txtWavZoom.Text = $"x{_waveZoom:F1}";
        }

        private void ScrollWaveform_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Events raised while UpdateScrollBar sets Value are ignored, so a programmatic change
            // is not treated as a user scroll.
            if (_suppressScrollEvent) return;
            _waveScrollPos = scrollWaveform.Value;
            // Scrolling by hand cancels a head or tail anchor.
            if (_waveZoomAnchor != 0)
            {
                _waveZoomAnchor = 0;
                UpdateZoomButtonHighlight();
            }
            DrawWaveform();
        }

        private void BtnWavZoomFit_Click(object sender, RoutedEventArgs e)
        {
            // Clears the selection and cursor, resets both zooms, scroll and anchor, and shows the
            // total length again.
            _waveSelStartSample = _waveSelEndSample = -1;
            _waveCursorFrame = -1;
            DrawSelection(); DrawPlaybackCursor(-1); UpdateSelectionInfo();
            _waveZoom = 1.0; _waveVZoom = 1.0; _waveScrollPos = 0; _waveZoomAnchor = 0;
            UpdateScrollBar(); DrawWaveform(); UpdateZoomButtonHighlight(); UpdateWaveEditButtons();
            txtWavZoom.Text = "x1.0";
            if (_waveData != null && _waveSampleRate > 0)
            {
                var total = TimeSpan.FromSeconds((double)(_waveData.Length / _waveChannels) / _waveSampleRate);
                txtWaveTime.Text = $"00:00:00.000 / {FormatTime(total)}";
            }
        }

        private void BtnWavZoomHead_Click(object sender, RoutedEventArgs e)
        {
            // Clicking the active button turns the anchor off, but the scroll still jumps to the
            // start.
            _waveZoomAnchor = _waveZoomAnchor == 1 ? 0 : 1; _waveScrollPos = 0;
            UpdateScrollBar(); DrawWaveform(); UpdateZoomButtonHighlight(); UpdateWaveEditButtons();
        }

        private void BtnWavZoomTail_Click(object sender, RoutedEventArgs e)
        {
            // Clicking the active button turns the anchor off, but the scroll still jumps to the
            // end.
            _waveZoomAnchor = _waveZoomAnchor == 2 ? 0 : 2; _waveScrollPos = 1;
            UpdateScrollBar(); DrawWaveform(); UpdateZoomButtonHighlight(); UpdateWaveEditButtons();
        }

        private void UpdateZoomButtonHighlight()
        {
            bool headActive = _waveZoomAnchor == 1;
            bool tailActive = _waveZoomAnchor == 2;
            btnWavZoomHead.Background = headActive ? _zoomActiveBackground : SystemColors.ControlBrush;
            btnWavZoomHead.Foreground = headActive ? _zoomActiveForeground : SystemColors.ControlTextBrush;
            btnWavZoomHead.FontWeight = headActive ? FontWeights.Bold : FontWeights.Normal;
            btnWavZoomTail.Background = tailActive ? _zoomActiveBackground : SystemColors.ControlBrush;
            btnWavZoomTail.Foreground = tailActive ? _zoomActiveForeground : SystemColors.ControlTextBrush;
            btnWavZoomTail.FontWeight = tailActive ? FontWeights.Bold : FontWeights.Normal;
        }

        private void WaveAutoScroll_Tick(object? sender, EventArgs e)
        {
            // The timer stops itself when no selection drag is active, no data exists, or there is
            // no horizontal zoom to scroll through.
            if (!_waveSelecting || _waveData == null || _waveZoom <= 1.01) { _waveAutoScrollTimer!.Stop(); return; }
            // Each tick moves |speed| × 0.05 of the scroll range in the sign's direction; a speed
            // of 0.4 moves 0.02 per tick.
            double scrollStep = Math.Abs(_waveAutoScrollSpeed) * 0.05;
            double newPos = _waveScrollPos + scrollStep * Math.Sign(_waveAutoScrollSpeed);
            double clampedNew = Math.Clamp(newPos, 0.0, 1.0);
            // Reaching either end of the range stops the timer.
            if (Math.Abs(clampedNew - _waveScrollPos) < 1e-9) { _waveAutoScrollTimer!.Stop(); return; }
            _waveScrollPos = clampedNew;
            UpdateScrollBar(); DrawWaveform();
            // The selection end follows the newly revealed edge, which is the first visible frame
            // when scrolling back and the last visible frame when scrolling forward.
            if (_waveAutoScrollSpeed < 0)
                _waveSelEndSample = _waveViewStartFrame;
            else
                _waveSelEndSample = _waveViewEndFrame - 1;
            DrawSelection(); UpdateSelectionInfo();
        }

        private void UpdateScrollBar()
        {
            // The flag stays set while Value is assigned, so ScrollWaveform_ValueChanged ignores
            // the change instead of redrawing again.
            _suppressScrollEvent = true;
            if (_waveZoom <= 1.01)
            {
                // At no zoom the whole clip is visible, so the bar is hidden.
                scrollWaveform.Visibility = Visibility.Collapsed;
            }
            else
            {
                scrollWaveform.Visibility = Visibility.Visible;
                double wnd = 1.0 / _waveZoom;
                // A larger zoom gives a smaller ViewportSize on a 0–1 range, which shrinks the
                // thumb.
                scrollWaveform.ViewportSize = wnd;
                scrollWaveform.Maximum = 1.0;
                scrollWaveform.Value = _waveScrollPos;
            }
            _suppressScrollEvent = false;
        }

        private void CanvasWaveform_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_waveDataLoaded) return;
            if (e.ClickCount == 2 && _waveData != null)
            {
                // Double-click: set playback start position and play
                double mouseX = e.GetPosition(canvasWaveform).X;
                // The cursor is placed before the play handler is called, so playback can start
                // from that frame.
                _waveCursorFrame = XToFrame(mouseX);
                _waveSelStartSample = _waveSelEndSample = -1;
                DrawSelection();
                UpdateWaveEditButtons();
                BtnWavPlay_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }
            // A click while playing seeks instead of selecting.
            if (_tab4PlayState == PlayState.Playing && _waveEditWaveOut != null && _waveEditStream != null && _waveData != null)
            {
                double mouseX = e.GetPosition(canvasWaveform).X;
                int newFrame = XToFrame(mouseX);
                // The byte offset is frame × channels × 4 bytes per float sample; frame 220,500 in
                // stereo becomes 1,764,000, clamped to the stream length.
                long newPos = (long)newFrame * _waveChannels * 4;
                _waveEditStream.Position = Math.Clamp(newPos, 0, _waveEditStream.Length);
                _waveCursorFrame = newFrame;
                DrawPlaybackCursor(newFrame);
                return;
            }
            // A selection starts with equal ends, which draws nothing until the drag moves.
            // Capturing the mouse keeps drag events coming when the pointer leaves the canvas.
            _waveSelecting = true;
            _waveSelStartX = e.GetPosition(canvasWaveform).X;
            _waveSelStartSample = XToFrame(_waveSelStartX);
            _waveSelEndSample = _waveSelStartSample;
            canvasWaveform.CaptureMouse();
            DrawSelection();
            UpdateWaveEditButtons();
        }
        #endregion
    }
}
