using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace GuitarVideoBuilder;

public partial class MainWindow
{
    /// <summary>Beside crash.log and the user presets, in the folder MenuDeleteUserData_Click removes.</summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GuitarVideoBuilder", "settings.json");

    private readonly AppSettings _settings;
    private Key _playPauseKey, _rewindKey, _forwardKey;
    private readonly FxType[] _effectOrder = { FxType.EQ, FxType.Comp, FxType.Reverb };

    // Tick handlers of these three are attached by their tabs (FxTimer_Tick here).
    private readonly DispatcherTimer _waveAutoScrollTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly DispatcherTimer _compTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly DispatcherTimer _fxTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };

    public MainWindow()
    {
        InitializeComponent();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += (_, _) => UpdateTimeDisplay();
        _syncTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _syncTimer.Tick += (_, _) =>
        {
            if (!_isSyncSeeking && _syncPlayer != null)
                progressSeekSync.Value = Math.Clamp(_syncPlayer.Position, 0, 1) * progressSeekSync.Maximum;
            SyncUpdateTimeDisplayValues();
            // As in Tab 1: leaving Playing at the end re-enables ▶ Preview, which plays it again.
            if (_syncPlayer?.State == VLCState.Ended && _tab2PlayState == PlayState.Playing)
            {
                _syncTimer.Stop();
                _tab2PlayState = PlayState.Paused;
                progressSeekSync.Value = progressSeekSync.Maximum;
                UpdateSyncPlaybackButtons();
            }
        };
        _fxTimer.Tick += FxTimer_Tick;

        // Creating LibVLC scans its plugins, so it runs off the UI thread; the players are then made
        // on the UI thread and handed to the views, and LoadVideoFile awaits all of it.
        Core.Initialize();
        _libVLCInitTask = Task.Run(() => _libVLC = new LibVLC()).ContinueWith(t =>
        {
            _mediaPlayer = new MediaPlayer(t.Result);
            _syncPlayer = new MediaPlayer(t.Result);
            videoView.MediaPlayer = _mediaPlayer;
            videoViewSync.MediaPlayer = _syncPlayer;
        }, TaskScheduler.FromCurrentSynchronizationContext());

        // A missing or unreadable file starts from the defaults.
        try { _settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings(); }
        catch { _settings = new AppSettings(); }
        // The names are written back so the shortcuts dialog shows the keys in use.
        _settings.PlayPauseKey = (_playPauseKey = ParseKey(_settings.PlayPauseKey, Key.Space)).ToString();
        _settings.RewindKey = (_rewindKey = ParseKey(_settings.RewindKey, Key.Left)).ToString();
        _settings.ForwardKey = (_forwardKey = ParseKey(_settings.ForwardKey, Key.Right)).ToString();
        if (_settings.WindowLeft is double left && _settings.WindowTop is double top)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
        }
        if (_settings.WindowWidth is double width && _settings.WindowHeight is double height)
        {
            Width = width;
            Height = height;
        }
        if (_settings.WindowMaximized) WindowState = WindowState.Maximized;
        // Takes the saved order only when it names each effect once, as a project load does.
        ApplyEffectOrderFromProject(_settings.EffectOrder?.ToArray());
    }

    private static Key ParseKey(string name, Key fallback) =>
        Enum.TryParse<Key>(name, true, out var key) ? key : fallback;

    private void SaveSettings()
    {
        // RestoreBounds keeps the normal-state bounds while the window is maximised or minimised.
        Rect bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
        _settings.WindowLeft = bounds.Left;
        _settings.WindowTop = bounds.Top;
        _settings.WindowWidth = bounds.Width;
        _settings.WindowHeight = bounds.Height;
        _settings.WindowMaximized = WindowState == WindowState.Maximized;
        _settings.EffectOrder = _effectOrder.Select(FxTypeHelper.ToConfigKey).ToList();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(_settings, ProjectJsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        InitFxOrderUI();
        RefreshCompUserPresetList();
        InitTab3();
        RefreshEqUserPresetList();
        InitTab3Combos();
        UpdatePlaybackButtons();
        UpdateSyncButtonState();
        UpdateSyncPlaybackButtons();
        UpdateWaveEditButtons();
        UpdateMenuState();
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        SaveSettings();
        _timer.Stop();
        _syncTimer.Stop();
        _waveAutoScrollTimer.Stop();
        _compTimer.Stop();
        _fxTimer.Stop();
        _mediaPlayer?.Dispose();
        _syncPlayer?.Dispose();
        _libVLCRotated?.Dispose();
        _libVLC?.Dispose();
    }

    /// <summary>Saving needs a synced preview, since a project load rebuilds it from IN/OUT and the offset.</summary>
    private void UpdateMenuState()
    {
        menuSaveProject.IsEnabled = _syncReady;
    }

    private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        int tab = tabMain.SelectedIndex;
        if (tab is not (0 or 1) || Keyboard.FocusedElement is TextBox) return;
        if (e.Key == _playPauseKey)
        {
            e.Handled = true;
            if (tab == 0)
            {
                if (_tab1PlayState == PlayState.Playing) BtnPause_Click(this, e);
                else BtnPlay_Click(this, e);
            }
            else if (_tab2PlayState == PlayState.Playing) BtnSyncPause_Click(this, e);
            else BtnSyncPreview_Click(this, e);
            return;
        }
        if (e.Key != _rewindKey && e.Key != _forwardKey) return;
        e.Handled = true;
        MediaPlayer player = tab == 0 ? _mediaPlayer : _syncPlayer;
        if (player == null || player.Length <= 0) return;
        int step = _settings.StepMs > 0 ? _settings.StepMs : 1000;
        long time = Math.Clamp(player.Time + (e.Key == _rewindKey ? -step : step), 0, player.Length);
        // As the seek bar does: reopening a muted preview with audio restarts it, so it comes
        // before the new time is set.
        if (tab == 1) await ReloadSyncVlcWithAudioAsync();
        player.Time = time;
        if (tab == 0)
            UpdateTimeDisplay();
        else
        {
            progressSeekSync.Value = (double)time / player.Length * progressSeekSync.Maximum;
            SyncUpdateTimeDisplayValues();
        }
    }

    private async void TabMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // ComboBoxes inside the tabs bubble the same event up to here.
        if (e.Source != tabMain) return;
        switch (tabMain.SelectedIndex)
        {
            case 3:
                await LoadWaveformDataAsync();
                UpdateWaveEditButtons();
                break;
            case 4:
                // A tab shown for the first time has no size until layout has run.
                _ = Dispatcher.InvokeAsync(RefreshEqDisplay, DispatcherPriority.Loaded);
                break;
            case 5:
                _ = Dispatcher.InvokeAsync(RefreshCompWaveforms, DispatcherPriority.Loaded);
                // The FX source may have appeared since the buttons were last set.
                UpdateCompButtons();
                break;
            case 6:
                UpdateReverbButtons();
                break;
            case 7:
                RecalcMasterGain();
                UpdateMasterButtons();
                break;
        }
    }
}

/// <summary>Shows one DrawingVisual, so a whole drawing is a single element on its Canvas.</summary>
public class WaveformVisualHost : FrameworkElement
{
    private readonly DrawingVisual _visual;

    public WaveformVisualHost(DrawingVisual visual)
    {
        _visual = visual;
        AddVisualChild(visual);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _visual;
}
