using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Path = System.IO.Path;

namespace GuitarVideoBuilder;

public partial class MainWindow
{
    /// <summary>
    /// Runs the whole auto-sync sequence as a single awaited chain on the UI thread. It cuts mono
    /// audio from the IN/OUT range and from the WAV, finds the offset, renders a preview at that
    /// offset, and then loads the preview paused into the sync player. Every early return inside
    /// the try still passes through the finally block, which removes the temp audio files and turns
    /// the Sync button back on.
    /// </summary>
    private async void BtnSync_Click(object sender, RoutedEventArgs e)
    {
        // Quietly does nothing until both a video and a WAV are loaded, because both file paths
        // are needed for the extraction commands below.
        if (_videoPath == null || _wavPath == null)
            return;

        // An empty or reversed range is rejected here. With IN equal to OUT, the extraction
        // duration would be zero and the audio file would have no samples.
        if (!_inPoint.HasValue || !_outPoint.HasValue || _inPoint.Value >= _outPoint.Value)
        {
            System.Windows.MessageBox.Show("Set IN/OUT points on Tab 1 first.",
                "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Locks every control that could start a second FFmpeg run, or use a stale preview, while
        // this sync is in progress. Only the finally block unlocks Load WAV and Sync. Preview and
        // adjust controls come back only on success.
        btnSync.IsEnabled = false;
        btnLoadWav.IsEnabled = false;
        // Clearing _syncReady before UpdateSyncPlaybackButtons turns off Preview, Pause and Stop
        // for the whole run.
        _isSyncing = true;
        _syncReady = false;
        UpdateSyncPlaybackButtons();
        btnTestMerge.IsEnabled = false;
        SetAdjustControlsEnabled(false);
        btnAdjustReset.IsEnabled = false;

        // The stopwatch and the 200 ms DispatcherTimer keep the button caption counting up while
        // the awaits below give the dispatcher free time. For example, after 3.4 s the caption
        // reads "Analyzing... 3.4s".
        var sw = Stopwatch.StartNew();
        var progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        progressTimer.Tick += (_, _) => btnSync.Content = $"Analyzing... {sw.Elapsed.TotalSeconds:0.0}s";
        btnSync.Content = "Analyzing... 0.0s";
        progressTimer.Start();

        txtSyncStatus.Text = "Extracting audio from IN/OUT range and computing cross-correlation...";

        // The temp names are fixed, so each run overwrites the files from the previous run. The
        // finally block deletes both files.
        string tempDir = Path.GetTempPath();
        string mp4AudioPath = Path.Combine(tempDir, "gvb_mp4_audio.wav");
        string wavTempPath = Path.Combine(tempDir, "gvb_wav_audio.wav");

        try
        {
            // Step 1: Extract mono PCM audio from IN/OUT range
            string inStr = FormatSecondsFFmpeg(_inPoint.Value.TotalSeconds);
            // The duration is OUT minus IN. With IN at 12.5 s and OUT at 42.5 s, FFmpeg seeks to
            // 12.5 s and keeps 30 s of audio.
            string durStr = FormatSecondsFFmpeg((_outPoint.Value - _inPoint.Value).TotalSeconds);
            // Putting -ss before -i seeks the input. The -vn, pcm_s16le, SyncSampleRate and -ac 1
            // options produce the 16-bit mono PCM layout that ReadWavSamples accepts.
            var (extractCode, extractErr) = await RunFFmpegAsync(
                $"-ss {inStr} -i \"{_videoPath}\" -t {durStr} -vn -af atrim=start=0 -acodec pcm_s16le -ar {SyncSampleRate} -ac 1 \"{mp4AudioPath}\"",
                120);
            // A non-zero FFmpeg exit code shows FFmpeg's error text and aborts. The finally block
            // still cleans up whichever temp files exist.
            if (extractCode != 0)
            {
                System.Windows.MessageBox.Show($"Failed to extract audio from video.\n\n{extractErr}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Step 2: Convert WAV to mono PCM
            var (wavConvertCode, wavConvertErr) = await RunFFmpegAsync(
                $"-i \"{_wavPath}\" -af atrim=start=0 -acodec pcm_s16le -ar {SyncSampleRate} -ac 1 \"{wavTempPath}\"",
                120);
            if (wavConvertCode != 0)
            {
                System.Windows.MessageBox.Show($"Failed to convert WAV file.\n\n{wavConvertErr}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Step 3: Compute cross-correlation in C#
            txtSyncStatus.Text = "Computing cross-correlation...";
            // The correlation is CPU-bound over millions of samples, so it runs on the thread pool
            // to keep the dispatcher and the progress timer responsive.
            var (offsetMs, bestCorrelation, bestOffsetSamples) = await Task.Run(() =>
                ComputeCrossCorrelationOffset(mp4AudioPath, wavTempPath, SyncSampleRate));

            // The detected offset replaces the old one, and the preview is built at it alone, since
            // the manual adjustment is reset to zero below.
            _syncOffsetMs = offsetMs;
            var offsetTs = TimeSpan.FromMilliseconds(_syncOffsetMs);
            txtOffset.Text = $"Offset: {FormatTime(offsetTs)}";
            txtSyncStatus.Text = $"Sync complete. Cut range matches WAV at {FormatTime(offsetTs)}";

            // Step 4: Generate preview file (merge with estimated offset)
            txtSyncStatus.Text = "Generating preview file...";
            string previewPath = Path.Combine(tempDir, "gvb_preview.mkv");
            // The preview is built in two FFmpeg passes. The first pass writes a pre-cut WAV, and
            // the second merges it with the IN/OUT video at _syncOffsetMs.
            var (preCutArgs, mergeArgs, preCutWavPath) = BuildMergeArgsTwoPass(
                _videoPath, _wavPath,
                _inPoint.Value, _outPoint.Value,
                _syncOffsetMs, previewPath,
                 "copy");

            var (preCutCode, preCutErr) = await RunFFmpegAsync(preCutArgs, 120);
            if (preCutCode != 0)
            {
                System.Windows.MessageBox.Show($"Failed to pre-cut WAV.\n\n{preCutErr}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                txtSyncStatus.Text = "Preview generation failed.";
                // The pre-cut WAV is removed on failure as well. Delete errors are swallowed, so a
                // file that was never written causes no second error.
                try { File.Delete(preCutWavPath); } catch { }
                return;
            }

            var (previewCode, previewErr) = await RunFFmpegAsync(mergeArgs, 120);
            // The pre-cut WAV is only needed by the merge pass, so it is deleted as soon as that
            // pass ends, whatever its result.
            try { File.Delete(preCutWavPath); } catch { }

            if (previewCode != 0)
            {
                System.Windows.MessageBox.Show($"Failed to generate preview file.\n\n{previewErr}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                txtSyncStatus.Text = "Preview generation failed.";
                return;
            }

            // Both preview fields point to the same unadjusted file here, and _syncReady is set
            // only after the merge has succeeded.
            _previewPath = previewPath;
            _basePreviewPath = previewPath;
            _syncReady = true;

            // Reset adjust
            _manualAdjustMs = 0;
            // _manualAdjustMs is zeroed before the slider is moved. SliderAdjust_ValueChanged then
            // sees a snapped value equal to the stored one and returns before it starts the
            // debounce, so resetting the slider does not regenerate the preview.
            _committedManualAdjustMs = 0;
            sliderAdjust.Value = 0;
            txtAdjust.Text = "0ms";

            UpdateSyncPlaybackButtons();
            SetAdjustControlsEnabled(true);
            btnAdjustReset.IsEnabled = true;
            UpdateTestMergeButton();
            UpdateMenuState();

            // Extract WAV source for waveform comparison + Auto-Fix
            txtSyncStatus.Text = "Extracting audio segment...";
            // A failed segment extraction does not undo the sync. The preview stays usable, and
            // only the Save WAV button and the waveform preload are skipped.
            bool wavExtractOk = await ExtractFxSourceWavAsync();
            if (!wavExtractOk)
            {
                txtSyncStatus.Text = $"Sync complete. Offset: {FormatTime(offsetTs)} / Preview ready. (WAV extraction failed)";
                btnSaveSyncWav.IsEnabled = false;
            }
            else
            {
                txtSyncStatus.Text = $"Sync complete. Offset: {FormatTime(offsetTs)} / Preview ready.";
                btnSaveSyncWav.IsEnabled = true;
                PreloadWaveformData();
            }
            UpdateTab2Info();

            // Load preview into sync player
            RecreateSyncPlayer(_videoRotation != 0);
            videoViewSync.Visibility = Visibility.Visible;
            if (videoViewSync.MediaPlayer != _syncPlayer)
                videoViewSync.MediaPlayer = _syncPlayer;
            await LoadSyncVlcNoAudioAsync();
            UpdateSyncPlaybackButtons();
            progressSeekSync.Value = 0;
            SyncUpdateTimeDisplayValues();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Sync failed: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            txtSyncStatus.Text = "Sync failed.";
        }
        finally
        {
            // This cleanup runs on success, on an early return and on an exception. _isSyncing is
            // cleared before UpdateSyncButtonState so that the button state reflects the finished
            // run.
            progressTimer.Stop();
            sw.Stop();
            try { File.Delete(mp4AudioPath); } catch { }
            try { File.Delete(wavTempPath); } catch { }
            btnSync.Content = "Auto Sync";
            btnLoadWav.IsEnabled = true;
            _isSyncing = false;
            UpdateSyncButtonState();
        }
    }

    /// <summary>
    /// Both FFmpeg commands resample to this rate, and every window in the correlation is derived
    /// from it. At 44100, sampleRate / 100 gives 441 samples, which is 10 ms.
    /// </summary>
    private const int SyncSampleRate = 44100;

    // Cross-correlation offset detection with onset-matching + BPF refinement
    // Returns (offsetMs, correlation, offsetSamples). offsetMs: positive = video delayed, negative = WAV delayed
    private static (double offsetMs, double correlation, int offsetSamples) ComputeCrossCorrelationOffset(
        string file1, string file2, int sampleRate)
    {
        // Each file yields 16-bit mono samples. An empty array means no data chunk was found, and
        // that case is turned into an exception below.
        var samples1 = ReadWavSamples(file1);
        var samples2 = ReadWavSamples(file2);

        if (samples1.Length == 0 || samples2.Length == 0)
            throw new Exception("Failed to read audio samples.");

        // Smooth each signal into an RMS envelope using a ~10ms window
        int windowSize = sampleRate / 100;
        // ExtractEnvelope returns one value per input sample, so an offset found on the envelopes
        // is also an offset in raw samples. The bandpass stage relies on that.
        var env1 = ExtractEnvelope(samples1, windowSize);
        var env2 = ExtractEnvelope(samples2, windowSize);

        // Short = the shorter signal (to be searched), Long = the longer signal (to be searched within)
        bool isFirstShort;
        double[] shortSamples, longSamples;
        // The shorter envelope slides along the longer one. isFirstShort records which file was
        // short, so the sign of the result can be set at the end. When the lengths are equal, the
        // first file counts as short and only offset 0 is tested.
        if (env1.Length <= env2.Length)
        {
            shortSamples = env1;
            longSamples = env2;
            isFirstShort = true;
        }
        else
        {
            shortSamples = env2;
            longSamples = env1;
            isFirstShort = false;
        }

        // The valid offsets run from 0 to maxOffset, where the short signal still starts inside
        // the long one.
        int maxOffset = longSamples.Length - shortSamples.Length;
        if (maxOffset < 0) maxOffset = 0;

        // Phase 1: Coarse correlation scan at sparser intervals
        int coarseCorrLen = shortSamples.Length;
        int coarseStep = Math.Max(1, sampleRate / 100); // ~10ms intervals

        // Compute coarse correlation energies using inner subsampling
        int coarseCorrEnergyTarget = sampleRate * 5;
        // The inner stride keeps each coarse dot product to about 27,500 terms. A 60 s short
        // signal has 2,646,000 samples, and 8 × 2,646,000 / 220,500 = 96. Signals shorter than 5 s
        // keep the minimum stride of 8.
        int coarseInnerStep = Math.Max(8, (int)(8.0 * coarseCorrLen / coarseCorrEnergyTarget));
        double shortEnergyCoarse = 0;
        for (int j = 0; j < coarseCorrLen; j += coarseInnerStep)
            shortEnergyCoarse += shortSamples[j] * shortSamples[j];

        // There is one slot per 10 ms step. For example, a maxOffset of 441,000 samples gives
        // 441,000 / 441 + 1 = 1,001 coarse offsets.
        var coarseResults = new double[maxOffset / coarseStep + 1];
        Parallel.For(0, maxOffset / coarseStep + 1, i =>
        {
            int offset = i * coarseStep;
            double dotPartial = 0;
            double longEnergyPartial = 0;

            int remaining = longSamples.Length - offset;
            int corrLen = Math.Min(coarseCorrLen, remaining);

            for (int j = 0; j < corrLen; j += coarseInnerStep)
            {
                double s = shortSamples[j];
                double l = longSamples[offset + j];
                dotPartial += s * l;
                longEnergyPartial += l * l;
            }

            double denom = Math.Sqrt(shortEnergyCoarse * longEnergyPartial);
            coarseResults[i] = denom > 0 ? dotPartial / denom : 0;
        });

        // Phase 2: Pick top 10 peaks (~1s separation each)
        var topPeaks = new List<(int offset, double corr)>();
        int minSeparation = sampleRate; // ~1s

        // Visits the coarse indices from highest to lowest correlation and greedily keeps up to 10
        // of them. The best coarse offset is always kept first, so the list is never empty.
        foreach (int i in Enumerable.Range(0, coarseResults.Length).OrderByDescending(i => coarseResults[i]))
        {
            if (topPeaks.Count >= 10) break;

            int offsetCandidate = i * coarseStep;
            bool tooClose = false;
            foreach (var (o, _) in topPeaks)
            {
                // The stored entries are coarse indices, so they are scaled by coarseStep before
                // the distance is compared with minSeparation, which is 44,100 samples or 1 s.
                if (Math.Abs(offsetCandidate - o * coarseStep) < minSeparation)
                {
                    tooClose = true;
                    break;
                }
            }
            if (!tooClose)
                topPeaks.Add((i, coarseResults[i]));
        }

        // Phase 3: Refine coarse candidates at full resolution
        int fineCorrLen = Math.Min(shortSamples.Length, sampleRate * 10); // 10 seconds
        // The fine scan correlates only the first 10 s of the short signal (441,000 samples),
        // which limits the cost of testing every sample offset.
        double fineShortEnergy = 0;
        for (int i = 0; i < fineCorrLen; i++)
            fineShortEnergy += shortSamples[i] * shortSamples[i];

        var refinedOffsets = new List<int>();
        foreach (var (coarsePeakIdx, _) in topPeaks)
        {
            int coarsePeak = coarsePeakIdx * coarseStep;

            // Rescans one coarse step on each side of the peak, clipped to the valid range. A peak
            // at index 100 has offset 44,100, so offsets 43,659 to 44,541 are tested, which is 883
            // of them.
            int fineMin = Math.Max(0, coarsePeak - coarseStep);
            int fineMax = Math.Min(maxOffset, coarsePeak + coarseStep);
            int fineLength = fineMax - fineMin + 1;
            var fineResults = new double[fineLength];

            Parallel.For(0, fineLength, i =>
            {
                int offset = fineMin + i;
                double dot = 0, longEnergy = 0;
                int len = Math.Min(fineCorrLen, longSamples.Length - offset);
                for (int j = 0; j < len; j++)
                {
                    double s = shortSamples[j];
                    double l = longSamples[offset + j];
                    dot += s * l;
                    longEnergy += l * l;
                }
                // Near the end of the long signal the overlap shrinks. The short signal's energy
                // is then recomputed over the same shorter span, so both energies cover the same
                // samples.
                double shortEnergy = len == fineCorrLen ? fineShortEnergy : 0;
                if (len < fineCorrLen)
                {
                    shortEnergy = 0;
                    for (int j = 0; j < len; j++)
                        shortEnergy += shortSamples[j] * shortSamples[j];
                }
                double denom = Math.Sqrt(shortEnergy * longEnergy);
                fineResults[i] = denom > 0 ? dot / denom : 0;
            });

            // Ties keep the earliest offset, because only a strictly greater value replaces the
            // best.
            int bestFineIdx = 0;
            for (int i = 1; i < fineLength; i++)
                if (fineResults[i] > fineResults[bestFineIdx]) bestFineIdx = i;
            refinedOffsets.Add(fineMin + bestFineIdx);
        }

        // Phase 4: Onset matching — combine correlation with onset alignment scoring
        int[] onsetsShort = DetectOnsets(shortSamples, sampleRate);
        int[] onsetsLong = DetectOnsets(longSamples, sampleRate);
        // An onset counts as matched when it lands within 4,410 samples, which is 100 ms, of one
        // in the long signal.
        int onsetTolerance = sampleRate / 10; // 100ms

        // Precompute unnormalized short energy (avoid recomputing per candidate)
        int shortLen = shortSamples.Length;
        double shortEnergyFull = 0;
        for (int i = 0; i < shortLen; i++)
            shortEnergyFull += shortSamples[i] * shortSamples[i];

        // Starting at double.MinValue means the first refined candidate is always accepted, even
        // when its combined score is zero or negative.
        double bestOnsetCorr = double.MinValue;
        int bestOnsetCandidate = 0;
        foreach (int candidate in refinedOffsets)
        {
            // Recompute correlation with consistent energy normalization
            int remaining = longSamples.Length - candidate;
            int corrLen = Math.Min(shortLen, remaining);

            double dot = 0, longEnergy = 0;
            for (int j = 0; j < corrLen; j++)
            {
                double s = shortSamples[j];
                double l = longSamples[candidate + j];
                dot += s * l;
                longEnergy += l * l;
            }
            double shortEnergy = corrLen == shortLen ? shortEnergyFull : 0;
            if (corrLen < shortLen)
            {
                shortEnergy = 0;
                for (int j = 0; j < corrLen; j++)
                    shortEnergy += shortSamples[j] * shortSamples[j];
            }
            double denom = Math.Sqrt(shortEnergy * longEnergy);
            double correlation = denom > 0 ? dot / denom : 0;

            double onsetScore = ComputeOnsetMatchScore(
                onsetsShort, onsetsLong, candidate, onsetTolerance);

            // Waveform correlation dominates; onset matching breaks near-ties
            double combined = correlation * (0.7 + 0.3 * onsetScore);

            // The weight factor runs from 0.7 with no matched onsets to 1.0 with all matched. For
            // example, a correlation of 0.85 with a score of 0.9 gives 0.8245, which beats 0.9
            // with a score of 0.2, giving 0.684.
            if (combined > bestOnsetCorr)
            {
                bestOnsetCorr = combined;
                bestOnsetCandidate = candidate;
            }
        }

        // Phase 5: BPF-filtered correlation refinement
        // Re-scan around best candidate at full sample rate with bandpass filtering
        // to cut low-frequency noise (traffic rumble, HVAC hum, crowd murmur)

        // Assign primary/secondary BPF signals to match isFirstShort
        short[] primarySignal, secondarySignal;
        // The envelope stage worked on envelopes, but this stage filters the raw samples. The same
        // short/long roles are kept so that the offset still means the short signal's start inside
        // the long one.
        if (isFirstShort)
        {
            primarySignal = samples1;
            secondarySignal = samples2;
        }
        else
        {
            primarySignal = samples2;
            secondarySignal = samples1;
        }

        // Each filter pass allocates a double array the size of the input and runs the four biquad
        // passes over it.
        var bpPrimary = ApplyBandpassFilter(primarySignal, sampleRate, 300, 8000);
        var bpSecondary = ApplyBandpassFilter(secondarySignal, sampleRate, 300, 8000);

        // Refine over ±1024 BPF samples around onset-matched candidate (clipped to valid range)
        // Use bpPrimary/bpSecondary for correlation to preserve highest frequency resolution at 44.1kHz.
        const int refineWindow = 1024;
        int refineMin = Math.Max(0, bestOnsetCandidate - refineWindow);
        // The envelopes have the same lengths as the raw signals, so this upper bound equals
        // maxOffset. The window of 1,024 samples is about 23 ms on each side at 44.1 kHz.
        int refineMax = Math.Min(bpSecondary.Length - bpPrimary.Length, bestOnsetCandidate + refineWindow);
        if (refineMax < refineMin) refineMax = refineMin;
        int refineLength = refineMax - refineMin + 1;
        // As in the fine scan, at most the first 10 s of the primary signal are correlated at each
        // of the up to 2,049 offsets.
        int refineCorrLen = Math.Min(bpPrimary.Length, sampleRate * 10);

        double bpPrimaryEnergy = 0;
        for (int i = 0; i < refineCorrLen; i++)
            bpPrimaryEnergy += bpPrimary[i] * bpPrimary[i];

        var refineResults = new double[refineLength];
        Parallel.For(0, refineLength, i =>
        {
            int offset = refineMin + i;
            double dot = 0, secEnergy = 0;
            int len = Math.Min(refineCorrLen, bpSecondary.Length - offset);
            for (int j = 0; j < len; j++)
            {
                double p = bpPrimary[j];
                double s = bpSecondary[offset + j];
                dot += p * s;
                secEnergy += s * s;
            }
            double pEnergy = len == refineCorrLen ? bpPrimaryEnergy : 0;
            if (len < refineCorrLen)
            {
                pEnergy = 0;
                for (int j = 0; j < len; j++)
                    pEnergy += bpPrimary[j] * bpPrimary[j];
            }
            double denom = Math.Sqrt(pEnergy * secEnergy);
            refineResults[i] = denom > 0 ? dot / denom : 0;
        });

        // Find best refined offset
        int bestRefineIdx = 0;
        for (int i = 1; i < refineLength; i++)
            if (refineResults[i] > refineResults[bestRefineIdx]) bestRefineIdx = i;
        // The result is always within ±1,024 samples of the onset-matched candidate.
        int refinedOffset = refineMin + bestRefineIdx;
        double refinedCorr = refineResults[bestRefineIdx];

        // The sample offset becomes milliseconds with its sign set by which file was short. For
        // example, 88,200 samples with the video short gives +2000 ms, and with the WAV short
        // gives −2000 ms.
        double offsetMs = isFirstShort
            ? (double)refinedOffset / sampleRate * 1000.0
            : -(double)refinedOffset / sampleRate * 1000.0;
        return (offsetMs, refinedCorr, refinedOffset);
    }

    /// <summary>
    /// Sliding RMS envelope with O(1) per-sample update using a running sum.
    /// </summary>
    private static double[] ExtractEnvelope(short[] samples, int windowSize)
    {
        // The output has exactly as many values as the input has samples.
        double[] env = new double[samples.Length];

        double sum = 0;
        // The running sum starts with the first windowSize samples, or all of them if the input is
        // shorter.
        int initEnd = Math.Min(windowSize, samples.Length);
        for (int j = 0; j < initEnd; j++)
        {
            double s = samples[j];
            sum += s * s;
        }

        for (int i = 0; i < samples.Length; i++)
        {
            // Indices below initEnd are already in the sum, so they are not added again. For the
            // first windowSize / 2 positions the window stays at its first samples, and after that
            // it is centred on i. With windowSize 441, that centred window covers i − 220 to i +
            // 220.
            int indexNextI = i + windowSize / 2;
            if (indexNextI < samples.Length && indexNextI >= initEnd)
            {
                double s = samples[indexNextI];
                sum += s * s;
            }

            int indexPrevI = i - windowSize / 2 - 1;
            if (indexPrevI >= 0)
            {
                double s = samples[indexPrevI];
                sum -= s * s;
            }

            // Repeated additions and subtractions of large squares can leave a tiny negative
            // rounding residue. Clamping it keeps Math.Sqrt from returning NaN.
            if (sum < 0) sum = 0;

            // The divisor is always windowSize, so near the end, where no new samples are added,
            // the value falls off as the window shrinks.
            env[i] = Math.Sqrt(sum / windowSize);
        }

        return env;
    }

    /// <summary>
    /// Simple transient onset detection: detect sudden envelope increases above adaptive threshold.
    /// </summary>
    private static int[] DetectOnsets(double[] envelope, int sampleRate)
    {
        if (envelope.Length == 0) return Array.Empty<int>();

        double maxVal = 0;
        for (int i = 0; i < envelope.Length; i++)
            if (envelope[i] > maxVal) maxVal = envelope[i];
        if (maxVal <= 0) return Array.Empty<int>();

        // Differences are taken between envelope values 10 ms apart (441 samples), and only every
        // 441st index is examined.
        int diffShift = Math.Max(1, sampleRate / 100); // ~10ms
        double threshold = maxVal * 0.03;
        int minGap = sampleRate / 8; // ~125ms
        var onsets = new List<int>();
        // Starting at −minGap lets the very first qualifying rise count as an onset. After that,
        // onsets are at least 5,512 samples, about 125 ms, apart.
        int lastOnsetIdx = -minGap;

        for (int i = diffShift; i < envelope.Length; i += diffShift)
        {
            double diff = envelope[i] - envelope[i - diffShift];
            // The threshold is 3% of the envelope's peak. With a peak of 10,000, any rise larger
            // than 300 within 10 ms qualifies. The indices are added in ascending order.
            if (diff > threshold && (i - lastOnsetIdx) >= minGap)
            {
                onsets.Add(i);
                lastOnsetIdx = i;
            }
        }

        return onsets.ToArray();
    }

    /// <summary>
    /// Score how well onset positions in detection 1 align with detection 2
    /// at a given offset. Returns 0.0–1.0.
    /// </summary>
    private static double ComputeOnsetMatchScore(
        int[] onsetsShort, int[] onsetsLong, int offset, int tolerance)
    {
        // When either side has no onsets, 0.5 is returned. That sets the weight to 0.85 for every
        // candidate, so the ranking falls to correlation alone.
        if (onsetsShort.Length == 0 || onsetsLong.Length == 0)
            return 0.5;

        int matched = 0;
        int longIdx = 0;

        foreach (int sOnset in onsetsShort)
        {
            int target = sOnset + offset;
            // Advance long pointer (both arrays sorted ascending — O(n+m))
            while (longIdx < onsetsLong.Length && onsetsLong[longIdx] < target - tolerance)
                longIdx++;

            // The pointer skips long onsets that lie before the tolerance band. Because the
            // targets rise with each short onset, the pointer never moves back. Each short onset
            // counts at most once.
            for (int j = longIdx; j < onsetsLong.Length && onsetsLong[j] <= target + tolerance; j++)
            {
                if (Math.Abs(onsetsLong[j] - target) <= tolerance)
                {
                    matched++;
                    break;
                }
            }
        }

        // The result is the fraction of short onsets that have a partner. For example, 8 of 20
        // gives 0.4.
        return (double)matched / onsetsShort.Length;
    }

    // Zero-phase Butterworth bandpass: 2nd-order HP + 2nd-order LP biquads, run forward and backward
    private static double[] ApplyBandpassFilter(short[] samples, int sampleRate, double lowFreq, double highFreq)
    {
        // The shorts are widened to double so that filter output and feedback are not clipped to
        // 16-bit range.
        var data = new double[samples.Length];
        for (int i = 0; i < samples.Length; i++)
            data[i] = samples[i];

        // HP stage (order 2)
        var (hpB0, hpB1, hpB2, hpA1, hpA2) = ButterworthHighPass(sampleRate, lowFreq);

        // LP stage (order 2)
        var (lpB0, lpB1, lpB2, lpA1, lpA2) = ButterworthLowPass(sampleRate, highFreq);

        // Forward pass: HP → LP (each filter in-place)
        ApplyBiquadForward(data, hpB0, hpB1, hpB2, hpA1, hpA2);
        ApplyBiquadForward(data, lpB0, lpB1, lpB2, lpA1, lpA2);

        // Backward pass on reversed data: HP → LP
        Array.Reverse(data);
        ApplyBiquadForward(data, hpB0, hpB1, hpB2, hpA1, hpA2);
        ApplyBiquadForward(data, lpB0, lpB1, lpB2, lpA1, lpA2);
        // Running the same filters over reversed data, then reversing again, cancels their phase
        // shift. The correlation peak is therefore not displaced by filter delay, and the
        // magnitude response is applied twice.
        Array.Reverse(data);

        return data;
    }

    private static (double b0, double b1, double b2, double a1, double a2) ButterworthHighPass(int sampleRate, double cutoffFreq)
    {
        // This is the prewarped bilinear-transform term. At 300 Hz and 44100 Hz, w0 is about
        // 0.02137, and K is almost the same value.
        double w0 = Math.PI * cutoffFreq / sampleRate;
        double K = Math.Tan(w0);
        double K2 = K * K;
        double sqrt2 = Math.Sqrt(2.0);
        // Dividing every coefficient by the a0 term normalizes it to 1, which is why
        // ApplyBiquadForward has no a0 parameter. The Q of 1/√2 comes from the √2·K terms.
        double norm = 1.0 / (1.0 + sqrt2 * K + K2);

        double b0 = norm;
        double b1 = -2.0 * norm;
        double b2 = norm;
        double a1 = 2.0 * (K2 - 1.0) * norm;
        double a2 = (1.0 - sqrt2 * K + K2) * norm;
        return (b0, b1, b2, a1, a2);
    }

    private static (double b0, double b1, double b2, double a1, double a2) ButterworthLowPass(int sampleRate, double cutoffFreq)
    {
        // At 8000 Hz, w0 is about 0.570, so K is about 0.641. The denominator coefficients are the
        // same as for the high-pass, and only the b terms differ.
        double w0 = Math.PI * cutoffFreq / sampleRate;
        double K = Math.Tan(w0);
        double K2 = K * K;
        double sqrt2 = Math.Sqrt(2.0);
        double norm = 1.0 / (1.0 + sqrt2 * K + K2);

        double b0 = K2 * norm;
        double b1 = 2.0 * K2 * norm;
        double b2 = K2 * norm;
        double a1 = 2.0 * (K2 - 1.0) * norm;
        double a2 = (1.0 - sqrt2 * K + K2) * norm;
        return (b0, b1, b2, a1, a2);
    }

    // Forward biquad with Direct Form I
    private static void ApplyBiquadForward(
        double[] data, double b0, double b1, double b2, double a1, double a2)
    {
        // The filter state starts at zero on every call, so each pass begins from silence. The
        // history is kept in four scalars because the array is overwritten in place.
        double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
        for (int i = 0; i < data.Length; i++)
        {
            double x0 = data[i];
            // y0 is computed from the unfiltered x0, which is read before data[i] is overwritten.
            // x1 and x2 therefore hold the original inputs, not the outputs.
            double y0 = b0 * x0 + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
            data[i] = y0;
            x2 = x1;
            x1 = x0;
            y2 = y1;
            y1 = y0;
        }
    }

    /// <summary>
    /// Read 16bit mono/stereo PCM WAV samples robustly: walks chunks to locate the "fmt "
    /// and "data" chunks, validates audioFormat=1 and bits=16, then reads int16 samples.
    /// Throws InvalidDataException when format is unsupported.
    /// </summary>
    private static short[] ReadWavSamples(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
        using var reader = new BinaryReader(fs);

        // The RIFF and WAVE tags are skipped without being checked. Chunk walking starts at byte
        // 12.
        reader.ReadBytes(12); // RIFF header: "RIFF" + size + "WAVE"

        bool fmtVerified = false;
        // The loop continues only while a full 8-byte chunk header can still fit before the end of
        // the file.
        while (fs.Position < fs.Length - 8)
        {
            string chunkId = new string(reader.ReadChars(4));
            int chunkSize = reader.ReadInt32();

            if (chunkId == "fmt ")
            {
                if (chunkSize < 16)
                    throw new InvalidDataException($"WAV fmt chunk too small: {chunkSize} bytes.");

                short audioFormat = reader.ReadInt16();
                reader.ReadInt16(); // numChannels
                reader.ReadInt32(); // sampleRate
                reader.ReadInt32(); // byteRate
                reader.ReadInt16(); // blockAlign
                short bitsPerSample = reader.ReadInt16();

                // Bytes past the 16 standard fmt bytes, such as an extension block, are skipped so
                // that the next read lands on a chunk header.
                int fmtPad = chunkSize - 16;
                if (fmtPad > 0)
                    reader.ReadBytes(fmtPad);

                // RIFF chunks are word-aligned. An odd size is followed by one pad byte, which is
                // not counted in chunkSize.
                if ((chunkSize & 1) != 0)
                    reader.ReadByte(); // RIFF pad byte

                if (audioFormat != 1)
                    throw new InvalidDataException(
                        $"Unsupported WAV format: audioFormat={audioFormat}. Only PCM (1) is supported.");

                if (bitsPerSample != 16)
                    throw new InvalidDataException(
                        $"Unsupported WAV bit depth: {bitsPerSample}bit. Only 16bit is supported.");

                fmtVerified = true;
                continue;
            }

            if (chunkId == "data")
            {
                if (!fmtVerified)
                    throw new InvalidDataException("WAV data chunk found before fmt chunk.");

                // The channel count is ignored, so every 16-bit value becomes one sample. The
                // FFmpeg steps request mono output, which makes that hold for the files written by
                // the sync code.
                int sampleCount = chunkSize / 2;
                var audioSamples = new short[sampleCount];
                // If the file ends early, the loop stops, and the remaining slots stay 0 instead
                // of raising an end-of-stream error.
                for (int i = 0; i < sampleCount && fs.Position + 2 <= fs.Length; i++)
                    audioSamples[i] = reader.ReadInt16();
                return audioSamples;
            }

            // Skip unknown chunk (+1 pad byte if odd size)
            reader.ReadBytes(chunkSize + (chunkSize & 1));
        }

        // The result is empty when no data chunk exists. ComputeCrossCorrelationOffset turns that
        // into an exception.
        return Array.Empty<short>();
    }

    private void UpdateSyncPlaybackButtons()
    {
        // All three buttons stay off until a preview exists. Preview is on unless the player is
        // playing, Pause is on only while it is playing, and Stop is on whenever it is not idle.
        bool preview = _syncReady && _previewPath != null;
        btnSyncPreview.IsEnabled = preview && _tab2PlayState != PlayState.Playing;
        btnSyncPause.IsEnabled = preview && _tab2PlayState == PlayState.Playing;
        btnSyncStop.IsEnabled = preview && _tab2PlayState != PlayState.Idle;
    }
    private async void BtnSyncPreview_Click(object sender, RoutedEventArgs e)
    {
        if (_previewPath == null || !_syncReady) return;

        try
        {
            // A paused preview that was loaded with audio resumes where it stopped, without
            // reloading the media.
            if (_previewLoaded && _syncPlayer.State == VLCState.Paused)
            {
                _syncPlayer.Volume = 100;
                _syncPlayer.SetPause(false);
                _tab2PlayState = PlayState.Playing;
                _syncTimer.Start();
                UpdateSyncPlaybackButtons();
                return;
            }

            // A preview that was opened muted for its poster frame has to be reopened with audio,
            // so it is reloaded and then unpaused.
            if (_syncNoAudio)
            {
                await ReloadSyncVlcWithAudioAsync();
                _syncPlayer.SetPause(false);
            }
            else
            {
                if (videoViewSync.MediaPlayer != _syncPlayer)
                    videoViewSync.MediaPlayer = _syncPlayer;

                var media = new Media(_libVLC, _previewPath);
                _syncPlayer.Volume = 100;
                _syncPlayer.Play(media);
                media.Dispose();
            }

            // Any path that reaches here leaves the preview loaded with audio, so a later Pause
            // followed by Preview takes the resume branch.
            _previewLoaded = true;
            _tab2PlayState = PlayState.Playing;
            _syncTimer.Start();
            UpdateSyncPlaybackButtons();
        }
        catch (Exception ex)
        {
            // On failure the state returns to Idle, the buttons are updated and the error is shown
            // in the status text instead of a dialog.
            _tab2PlayState = PlayState.Idle;
            _syncTimer.Stop();
            UpdateSyncPlaybackButtons();
            txtSyncStatus.Text = $"Preview error: {ex.Message}";
        }
    }

    private void BtnSyncPause_Click(object sender, RoutedEventArgs e)
    {
        // Pause stops the timer so that the time display stops updating while playback is paused.
        if (_syncPlayer == null) return;
        _tab2PlayState = PlayState.Paused;
        _syncPlayer.SetPause(true);
        _syncTimer.Stop();
        UpdateSyncPlaybackButtons();
    }

    private async void BtnSyncStop_Click(object sender, RoutedEventArgs e)
    {
        // The state and timer are reset before the null check, so the buttons return to idle even
        // without a player.
        _tab2PlayState = PlayState.Idle;
        _syncTimer.Stop();

        if (_syncPlayer == null) return;
        _syncPlayer.Stop();
        // After a stop, the preview is reopened muted on its first frame. _previewLoaded is false,
        // so the next Preview takes the reload-with-audio path.
        _previewLoaded = false;
        if (_previewPath != null)
        {
            await LoadSyncVlcNoAudioAsync();
            progressSeekSync.Value = 0;
            SyncUpdateTimeDisplayValues();
        }
        UpdateSyncPlaybackButtons();
    }

    private async Task LoadSyncVlcNoAudioAsync(string? filePath = null, TimeSpan? seekTime = null)
    {
        var path = filePath ?? _previewPath;
        if (path == null || _syncPlayer == null) return;

        videoViewSync.Visibility = Visibility.Visible;
        if (videoViewSync.MediaPlayer != _syncPlayer)
            videoViewSync.MediaPlayer = _syncPlayer;
        // A short wait after the view is attached comes before Play is called.
        await Task.Delay(100);

        var media = new Media(_libVLC, path);
        // The ":no-audio" option opens the file without sound. The optional ":start-time" option
        // opens it at the given second, with three decimals.
        media.AddOption(":no-audio");
        if (seekTime.HasValue)
            media.AddOption($":start-time={seekTime.Value.TotalSeconds:F3}");
        _syncPlayer.Play(media);
        media.Dispose();
        // Polls for at most 50 × 50 ms, which is 2.5 s, until playback has started and time has
        // moved past zero. The pause that follows then leaves a decoded frame on screen.
        for (int i = 0; i < 50; i++)
        {
            await Task.Delay(50);
            if (_syncPlayer.IsPlaying && _syncPlayer.Time > 0) break;
        }
        _syncPlayer.SetPause(true);
        _syncNoAudio = true;
        _previewLoaded = false;
    }

    private async Task ReloadSyncVlcWithAudioAsync()
    {
        if (!_syncNoAudio || _previewPath == null || _syncPlayer == null) return;

        // Volume is held at zero while the audio-enabled media starts and is then paused, so the
        // short run-up before the pause makes no sound.
        _syncPlayer.Volume = 0;
        var media = new Media(_libVLC, _previewPath);
        _syncPlayer.Play(media);
        media.Dispose();
        for (int i = 0; i < 50; i++)
        {
            await Task.Delay(50);
            if (_syncPlayer.IsPlaying && _syncPlayer.Time > 0) break;
        }
        // The method ends paused, at volume 100 and flagged as loaded with audio. Callers unpause
        // it or seek it.
        _syncPlayer.SetPause(true);
        _syncPlayer.Volume = 100;
        _syncNoAudio = false;
        _previewLoaded = true;
        await Task.Delay(100);
    }

    private void SyncSeekToRatio(double ratio)
    {
        // A length of zero or less means the media duration is not yet known, so seeking would
        // have nothing to map the ratio onto.
        if (_syncPlayer == null || _syncPlayer.Length <= 0) return;
        ratio = Math.Clamp(ratio, 0, 1);

        // With no preview file but with IN/OUT set, the ratio maps into the source IN/OUT span.
        // For example, IN 10 s, OUT 30 s and ratio 0.25 give 15,000 ms. Otherwise the ratio sets
        // the fractional position in the loaded media.
        if (!_previewLoaded && _inPoint.HasValue && _outPoint.HasValue && _previewPath == null)
        {
            long inMs = (long)_inPoint.Value.TotalMilliseconds;
            long outMs = (long)_outPoint.Value.TotalMilliseconds;
            long targetMs = inMs + (long)(ratio * (outMs - inMs));
            _syncPlayer.Time = targetMs;
        }
        else
        {
            _syncPlayer.Position = (float)ratio;
        }

        // The progress bar is moved to the same ratio straight away, so it follows the pointer
        // during a drag.
        progressSeekSync.Value = ratio * progressSeekSync.Maximum;
        SyncUpdateTimeDisplayValues();
    }

    private async void CanvasSeekSync_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_syncReady) return;
        double clickX = e.GetPosition(canvasSeekSync).X;

        // The muted poster media is swapped for the audio-enabled one before the seek, so the seek
        // applies to the media that will play.
        await ReloadSyncVlcWithAudioAsync();
        SyncSeekToRatio(clickX / canvasSeekSync.ActualWidth);

        // Drag seeking starts only if the button is still held after the awaited reload. Capturing
        // the mouse keeps move events arriving when the pointer leaves the canvas.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            _isSyncSeeking = true;
            canvasSeekSync.CaptureMouse();
        }
    }

    private void CanvasSeekSync_MouseMove(object sender, MouseEventArgs e)
    {
        // Move events only seek during a drag that began inside the canvas.
        if (!_isSyncSeeking) return;
        double mouseX = e.GetPosition(canvasSeekSync).X;
        SyncSeekToRatio(mouseX / canvasSeekSync.ActualWidth);
    }

    private void CanvasSeekSync_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Releasing the capture raises LostMouseCapture, which clears the drag flag again.
        _isSyncSeeking = false;
        canvasSeekSync.ReleaseMouseCapture();
    }

    private void CanvasSeekSync_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // If capture is taken away by something else, the drag ends here.
        _isSyncSeeking = false;
    }

    // ---- Adjust controls ----

    private void BtnAdjustReset_Click(object sender, RoutedEventArgs e)
    {
        sliderAdjust.Value = 0;
    }

    private void BtnAdjustMinus_Click(object sender, RoutedEventArgs e)
    {
        // Each click moves the slider by 10 ms, clamped to the slider's own range. The change goes
        // through SliderAdjust_ValueChanged like any other.
        sliderAdjust.Value = Math.Clamp(sliderAdjust.Value - 10, sliderAdjust.Minimum, sliderAdjust.Maximum);
    }

    private void BtnAdjustPlus_Click(object sender, RoutedEventArgs e)
    {
        sliderAdjust.Value = Math.Clamp(sliderAdjust.Value + 10, sliderAdjust.Minimum, sliderAdjust.Maximum);
    }

    /// <summary>Set enabled state of all adjust controls.</summary>
    private void SetAdjustControlsEnabled(bool enabled)
    {
        sliderAdjust.IsEnabled = enabled;
        btnAdjustMinus.IsEnabled = enabled;
        btnAdjustPlus.IsEnabled = enabled;
    }

    private void SliderAdjust_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressSliderValueChanged) return;

        // Snap to nearest 10ms
        double snapped = Math.Round(e.NewValue / 10.0) * 10.0;
        // The value is snapped to the nearest 10 ms, so 247 becomes 250. A move that stays on the
        // same snapped value does not restart the debounce.
        if (snapped == _manualAdjustMs) return;

        _manualAdjustMs = snapped;
        // The format shows an explicit sign, for example "+250ms", "-30ms" or "0ms".
        txtAdjust.Text = $"{_manualAdjustMs:+0;-0;0}ms";

        // Cancelling the previous token makes its pending DebounceAdjustAsync return early. Only
        // the newest change goes on to regenerate the preview.
        _adjustDebounceToken?.Cancel();
        _adjustDebounceToken?.Dispose();
        _adjustDebounceToken = new CancellationTokenSource();
        _ = DebounceAdjustAsync(_adjustDebounceToken.Token);
    }

    private async Task DebounceAdjustAsync(CancellationToken token)
    {
        // A change must stay unchanged for 800 ms before regeneration. Cancellation, or a source
        // disposed by a newer change, ends this task silently.
        try { await Task.Delay(800, token); }
        catch (TaskCanceledException) { return; }
        catch (ObjectDisposedException) { return; }
        // This line is reached only if no newer slider change arrived during the delay.
        await RegenerateAdjustedPreviewAsync();
    }
}
