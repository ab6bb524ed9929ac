using System.Globalization;
using System.IO;
using System.Windows;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using NAudio.Wave;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;
using Path = System.IO.Path;

namespace GuitarVideoBuilder;

public partial class MainWindow
{
    // ---- Shared helpers ----

    /// <summary>"hh:mm:ss.fff"; a negative span (e.g. a sync offset with the WAV delayed) gets a leading "-".</summary>
    private static string FormatTime(TimeSpan t)
    {
        var a = t.Duration();
        return $"{(t < TimeSpan.Zero ? "-" : "")}{(int)a.TotalHours:00}:{a.Minutes:00}:{a.Seconds:00}.{a.Milliseconds:000}";
    }

    /// <summary>Seconds for ffmpeg's -ss and -t, e.g. 12.5 gives "12.500" in any culture.</summary>
    private static string FormatSecondsFFmpeg(double seconds) =>
        seconds.ToString("0.000", CultureInfo.InvariantCulture);

    private static string LastLine(string text) =>
        (text ?? "").Trim().Split('\n').Last().Trim();

    // ---- Tab 1 ----

    private void UpdateTimeDisplay()
    {
        if (_mediaPlayer == null) return;
        long length = Math.Max(0, _mediaPlayer.Length);
        long time = Math.Max(0, _mediaPlayer.Time);
        txtTime.Text = $"{FormatTime(TimeSpan.FromMilliseconds(time))} / {FormatTime(TimeSpan.FromMilliseconds(length))}";
        if (length > 0)
            progressSeek.Value = Math.Min(1.0, (double)time / length) * progressSeek.Maximum;

        // At the end the player stays in Ended; leaving Playing re-enables Play, whose Ended
        // branch reopens the media.
        if (_mediaPlayer.State == VLCState.Ended && _tab1PlayState == PlayState.Playing)
        {
            _timer.Stop();
            _tab1PlayState = PlayState.Paused;
            progressSeek.Value = progressSeek.Maximum;
            UpdatePlaybackButtons();
        }
    }

    private async Task ReloadVlcWithAudioAsync()
    {
        if (!_vlcNoAudio || _videoPath == null || _mediaPlayer == null) return;

        long resumeMs = _mediaPlayer.Time;
        // Playing at zero volume prevents an audible blip before the pause below.
        _mediaPlayer.Volume = 0;
        var media = new Media(_libVLC, _videoPath, FromType.FromPath);
        _mediaPlayer.Play(media);
        media.Dispose();
        for (int i = 0; i < 50; i++)
        {
            await Task.Delay(50);
            if (_mediaPlayer.IsPlaying && _mediaPlayer.Time > 0) break;
        }
        // The reopened media starts at 0, so it is put back where the muted one was shown.
        if (resumeMs > 0) _mediaPlayer.Time = resumeMs;
        _mediaPlayer.SetPause(true);
        _mediaPlayer.Volume = 100;
        _vlcNoAudio = false;
        await Task.Delay(100);
    }

    /// <summary>ffprobe of the first video stream; stdout, or null when ffprobe fails or cannot start.</summary>
    private async Task<string> ProbeFirstVideoStreamAsync(string path, string entries)
    {
        try
        {
            var (code, stdout) = await RunFfprobeAsync($"-v error -select_streams v:0 {entries} \"{path}\"", 30);
            return code == 0 ? stdout : null;
        }
        catch { return null; }
    }

    /// <summary>Clockwise rotation 0/90/180/270 from the rotate tag or the display matrix; 0 when unknown.</summary>
    private async Task<int> DetectVideoRotationAsync(string path)
    {
        string output = await ProbeFirstVideoStreamAsync(path,
            "-show_entries stream_tags=rotate:stream_side_data=rotation -of default=nw=1");
        foreach (var line in (output ?? "").Split('\n'))
        {
            var kv = line.Trim().Split('=');
            if (kv.Length != 2 || !double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double deg))
                continue;
            // The rotate tag is clockwise; the display matrix angle is counter-clockwise, so a
            // phone clip with rotation=-90 needs a 90 degree clockwise turn.
            if (kv[0] == "rotation") deg = -deg;
            else if (kv[0] != "TAG:rotate") continue;
            return ((int)Math.Round(deg / 90) * 90 % 360 + 360) % 360;
        }
        return 0;
    }

    private async Task<string> DetectVideoCodecAsync(string path)
    {
        string output = (await ProbeFirstVideoStreamAsync(path,
            "-show_entries stream=codec_name -of default=nw=1:nk=1"))?.Trim();
        return string.IsNullOrEmpty(output) ? null : output;
    }

    /// <summary>
    /// Shows the mean key frame interval of the first 30 s in txtCutStatus; the preview cut copies
    /// the video stream, so IN snaps back to the key frame before it.
    /// </summary>
    private async Task DetectKeyframeIntervalAsync(string path)
    {
        string output = await ProbeFirstVideoStreamAsync(path,
            "-read_intervals %+30 -show_entries packet=pts_time,flags -of csv=p=0");
        var keys = new List<double>();
        foreach (var line in (output ?? "").Split('\n'))
        {
            // Lines read "2.000000,K_" (pts_time, flags); K marks a key frame.
            var parts = line.Trim().Split(',');
            if (parts.Length >= 2 && parts[1].Contains('K') &&
                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double t))
                keys.Add(t);
        }
        // Too few key frames to measure, or another video opened meanwhile: the status stays.
        if (keys.Count < 2 || path != _videoPath) return;
        txtCutStatus.Text = $"Keyframe interval: {(keys.Max() - keys.Min()) / (keys.Count - 1):0.00} s";
    }

    private void UpdateRotatedLibVLC()
    {
        // A player still on the old instance keeps its own native reference, so disposing here is safe.
        _libVLCRotated?.Dispose();
        _libVLCRotated = _videoRotation == 0 ? null
            : new LibVLC("--video-filter=transform", $"--transform-type={_videoRotation}");
    }

    private void RecreateSyncPlayer(bool rotated)
    {
        var old = _syncPlayer;
        _syncPlayerRotated = rotated && _libVLCRotated != null;
        _syncPlayer = new MediaPlayer(_syncPlayerRotated ? _libVLCRotated : _libVLC);
        videoViewSync.MediaPlayer = _syncPlayer;
        _syncTimer.Stop();
        _tab2PlayState = PlayState.Idle;
        _previewLoaded = false;
        old?.Stop();
        old?.Dispose();
    }

    private void BtnSetIn_Click(object sender, RoutedEventArgs e) => SetCutPoint(true);

    private void BtnSetOut_Click(object sender, RoutedEventArgs e) => SetCutPoint(false);

    private void SetCutPoint(bool isIn)
    {
        // A running sync reads IN/OUT again after its awaits, so they stay fixed until it ends.
        if (_videoPath == null || _mediaPlayer == null || _isSyncing) return;
        var t = TimeSpan.FromMilliseconds(Math.Max(0, _mediaPlayer.Time));
        if (isIn) { _inPoint = t; txtIn.Text = "IN: " + FormatTime(t); }
        else { _outPoint = t; txtOut.Text = "OUT: " + FormatTime(t); }
        // The synced preview and FX source were cut from the old range.
        ResetTab2State();
        UpdateTab2Info();
    }

    // ---- Tab 2 ----

    private void BtnLoadWav_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "WAV Files (*.wav)|*.wav",
            Title = "Open WAV File"
        };
        if (dlg.ShowDialog() == true)
            LoadWavFile(dlg.FileName);
    }

    private void LoadWavFile(string path)
    {
        _wavPath = path;
        txtWavPath.Text = path;
        ResetTab2State();
        UpdateTab2Info();
    }

    /// <summary>Clears the sync, the preview, the FX source and the wave editor's data; the video and WAV paths stay.</summary>
    private void ResetTab2State()
    {
        _syncTimer.Stop();
        _tab2PlayState = PlayState.Idle;
        _syncPlayer?.Stop();
        _previewLoaded = false;
        _previewPath = null;
        _basePreviewPath = null;
        _syncReady = false;
        _syncOffsetMs = 0;
        _manualAdjustMs = 0;
        _committedManualAdjustMs = 0;
        _suppressSliderValueChanged = true;
        try { sliderAdjust.Value = 0; }
        finally { _suppressSliderValueChanged = false; }
        txtOffset.Text = "Offset: -";
        txtAdjust.Text = "0ms";
        txtSyncStatus.Text = "";
        SetAdjustControlsEnabled(false);
        btnAdjustReset.IsEnabled = false;
        btnSaveSyncWav.IsEnabled = false;
        btnTestMerge.IsEnabled = false;
        _fxSourceWavPath = null;
        DisposeFxPipeline();
        DropWaveEditorData();
        UpdateSyncPlaybackButtons();
        UpdateSyncButtonState();
        UpdateMenuState();
    }

    /// <summary>Marks Tab 4's data stale so it is reloaded from the current FX source.</summary>
    private void DropWaveEditorData()
    {
        // A Tab 4 playback of the dropped data could no longer be stopped once its buttons update.
        StopWaveEditPlayback();
        _waveDataLoaded = false;
        _waveData = null;
        _waveDataSource = null;
        _waveformPeaks = null;
        _compPeaksReady = false;
        _waveLoadTask = null;
        _fxSourcePending = false;
        _operations.Clear();
        _redoStack.Clear();
    }

    private void UpdateTab2Info()
    {
        static string Name(string p) => p == null ? "(none)" : Path.GetFileName(p);
        static string Point(TimeSpan? t) => t.HasValue ? FormatTime(t.Value) : "--:--:--.---";
        txtTab2Info.Text = $"Video: {Name(_videoPath)}\nWAV: {Name(_wavPath)}\nIN: {Point(_inPoint)}  OUT: {Point(_outPoint)}";
        UpdateSyncButtonState();
    }

    private void UpdateSyncButtonState()
    {
        btnSync.IsEnabled = _videoPath != null && _wavPath != null && !_isSyncing
            && _inPoint.HasValue && _outPoint.HasValue && _inPoint.Value < _outPoint.Value;
    }

    private void UpdateTestMergeButton()
    {
        btnTestMerge.IsEnabled = _syncReady && _previewPath != null;
    }

    /// <summary>
    /// Pass 1 cuts OUT-IN of the WAV into a temp 32-bit float WAV at the WAV's rate: offsetMs is
    /// where IN falls in the WAV, so a positive offset seeks into it and a negative one puts that
    /// much silence first; apad fills a WAV that ends before OUT. Pass 2 takes the video from IN
    /// with -c:v videoCodec and the cut as audio: PCM as it is in .mkv, AAC otherwise (.mp4).
    /// </summary>
    private (string preCutArgs, string mergeArgs, string preCutWavPath) BuildMergeArgsTwoPass(
        string video, string wav, TimeSpan inPoint, TimeSpan outPoint, double offsetMs,
        string outputPath, string videoCodec)
    {
        string preCutWavPath = Path.Combine(Path.GetTempPath(), $"gvb_precut_{Guid.NewGuid():N}.wav");
        string dur = FormatSecondsFFmpeg((outPoint - inPoint).TotalSeconds);
        string seek = offsetMs >= 0 ? $"-ss {FormatSecondsFFmpeg(offsetMs / 1000)} " : "";
        string delay = offsetMs < 0 ? $"adelay={(-offsetMs).ToString("0.000", CultureInfo.InvariantCulture)}:all=1," : "";
        string preCutArgs = $"{seek}-i \"{wav}\" -af {delay}apad -t {dur} -c:a pcm_f32le \"{preCutWavPath}\"";

        string audioCodec = string.Equals(Path.GetExtension(outputPath), ".mkv", StringComparison.OrdinalIgnoreCase)
            ? "copy" : "aac -b:a 256k";
        string mergeArgs = $"-ss {FormatSecondsFFmpeg(inPoint.TotalSeconds)} -i \"{video}\" -i \"{preCutWavPath}\" " +
            $"-t {dur} -map 0:v:0 -map 1:a:0 -c:v {videoCodec} -c:a {audioCodec} \"{outputPath}\"";
        return (preCutArgs, mergeArgs, preCutWavPath);
    }

    /// <summary>Both passes of BuildMergeArgsTwoPass with a copied video stream; the pre-cut WAV is always deleted.</summary>
    private async Task<(int ExitCode, string Stderr)> RunMergeTwoPassAsync(double offsetMs, string outputPath)
    {
        var (preCutArgs, mergeArgs, preCutWavPath) = BuildMergeArgsTwoPass(
            _videoPath, _wavPath, _inPoint.Value, _outPoint.Value, offsetMs, outputPath, "copy");
        try
        {
            var result = await RunFFmpegAsync(preCutArgs, timeoutSec: 120);
            return result.ExitCode != 0 ? result : await RunFFmpegAsync(mergeArgs, timeoutSec: 120);
        }
        finally { try { File.Delete(preCutWavPath); } catch { } }
    }

    /// <summary>
    /// Extracts the preview's audio as the FX source (32-bit float WAV); an existing source file is
    /// reused unless the preview was written after it (a second Auto Sync rewrites the same
    /// preview path). false when ffmpeg fails.
    /// </summary>
    private async Task<bool> ExtractFxSourceWavAsync()
    {
        if (_fxSourceWavPath != null && File.Exists(_fxSourceWavPath) && (_previewPath == null ||
            File.GetLastWriteTimeUtc(_fxSourceWavPath) >= File.GetLastWriteTimeUtc(_previewPath)))
            return true;
        if (_previewPath == null) return false;

        // The FX readers hold the current source open.
        DisposeFxPipeline();
        string path = Path.Combine(Path.GetTempPath(), $"gvb_fxsource_{DateTime.Now.Ticks}.wav");
        string raw = path + ".ffmpeg.wav";
        var (code, _) = await RunFFmpegAsync($"-i \"{_previewPath}\" -vn -c:a pcm_f32le \"{raw}\"", timeoutSec: 120);
        if (code != 0) return false;

        // ffmpeg gives float WAVs the extensible header, which AudioFileReader cannot open; the
        // samples are written again under the plain IEEE float header that WriteWaveDataToFile writes.
        try
        {
            await Task.Run(() =>
            {
                using var reader = new WaveFileReader(raw);
                _fxSourceWavDuration = reader.TotalTime;
                var format = WaveFormat.CreateIeeeFloatWaveFormat(reader.WaveFormat.SampleRate, reader.WaveFormat.Channels);
                WaveFileWriter.CreateWaveFile(path, new RawSourceWaveStream(reader, format));
            });
        }
        finally { File.Delete(raw); }
        _fxSourceWavPath = path;
        DropWaveEditorData();
        return true;
    }

    private void SyncUpdateTimeDisplayValues()
    {
        if (_syncPlayer == null) return;
        long length = Math.Max(0, _syncPlayer.Length);
        long time = Math.Max(0, _syncPlayer.Time);
        txtSyncTime.Text = $"{FormatTime(TimeSpan.FromMilliseconds(time))} / {FormatTime(TimeSpan.FromMilliseconds(length))}";
    }

    /// <summary>
    /// Rebuilds the preview at the sync offset plus the manual adjust (DebounceAdjustAsync). A
    /// change arriving during a rebuild sets _adjustPending and is rebuilt when this one ends.
    /// </summary>
    private async Task RegenerateAdjustedPreviewAsync()
    {
        if (_isAdjusting) { _adjustPending = true; return; }
        _isAdjusting = true;
        try
        {
            do
            {
                _adjustPending = false;
                if (!_syncReady || _videoPath == null || _wavPath == null || !_inPoint.HasValue || !_outPoint.HasValue)
                    return;
                double adjust = _manualAdjustMs;
                var offsetTs = TimeSpan.FromMilliseconds(_syncOffsetMs + adjust);
                txtSyncStatus.Text = $"Regenerating preview ({adjust:+0;-0;0}ms)...";
                // A new name each time, since the sync player still holds the current preview open.
                string previewPath = Path.Combine(Path.GetTempPath(), $"gvb_preview_adj_{DateTime.Now.Ticks}.mkv");
                var (code, err) = await RunMergeTwoPassAsync(_syncOffsetMs + adjust, previewPath);
                if (code != 0)
                {
                    txtSyncStatus.Text = "Preview regeneration failed: " + LastLine(err);
                    continue;
                }
                // A new video, WAV, IN/OUT or sync during the rebuild has made this preview stale.
                if (!_syncReady) return;

                // The new preview opens where the old one was, so the same passage can be compared.
                var seek = TimeSpan.FromMilliseconds(Math.Max(0, _syncPlayer.Time));
                _syncTimer.Stop();
                _tab2PlayState = PlayState.Idle;
                await LoadSyncVlcNoAudioAsync(previewPath, seek);
                _previewPath = previewPath;
                _basePreviewPath = previewPath;
                _committedManualAdjustMs = adjust;
                UpdateSyncPlaybackButtons();
                SyncUpdateTimeDisplayValues();

                _fxSourceWavPath = null;
                bool wavOk = await ExtractFxSourceWavAsync();
                btnSaveSyncWav.IsEnabled = wavOk;
                if (wavOk) PreloadWaveformData();
                txtSyncStatus.Text = $"Preview updated. Offset: {FormatTime(offsetTs)} ({adjust:+0;-0;0}ms)"
                    + (wavOk ? "" : " (WAV extraction failed)");
            } while (_adjustPending);
        }
        catch (Exception ex)
        {
            txtSyncStatus.Text = "Preview regeneration failed: " + ex.Message;
        }
        finally
        {
            _isAdjusting = false;
        }
    }

    private async void BtnTestMerge_Click(object sender, RoutedEventArgs e)
    {
        if (!_syncReady || _videoPath == null || _wavPath == null || !_inPoint.HasValue || !_outPoint.HasValue)
            return;
        var dlg = new SaveFileDialog
        {
            Filter = "MP4 Video (*.mp4)|*.mp4",
            DefaultExt = ".mp4",
            FileName = Path.GetFileNameWithoutExtension(_videoPath) + "_merged.mp4",
            OverwritePrompt = true
        };
        if (dlg.ShowDialog() != true) return;

        btnTestMerge.IsEnabled = false;
        txtSyncStatus.Text = "Merging test file...";
        try
        {
            var (code, err) = await RunMergeTwoPassAsync(_syncOffsetMs + _manualAdjustMs, dlg.FileName);
            txtSyncStatus.Text = code == 0
                ? "Test merge saved: " + Path.GetFileName(dlg.FileName)
                : "Test merge failed: " + LastLine(err);
        }
        catch (Exception ex)
        {
            txtSyncStatus.Text = "Test merge failed: " + ex.Message;
        }
        finally
        {
            UpdateTestMergeButton();
        }
    }

    private void BtnSaveSyncWav_Click(object sender, RoutedEventArgs e)
    {
        if (_fxSourceWavPath == null || !File.Exists(_fxSourceWavPath)) return;
        var dlg = new SaveFileDialog
        {
            Filter = "WAV Files (*.wav)|*.wav",
            DefaultExt = ".wav",
            FileName = Path.GetFileNameWithoutExtension(_wavPath ?? "sync") + "_synced.wav",
            OverwritePrompt = true
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            // Tab 4 edits not yet written would otherwise be missing from the copy.
            WritePendingWaveEdits();
            File.Copy(_fxSourceWavPath, dlg.FileName, true);
            txtSyncStatus.Text = "Saved: " + Path.GetFileName(dlg.FileName);
        }
        catch (Exception ex)
        {
            txtSyncStatus.Text = "Save failed: " + ex.Message;
        }
    }
}
