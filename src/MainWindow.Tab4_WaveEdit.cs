/*
 * Implements a sample editor over an in-memory float buffer and its playback, plus the seek bar,
 * timer and level meter of the effects preview. A drag on the waveform becomes a frame range, or a
 * cursor if it spans fewer than ten frames. Silence and fade buttons turn that range into WaveEdit
 * records, append them to _operations and apply them in place to _waveData; this code only reads
 * _waveDataSource, so undo can rebuild from it. Every change marks the FX source WAV as pending,
 * and WritePendingWaveEdits writes _waveData to that file before its readers open it. Playback
 * plays a byte copy of _waveData through a WaveOutEvent, and a per-frame rendering hook moves the
 * cursor and the peak meters.
 */
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GuitarVideoBuilder
{
    public partial class MainWindow : Window
    {
        // ── Tab 4 event: mouse move (drag selection update) ───────────────────

        private void CanvasWaveform_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Only an active drag, with _waveSelecting already set, is handled here; plain
            // hovering over the canvas does nothing.
            if (!_waveSelecting) return;
            Point pt = e.GetPosition(canvasWaveform);
            // The grid's width serves as the visible panel width, both for the edge bands and for
            // clamping the pointer.
            double width = gridWaveform.ActualWidth;

            // Auto-scroll: only active when zoomed in and near a panel edge
            if (_waveZoom > 1.01 && width > 0)
            {
                const double EdgePixels = 40.0;
                if (pt.X < EdgePixels)
                {
                    // Speed grows from 0 at the inner edge of the 40-pixel band to -1 at the panel
                    // edge or beyond it. For example, pt.X = 10 gives -(1 - 10/40) = -0.75. The
                    // timer is started only if it is not already running.
                    _waveAutoScrollSpeed = -(1.0 - Math.Clamp(pt.X / EdgePixels, 0, 1));
                    if (!_waveAutoScrollTimer.IsEnabled) _waveAutoScrollTimer.Start();
                }
                else if (pt.X > width - EdgePixels)
                {
                    // Mirror of the left band, with a positive speed: for width 800 and pt.X 790,
                    // (800 - 790) / 40 = 0.25, so the speed is 0.75.
                    _waveAutoScrollSpeed = 1.0 - Math.Clamp((width - pt.X) / EdgePixels, 0, 1);
                    if (!_waveAutoScrollTimer.IsEnabled) _waveAutoScrollTimer.Start();
                }
                else _waveAutoScrollTimer.Stop();
            }
            // While the mouse is captured the pointer can leave the panel, so X is clamped to
            // 0..width before XToFrame converts it to a frame.
            _waveSelEndSample = XToFrame(Math.Clamp(pt.X, 0, width));
            DrawSelection();
            UpdateSelectionInfo();
        }

        // ── Tab 4 event: mouse up (finalise selection, or click-to-cursor) ────

        private void CanvasWaveform_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Drag state, the auto-scroll timer and mouse capture are all ended before the release
            // point is read, so no later move event extends the selection.
            if (!_waveSelecting) return;
            _waveSelecting = false;
            _waveAutoScrollTimer.Stop();
            canvasWaveform.ReleaseMouseCapture();

            Point pt = e.GetPosition(canvasWaveform);
            // The end is taken from the release point itself, since the last move event may lag
            // behind it, clamped to the panel as the drag is.
            _waveSelEndSample = XToFrame(Math.Clamp(pt.X, 0, gridWaveform.ActualWidth));

            // Swap so start <= end
            if (_waveSelStartSample > _waveSelEndSample)
                (_waveSelStartSample, _waveSelEndSample) = (_waveSelEndSample, _waveSelStartSample);

            // Example: a drag from frame 1000 to 1007 spans 7 frames, fewer than 10, so it becomes
            // a click that puts the cursor at frame 1000.
            const int Tolerance = 10; // frames — treat tiny drags as a click
            // The cursor is clamped to the last frame, Length / channels - 1, so a click at the
            // far right edge still lands on a real frame.
            if (_waveSelEndSample - _waveSelStartSample < Tolerance)
            {
                // Single click → set cursor
                _waveCursorFrame = Math.Clamp(_waveSelStartSample, 0, _waveData!.Length / _waveChannels - 1);
                // -1 in both ends is the "no selection" state that HasValidSelection and
                // UpdateSelectionInfo test for.
                _waveSelStartSample = -1;
                _waveSelEndSample   = -1;
                DrawSelection();
                DrawPlaybackCursor(_waveCursorFrame);
                // The time readout is built from the cursor frame and the total frame count, both
                // divided by the sample rate.
                var t  = TimeSpan.FromSeconds(_waveCursorFrame / (double)_waveSampleRate);
                var td = TimeSpan.FromSeconds((_waveData.Length / _waveChannels) / (double)_waveSampleRate);
                txtWaveTime.Text = $"{FormatTime(t)} / {FormatTime(td)}";
                UpdateSelectionInfo();
                UpdateWaveEditButtons();
            }
            else
            {
                // Genuine drag — selection live, cursor cleared
                _waveCursorFrame = -1;
                // A drag leaves start <= end, at least 10 frames apart, so the edit buttons can
                // enable.
                DrawSelection();
                UpdateSelectionInfo();
                UpdateWaveEditButtons();
            }
        }

        // ── Selection UI ──────────────────────────────────────────────────────

        private void UpdateSelectionInfo()
        {
            // A negative end means there is no selection. A zero sample rate would make the
            // divisions below meaningless, so it shows the hint instead.
            if (_waveSelStartSample < 0 || _waveSelEndSample < 0 || _waveSampleRate <= 0)
            {
                txtWaveSelection.Text = "Drag on waveform to select a range";
                txtWaveSelection.Foreground = Brushes.Gray;
                return;
            }
            // Mid-drag the end can lie before the start, so the range is ordered here rather than
            // relying on the swap done at mouse-up.
            int sOnScreen = Math.Min(_waveSelStartSample, _waveSelEndSample);
            int eOnScreen = Math.Max(_waveSelStartSample, _waveSelEndSample);
            var start = TimeSpan.FromSeconds(sOnScreen / (double)_waveSampleRate);
            var end   = TimeSpan.FromSeconds(eOnScreen / (double)_waveSampleRate);
            var dur   = end - start;
            txtWaveSelection.Text = $"Selection: {FormatTime(start)} - {FormatTime(end)}  ({FormatTime(dur)})";
            txtWaveSelection.Foreground = Brushes.White;
        }

        /// <summary>
        /// Equal ends count as empty. After mouse-up a live selection always spans at least 10
        /// frames.
        /// </summary>
        private bool HasValidSelection => _waveSelStartSample >= 0 && _waveSelEndSample >= 0 && _waveSelStartSample != _waveSelEndSample;

        private void UpdateWaveEditButtons()
        {
            // Edits, undo and redo are allowed when idle or paused, but not while playing.
            bool hasSel  = HasValidSelection && _waveDataLoaded;
            bool idle    = _tab4PlayState != PlayState.Playing;
            btnWavSilence.IsEnabled = hasSel && idle;
            btnWavFadeIn.IsEnabled  = hasSel && idle;
            btnWavFadeOut.IsEnabled = hasSel && idle;
            btnWavUndo.IsEnabled    = _operations.Count > 0 && idle;
            btnWavRedo.IsEnabled    = _redoStack.Count  > 0 && idle;

            // Play/Pause/Stop
            btnWavPlay.IsEnabled  = _waveDataLoaded && _tab4PlayState != PlayState.Playing;
            btnWavPause.IsEnabled = _waveDataLoaded && _tab4PlayState == PlayState.Playing;
            // Stop stays enabled while paused, so a paused session can be reset to Idle.
            btnWavStop.IsEnabled  = _waveDataLoaded && _tab4PlayState != PlayState.Idle;
            btnWavPlay.Content    = _tab4PlayState == PlayState.Playing ? "▶ Playing" : "▶ Play";
        }

        private void ApplyEditAndRefresh()
        {
            // _waveDataDirty follows the operation count, so undoing every edit returns the buffer
            // to the clean state.
            _waveDataDirty = _operations.Count > 0;
            // The FX source file is now behind _waveData. WritePendingWaveEdits writes it out on
            // the next read. The compressor peaks are marked stale for the same reason.
            _fxSourcePending = true;
            _compPeaksReady  = false;   // stale compressor peaks
            BuildWaveformPeaks();                   // always refresh so undo/redo is visible immediately
            DrawWaveform();
            UpdateWaveEditButtons();
        }

        private void AddOperation(WaveEdit op)
        {
            // The order matters. The edit is recorded, the redo stack is cleared because a new
            // edit starts a new branch of history, and only then is the edit applied in place and
            // the display refreshed.
            if (_waveData == null) return;
            _operations.Add(op);
            _redoStack.Clear();
            ApplyOp(_waveData, op);
            ApplyEditAndRefresh();
        }

        private bool WriteWaveDataToFile()
        {
            // Without data or a target path nothing is written and the result is false.
            if (_waveData == null || _fxSourceWavPath == null) return false;
            // On any exception the message goes to txtWaveEditStatus and false is returned.
            // WritePendingWaveEdits re-throws that same text as an IOException.
            try
            {
                // The file is rewritten as 32-bit IEEE float with the current rate and channel
                // count, matching the layout of _waveData.
                using var w = new WaveFileWriter(_fxSourceWavPath, WaveFormat.CreateIeeeFloatWaveFormat(_waveSampleRate, _waveChannels));
                w.WriteSamples(_waveData, 0, _waveData.Length);
                DisposeFxPipeline();
                return true;
            }
            catch (Exception ex) { txtWaveEditStatus.Text = $"Write failed: {ex.Message}"; return false; }
        }

        /// <summary>
        /// Writes the Tab 4 edits that are not yet in the FX source WAV; the FX previews, the
        /// measurement and Save WAV call it before they read that file.
        /// </summary>
        private void WritePendingWaveEdits()
        {
            // Without edits since the last successful write, the file already matches and nothing
            // is done.
            if (!_fxSourcePending) return;
            // The preview readers hold the file open, so they are closed before it is written.
            DisposeFxPipeline();
            // A failed write keeps the edits pending, so the next reader tries again, and is
            // thrown, so that this reader does not go on without them.
            if (!WriteWaveDataToFile()) throw new IOException(txtWaveEditStatus.Text);
            // The pending flag is cleared only after the write succeeds.
            _fxSourcePending = false;
        }

        // ── Fade ──────────────────────────────────────────────────────────────

        // Returns the gain multiplier [0-1] for a normalised position t where 0=start, 1=end.
        // For fade-in pass FadeCurve(t, type); for fade-out pass FadeCurve(1-t, type).
        private static float FadeCurve(float t, int curveType)
        {
            // Positions outside 0..1 are clamped, so every curve returns a gain between 0 and 1.
            t = Math.Clamp(t, 0f, 1f);
            // At t = 0.5 the S-curve gives 0.25 * 2 = 0.5 and the log curve gives log10(5.5) ≈
            // 0.74. At t = 0.25 they give 0.156 and log10(3.25) ≈ 0.51. The S-curve is gentle at
            // both ends; the log curve rises fast early.
            return curveType switch
            {
                1 => t * t * (3 - 2 * t),                                            // S-Curve
                2 => (float)(Math.Log10(1.0 + 9.0 * t) / Math.Log10(10.0)),          // Logarithmic (perceived loudness)
                _ => t                                                                 // Linear
            };
        }

        private void ApplyOp(float[] data, WaveEdit op)
        {
            // Frames are interleaved samples divided by channel count: 1000 stereo floats make 500
            // frames. An empty buffer leaves nothing to edit.
            int totalFrames = data.Length / _waveChannels;
            if (totalFrames <= 0) return;
            int s; int e; int count;
            switch (op.Type)
            {
                case WaveEditType.Silence:
                {
                    // Both ends are ordered and clamped into 0..totalFrames - 1, so stale or
                    // reversed ranges cannot index past the buffer.
                    s = Math.Clamp(Math.Min(op.StartSample, op.EndSample), 0, totalFrames - 1);
                    e = Math.Clamp(Math.Max(op.StartSample, op.EndSample), 0, totalFrames - 1);
                    // The range is inclusive, so frames 100..110 silence 11 frames across every
                    // channel.
                    for (int f = s; f <= e; f++)
                        for (int ch = 0; ch < _waveChannels; ch++)
                            data[f * _waveChannels + ch] = 0f;
                    break;
                }
                case WaveEditType.FadeIn:
                {
                    s = Math.Clamp(Math.Min(op.StartSample, op.EndSample), 0, totalFrames - 1);
                    e = Math.Clamp(Math.Max(op.StartSample, op.EndSample), 0, totalFrames - 1);
                    // Position (f - s) / count runs from 0 at s to exactly 1 at e. For s = 100 and
                    // e = 104 the linear gains are 0, 0.25, 0.5, 0.75 and 1.
                    count = e - s;
                    // Clamping can collapse the range to one frame. count would then be 0 and
                    // divide by zero, so that case is skipped.
                    if (count == 0) break;
                    for (int f = s; f <= e; f++)
                    {
                        float gain = FadeCurve((float)(f - s) / count, op.CurveType);
                        for (int ch = 0; ch < _waveChannels; ch++)
                            data[f * _waveChannels + ch] *= gain;
                    }
                    break;
                }
                case WaveEditType.FadeOut:
                {
                    s = Math.Clamp(Math.Min(op.StartSample, op.EndSample), 0, totalFrames - 1);
                    e = Math.Clamp(Math.Max(op.StartSample, op.EndSample), 0, totalFrames - 1);
                    count = e - s;
                    if (count == 0) break;
                    for (int f = s; f <= e; f++)
                    {
                        // Fade-out feeds the reversed position, so the gain is 1 at s and 0 at e,
                        // using the same curve shapes as fade-in.
                        float gain = FadeCurve(1f - (float)(f - s) / count, op.CurveType);
                        for (int ch = 0; ch < _waveChannels; ch++)
                            data[f * _waveChannels + ch] *= gain;
                    }
                    break;
                }
            }
        }

        private void RebuildRendered()
        {
            // With no source loaded, the rendered buffer is dropped as well.
            if (_waveDataSource == null) { _waveData = null; _waveDataDirty = false; return; }
            // Fades multiply and silence zeroes, so neither can be inverted. Undo therefore clones
            // the untouched source and replays the remaining operations in their original order.
            _waveData = (float[])_waveDataSource.Clone();
            foreach (var op in _operations) ApplyOp(_waveData, op);
            _waveDataDirty = _operations.Count > 0;
        }

        // ── Silence / Fade click handlers ─────────────────────────────────────

        private void BtnWavSilence_Click(object sender, RoutedEventArgs e)
        {
            if (_waveData == null || !HasValidSelection) return;
            // The selection is ordered before it is stored, so the operation always has
            // StartSample <= EndSample.
            int from = Math.Min(_waveSelStartSample, _waveSelEndSample);
            int to   = Math.Max(_waveSelStartSample, _waveSelEndSample);
            AddOperation(new WaveEdit { Type = WaveEditType.Silence, StartSample = from, EndSample = to });
            txtWaveEditStatus.Text = $"Silenced {to - from} frames";
        }

        private void BtnWavFadeIn_Click(object sender, RoutedEventArgs e)
        {
            if (_waveData == null || !HasValidSelection) return;
            int from = Math.Min(_waveSelStartSample, _waveSelEndSample);
            int to   = Math.Max(_waveSelStartSample, _waveSelEndSample);
            int count = to - from;
            if (count == 0) return;   // zero-width selection — no visible fade
            // CurveType is the combo box index, as FadeCurve reads it: 1 is S-curve, 2 is
            // logarithmic, and any other index, including -1 for no selection, is linear.
            AddOperation(new WaveEdit { Type = WaveEditType.FadeIn, StartSample = from, EndSample = to, CurveType = cmbFadeCurve.SelectedIndex });
            txtWaveEditStatus.Text = $"Fade In applied ({count} frames)";
        }

        private void BtnWavFadeOut_Click(object sender, RoutedEventArgs e)
        {
            if (_waveData == null || !HasValidSelection) return;
            int from = Math.Min(_waveSelStartSample, _waveSelEndSample);
            int to   = Math.Max(_waveSelStartSample, _waveSelEndSample);
            int count = to - from;
            if (count == 0) return;   // zero-width selection — no visible fade
            AddOperation(new WaveEdit { Type = WaveEditType.FadeOut, StartSample = from, EndSample = to, CurveType = cmbFadeCurve.SelectedIndex });
            txtWaveEditStatus.Text = $"Fade Out applied ({count} frames)";
        }

        // ── Undo / Redo ────────────────────────────────────────────────────────

        private void BtnWavUndo_Click(object sender, RoutedEventArgs e)
        {
            if (_operations.Count == 0) return;
            // The newest operation moves onto the redo stack, so redo restores operations in
            // reverse order of their undo.
            var op = _operations[^1];
            _operations.RemoveAt(_operations.Count - 1);
            _redoStack.Push(op);
            // The buffer is rebuilt first, so ApplyEditAndRefresh draws peaks from the state
            // without the removed operation.
            RebuildRendered();
            ApplyEditAndRefresh();
            txtWaveEditStatus.Text = $"Undo ({_operations.Count} ops remain)";
        }

        private void BtnWavRedo_Click(object sender, RoutedEventArgs e)
        {
            if (_redoStack.Count == 0 || _waveData == null) return;
            var op = _redoStack.Pop();
            _operations.Add(op);
            // _waveData already holds the source plus every earlier operation, so applying only
            // the restored one yields the same buffer a full rebuild would. Unlike AddOperation,
            // the rest of the redo stack is kept.
            ApplyOp(_waveData, op);
            ApplyEditAndRefresh();
            txtWaveEditStatus.Text = $"Redo ({_operations.Count} ops applied)";
        }

        // ── Playback ──────────────────────────────────────────────────────────

        private void BtnWavPlay_Click(object sender, RoutedEventArgs e)
        {
            if (_waveData == null) return;
            // Any earlier output device and stream are torn down first, so only one playback
            // session exists.
            StopWaveEditPlayback();

            var fmt = WaveFormat.CreateIeeeFloatWaveFormat(_waveSampleRate, _waveChannels);
            // Each float takes 4 bytes, so the buffer is copied whole into a byte array the raw
            // stream can read.
            var bytes = new byte[_waveData.Length * 4];
            Buffer.BlockCopy(_waveData, 0, bytes, 0, bytes.Length);
            var ms = new MemoryStream(bytes);
            try
            {
                // If the stream cannot be built, the memory stream is disposed and the exception
                // passes on.
                _waveEditStream = new RawSourceWaveStream(ms, fmt);
            }
            catch
            {
                ms.Dispose();
                throw;
            }

            // Seek to cursor position if set
            if (_waveCursorFrame > 0)
            {
                // Byte offset is frame × channels × 4. For example, frame 44100 in stereo is
                // 352,800 bytes. Cursor 0 or -1 starts from the beginning.
                long bytePos = (long)_waveCursorFrame * _waveChannels * 4;
                _waveEditStream.Position = Math.Min(bytePos, _waveEditStream.Length);
            }

            var sample = _waveEditStream.ToSampleProvider();
            // The peak meter sits between the stream and the output, so it sees every sample that
            // is played.
            _waveEditPeakMeter    = new PeakMeterSampleProvider(sample);
            _waveEditMeterDbL     = -60.0;
            _waveEditMeterDbR     = -60.0;

            _waveEditWaveOut = new WaveOutEvent();
            _waveEditWaveOut.Init(_waveEditPeakMeter.ToWaveProvider());
            _waveEditWaveOut.Volume = 1f;
            _waveEditWaveOut.PlaybackStopped += WaveEditPlaybackStopped;
            // DesiredLatency is in milliseconds. It is stored in seconds for the render loop to
            // subtract from the interpolated position.
            _waveEditLatencySec = _waveEditWaveOut.DesiredLatency / 1000.0;
            _waveEditWaveOut.Play();

            // Warm up baseline: stream is ahead due to WaveOut prefetch — initialise anchor
            _wavePlayBasePos     = _waveEditStream.Position;
            _wavePlaySw.Restart();
            _wavePlayBaseSwTick  = 0;
            StartWaveEditRendering();

            _tab4PlayState = PlayState.Playing;
            UpdateWaveEditButtons();
        }

        // ── Rendering loop (frame-accurate cursor) ────────────────────────────

        private void StartWaveEditRendering()
        {
            // The flag stops the handler from subscribing twice, which would run it twice per
            // frame.
            if (!_waveEditRenderActive)
            {
                CompositionTarget.Rendering += WaveEditRender_Tick;
                _waveEditRenderActive = true;
            }
        }

        private void StopWaveEditRendering()
        {
            if (_waveEditRenderActive)
            {
                // Unsubscribing only when the handler is subscribed makes repeated stops harmless.
                CompositionTarget.Rendering -= WaveEditRender_Tick;
                _waveEditRenderActive = false;
            }
        }

        private void WaveEditRender_Tick(object? sender, EventArgs e)
        {
            // Runs once per rendered WPF frame. It has nothing to draw once the stream or buffer
            // is gone.
            if (_waveEditStream == null || _waveData == null) return;

            int bytesPerFrame  = 4 * _waveChannels;
            int totalFrames    = _waveData.Length / _waveChannels;

            // ── Position baseline + stopwatch ──────────────────────────────────
            // NAudio's read-ahead buffer keeps the stream always ahead of real playback.
            long streamPos = _waveEditStream.Position;
            // The stream position moves in buffer-sized jumps as the output reads ahead. Each jump
            // re-anchors the baseline and records the stopwatch tick at which it was seen.
            if (streamPos != _wavePlayBasePos)
            {
                _wavePlayBasePos    = streamPos;
                _wavePlayBaseSwTick = _wavePlaySw.ElapsedTicks;
            }

            double elapsedSec = (_wavePlaySw.ElapsedTicks - _wavePlayBaseSwTick)
                                / (double)Stopwatch.Frequency;

            // Between jumps, time elapsed since the anchor is turned into bytes. For example, 0.1
            // s at 44,100 Hz stereo (8 bytes per frame) adds 35,280 bytes.
            long interpolated = _wavePlayBasePos
                + (long)(elapsedSec * _waveSampleRate * bytesPerFrame);

            // Subtract WaveOut's fixed latency (DesiredLatency) to get output position
            long outputBytePos = (long)(_waveEditLatencySec * _waveSampleRate * bytesPerFrame);
            // Subtracting the latency moves the estimate back from the read position to what is
            // being heard. The result is clamped to the stream length and turned into a frame.
            int frame = (int)(Math.Clamp(interpolated - outputBytePos,
                                         0L, _waveEditStream.Length) / bytesPerFrame);
            // Clamping to the last frame keeps the time and cursor inside the buffer even when the
            // stream length rounds past it.
            frame = Math.Min(frame, totalFrames - 1);

            var t  = TimeSpan.FromSeconds(frame / (double)_waveSampleRate);
            var td = TimeSpan.FromSeconds(totalFrames / (double)_waveSampleRate);
            txtWaveTime.Text = $"{FormatTime(t)} / {FormatTime(td)}";

            DrawPlaybackCursor(frame);
            UpdateWaveEditMeter();
        }

        private void DrawPlaybackCursor(int frame)
        {
            // A negative frame means no cursor, so the line is hidden rather than removed.
            if (frame < 0 || _waveData == null)
            {
                if (_waveCursorLine != null) _waveCursorLine.Visibility = Visibility.Hidden;
                return;
            }
            double x = FrameToX(frame);
            double w = gridWaveform.ActualWidth;
            double h = gridWaveform.ActualHeight;
            // When zoomed, the frame may lie off-screen, and before layout the height is 0. In
            // both cases the line is hidden.
            if (x < 0 || x > w || h <= 0)
            {
                if (_waveCursorLine != null) _waveCursorLine.Visibility = Visibility.Hidden;
                return;
            }

            // The line is created lazily on first use and then reused, only moved on later calls.
            if (_waveCursorLine == null)
            {
                _waveCursorLine = new Line
                {
                    Stroke = new SolidColorBrush(Color.FromRgb(255, 255, 0)),
                    StrokeThickness = 1.0,
                    IsHitTestVisible = false
                };
                // The brush is frozen because it never changes, which lets WPF skip change
                // tracking on it.
                _waveCursorLine.Stroke.Freeze();
                canvasWaveCursor.Children.Add(_waveCursorLine);
            }

            _waveCursorLine.X1 = x;
            _waveCursorLine.X2 = x;
            _waveCursorLine.Y1 = 0;
            _waveCursorLine.Y2 = h;
            _waveCursorLine.Visibility = Visibility.Visible;
        }

        private void BtnWavStop_Click(object sender, RoutedEventArgs e)
        {
            // Stop clears the cursor, so the next Play starts at the beginning.
            StopWaveEditPlayback();
            _waveCursorFrame = -1;
            DrawPlaybackCursor(-1);
            if (_waveData != null)
            {
                var td = TimeSpan.FromSeconds((_waveData.Length / _waveChannels) / (double)_waveSampleRate);
                txtWaveTime.Text = $"00:00:00.000 / {FormatTime(td)}";
            }
        }

        // Fires when playback stops (end-of-file or manual).
        // Ignore stale events from WaveOuts that were already disposed.
        private void WaveEditPlaybackStopped(object? sender, StoppedEventArgs e)
        {
            // The output device may raise this event off the UI thread, so the work is moved to
            // the dispatcher. The sender check drops events from devices that were already
            // replaced.
            Dispatcher.BeginInvoke(() =>
            {
                if (sender != _waveEditWaveOut) return; // stale event from a disposed WaveOut
                StopWaveEditRendering();
                // Playback reached the end: park the cursor back at the start
                if (_waveEditStream != null
                    && _waveEditStream.Position >= _waveEditStream.Length - _waveChannels * 4)
                {
                    _waveCursorFrame = 0;
                    DrawPlaybackCursor(0);
                }
                _tab4PlayState = PlayState.Idle;
                UpdateWaveEditButtons();
            });
        }

        private void BtnWavPause_Click(object sender, RoutedEventArgs e) => PauseWaveEditPlayback();

        private void PauseWaveEditPlayback()
        {
            // Pausing ends the session rather than pausing the device. The resume point is kept in
            // _waveCursorFrame, and Play rebuilds the stream and seeks there.
            if (_waveEditWaveOut == null || _waveEditStream == null) return;
            _wavePlaySw.Stop();
            int bytesPerFrame = 4 * _waveChannels;
            // The resume frame comes from the stream's read position, in whole frames of 4 ×
            // channels bytes.
            _waveCursorFrame = (int)(_waveEditStream.Position / bytesPerFrame);
            StopWaveEditRendering();
            // The handler is detached before Stop, so the stop event cannot reset the state to
            // Idle over Paused.
            _waveEditWaveOut.PlaybackStopped -= WaveEditPlaybackStopped;
            _waveEditWaveOut.Stop();
            _waveEditWaveOut.Dispose();
            _waveEditWaveOut = null;
            _waveEditStream.Dispose();
            _waveEditStream = null;
            ResetWaveEditMeter();
            _tab4PlayState = PlayState.Paused;
            UpdateWaveEditButtons();
            DrawPlaybackCursor(_waveCursorFrame);
        }

        private void UpdateWaveEditMeter()
        {
            if (_waveEditPeakMeter == null) return;

            float pl = _waveEditPeakMeter.PeakL;
            float pr = _waveEditPeakMeter.PeakR;
            // Peaks are reset on each read, so every tick shows only the loudest sample since the
            // previous tick.
            _waveEditPeakMeter.ResetPeak();

            // A silent peak of 0 would make log10 give -∞, so it maps to the -60 dB floor.
            double dbL = pl > 0f ? 20.0 * Math.Log10(pl) : -60.0;
            double dbR = pr > 0f ? 20.0 * Math.Log10(pr) : -60.0;

            // A rise is shown at once, but a fall is limited to 0.4 dB per frame. For example, a
            // reading of -10 dB followed by -30 dB shows -10.4.
            _waveEditMeterDbL = dbL >= _waveEditMeterDbL ? dbL : Math.Max(dbL, _waveEditMeterDbL - 0.4);
            _waveEditMeterDbR = dbR >= _waveEditMeterDbR ? dbR : Math.Max(dbR, _waveEditMeterDbR - 0.4);

            double height = gridWaveform.ActualHeight;
            if (height <= 0) return;
            UpdateSingleMeterBar(waveMeterBarL, waveMeterPeakL, _waveEditMeterDbL, height);
            UpdateSingleMeterBar(waveMeterBarR, waveMeterPeakR, _waveEditMeterDbR, height);
        }

        /// <summary>
        /// A frozen brush cannot be changed, so one instance can be shared by many elements and
        /// threads.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private static void UpdateSingleMeterBar(Border bar, Border peakInd, double db, double meterHeight)
        {
            // -60..0 dB maps linearly to 0..1 of the height. For example, -12 dB gives 48/60 =
            // 0.8.
            double norm = (Math.Clamp(db, -60.0, 0) + 60.0) / 60.0;
            bar.Height = norm * meterHeight;

            // Red is 0 dB or more, yellow is above -6 dB, and green is everything lower.
            bar.Background = db >= 0   ? MeterBrushRed
                           : db > -6  ? MeterBrushYellow
                           :             MeterBrushGreen;

            // Above -3 dB a 2-pixel marker is shown. Its bottom margin lifts it to the top of the
            // bar.
            if (db > -3.0)
            {
                double peakNorm = Math.Clamp((db + 60.0) / 60.0, 0, 1);
                peakInd.Height = 2.0;
                peakInd.Margin = new Thickness(0, 0, 0, peakNorm * meterHeight - 1.0);
                peakInd.Visibility = Visibility.Visible;
            }
            else
            {
                peakInd.Visibility = Visibility.Hidden;
            }
        }

        private void ResetWaveEditMeter()
        {
            _waveEditMeterDbL = -60.0;
            _waveEditMeterDbR = -60.0;
            // Dropping the peak meter makes UpdateWaveEditMeter return early until the next Play
            // creates a new one.
            _waveEditPeakMeter = null;
            waveMeterBarL.Height   = 0;
            waveMeterBarR.Height   = 0;
            waveMeterPeakL.Visibility = Visibility.Hidden;
            waveMeterPeakR.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Timer, render hook and event handler are all detached before the device is stopped and
        /// disposed, so no late callback touches the released objects.
        /// </summary>
        private void StopWaveEditPlayback()
        {
            _wavePlaySw.Stop();
            _waveAutoScrollTimer.Stop();
            StopWaveEditRendering();
            if (_waveEditWaveOut != null)
                _waveEditWaveOut.PlaybackStopped -= WaveEditPlaybackStopped;
            _waveEditWaveOut?.Stop();
            _waveEditWaveOut?.Dispose();
            _waveEditWaveOut = null;
            _waveEditStream?.Dispose();
            _waveEditStream = null;
            ResetWaveEditMeter();
            _tab4PlayState = PlayState.Idle;
            UpdateWaveEditButtons();
        }

        private void StopFxPreview()
        {
            _fxTimer.Stop();
            if (_fxWaveOut != null)
            {
                _fxWaveOut.Stop();
                // The reader rewinds to the start. The convolution buffers are cleared so the
                // reverb tail of the old audio does not sound on the next play.
                if (_fxReader != null) _fxReader.Position = 0;
                _fxMixer?.Convolution.ClearBuffers();
            }
            // Stop resets the preview state, seek bar, time text and meter together, whether or
            // not a device exists.
            _tab7PlayState = PlayState.Idle;
            UpdateReverbButtons();
            progressSeekFx.Value = 0;
            FxUpdateTimeDisplay();
            _fxMeterDb = -60.0;
            ResetLevelMeter();
        }

        // ── Tab 7 seek helpers ────────────────────────────────────────────────

        private void FxSeekToRatio(double ratio)
        {
            // Without a reader or with zero duration there is nothing to seek.
            if (_fxReader == null || _fxReader.TotalTime.TotalMilliseconds <= 0) return;
            ratio = Math.Clamp(ratio, 0, 1);
            long pos = (long)(ratio * _fxReader.Length);
            int blockAlign = _fxReader.WaveFormat.BlockAlign;
            // Position is rounded down to whole frames so reads stay aligned. For example, block
            // align 8 turns 1003 into 1000.
            pos = (pos / blockAlign) * blockAlign;
            _fxReader.Position = pos;
            // The convolution state is cleared on every seek, since it belongs to the audio before
            // the jump.
            _fxMixer?.Convolution.ClearBuffers();
            progressSeekFx.Value = ratio * progressSeekFx.Maximum;
            FxUpdateTimeDisplay();
        }

        private void CanvasSeekFx_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _isFxSeeking = true;
            canvasSeekFx.CaptureMouse();
            double ratio = Math.Clamp(e.GetPosition(canvasSeekFx).X / canvasSeekFx.ActualWidth, 0, 1);
            // Before a reader exists, the ratio is kept in _fxPendingSeekRatio and the time is
            // shown from the stored source duration instead.
            if (_fxReader == null)
            {
                _fxPendingSeekRatio = ratio;
                progressSeekFx.Value = ratio * progressSeekFx.Maximum;
                FxUpdateTimeDisplayFromRatio(ratio);
            }
            else FxSeekToRatio(ratio);
        }

        private void CanvasSeekFx_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_isFxSeeking) return;
            double ratio = Math.Clamp(e.GetPosition(canvasSeekFx).X / canvasSeekFx.ActualWidth, 0, 1);
            // Dragging follows the same rule as the press: seek if a reader exists, otherwise
            // update the pending ratio and the display.
            if (_fxReader == null)
            {
                _fxPendingSeekRatio = ratio;
                progressSeekFx.Value = ratio * progressSeekFx.Maximum;
                FxUpdateTimeDisplayFromRatio(ratio);
            }
            else FxSeekToRatio(ratio);
        }

        private void CanvasSeekFx_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _isFxSeeking = false;
            canvasSeekFx.ReleaseMouseCapture();
        }

        /// <summary>
        /// Capture can be lost without a button-up, so the seeking flag is cleared here as well.
        /// </summary>
        private void CanvasSeekFx_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _isFxSeeking = false;
        }

        // ── Tab 7 timer tick ──────────────────────────────────────────────────

        private void FxTimer_Tick(object? sender, EventArgs e)
        {
            if (_fxReader == null || _fxWaveOut == null) return;

            // While the user drags the seek bar, the timer leaves the bar and time to the drag
            // handlers.
            if (!_isFxSeeking && _fxReader.Length > 0)
            {
                double ratio = (double)_fxReader.Position / _fxReader.Length;
                progressSeekFx.Value = ratio * progressSeekFx.Maximum;
                FxUpdateTimeDisplay();
            }

            // Peak level meter
            if (_fxMaster != null)
            {
                float peak = _fxMaster.PeakLevel;
                _fxMaster.ResetPeak();
                double db = peak > 0f ? 20.0 * Math.Log10(peak) : -60.0;
                // The same rise-fast, fall-slow rule as the wave editor meter, but falling 0.6 dB
                // per tick.
                _fxMeterDb = db >= _fxMeterDb ? db : Math.Max(db, _fxMeterDb - 0.6);
                UpdateLevelMeter(_fxMeterDb);

                // Max peak hold
                if (db > _fxMaxPeakDb)
                {
                    _fxMaxPeakDb = db;
                    txtMaxPeakDb.Text = _fxMaxPeakDb <= -60.0 ? "-∞" : $"{_fxMaxPeakDb:0.00}dB";
                    txtMaxPeakDb.Foreground = _fxMaxPeakDb >= 0
                        ? new SolidColorBrush(Color.FromRgb(255, 68, 68))
                        : new SolidColorBrush(Color.FromRgb(255, 99, 71));
                }
            }
        }

        private void FxUpdateTimeDisplay()
        {
            if (_fxReader == null) return;
            // Current time is the byte fraction read times the total time. A zero-length reader
            // shows 0.
            var cur  = TimeSpan.FromSeconds((_fxReader.Length > 0 ? (double)_fxReader.Position / _fxReader.Length : 0) * _fxReader.TotalTime.TotalSeconds);
            var total = _fxReader.TotalTime;
            txtTimeFx.Text = $"{FormatTime(cur)} / {FormatTime(total)}";
        }

        private void FxUpdateTimeDisplayFromRatio(double ratio)
        {
            // The time comes from _fxSourceWavDuration, which lets the display work before a
            // reader is opened.
            var total = _fxSourceWavDuration;
            var cur   = TimeSpan.FromSeconds(ratio * total.TotalSeconds);
            txtTimeFx.Text = $"{FormatTime(cur)} / {FormatTime(total)}";
        }

        private void UpdateLevelMeter(double peakDb)
        {
            // The meter is 300 pixels tall, and both bars share one peak value. For example, -30
            // dB gives 150 pixels.
            double height = (Math.Clamp(peakDb, -60.0, 0) + 60.0) / 60.0 * 300.0;
            meterL.Height = height;
            meterR.Height = height;

            var brush = peakDb >= 0 ? MeterBrushRed
                      : peakDb > -6 ? MeterBrushYellow
                      : MeterBrushGreen;
            meterL.Background = brush;
            meterR.Background = brush;

            if (peakDb > -3.0)
            {
                double peakNorm = Math.Clamp((peakDb + 60.0) / 60.0, 0, 1);
                meterLPeak.Height = meterRPeak.Height = 2.0;
                meterLPeak.Margin = meterRPeak.Margin = new Thickness(0, 0, 0, peakNorm * 300.0 - 1.0);
                meterLPeak.Visibility = Visibility.Visible;
                meterRPeak.Visibility = Visibility.Visible;
            }
            else
            {
                meterLPeak.Visibility = Visibility.Hidden;
                meterRPeak.Visibility = Visibility.Hidden;
            }

            // Values at or below the -60 dB floor are shown as -∞, and others with one decimal.
            txtPeakDb.Text = peakDb <= -60.0 ? "-∞" : $"{peakDb:0.0}dB";
            txtPeakDb.Foreground = peakDb >= 0
                ? new SolidColorBrush(Color.FromRgb(255, 68, 68))
                : new SolidColorBrush(Color.FromRgb(255, 99, 71));
        }
    }
}
