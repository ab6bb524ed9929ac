using Microsoft.Win32;
using LibVLCSharp.Shared;
using NAudio.Wave;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace GuitarVideoBuilder;

public partial class MainWindow : Window
{
    // ── About dialog ───────────────────────────────────────────────────────────
    private void MenuAbout_Click(object sender, RoutedEventArgs e)
    {
        var asm     = System.Reflection.Assembly.GetExecutingAssembly();
        var ver     = asm.GetName().Version;
        var verStr  = ver != null ? $"{ver.Major}.{ver.Minor}.{ver.Build}" : "1.0.0";
        var copyright = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false)
                           .OfType<System.Reflection.AssemblyCopyrightAttribute>().FirstOrDefault()?.Copyright ?? "";

        var dlg = new Window
        {
            Title         = "About Guitar Video Builder",
            Width         = 340,
            Height        = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner         = this,
            ResizeMode    = ResizeMode.NoResize,
            WindowStyle   = WindowStyle.SingleBorderWindow,
        };

        var sp = new StackPanel
        {
            Margin              = new Thickness(20, 16, 20, 12),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        sp.Children.Add(new TextBlock
        {
            Text                = $"Guitar Video Builder  v{verStr}",
            FontSize            = 14,
            FontWeight          = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin              = new Thickness(0, 0, 0, 8),
        });
        sp.Children.Add(new TextBlock
        {
            Text                = copyright,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin              = new Thickness(0, 0, 0, 4),
        });
        var linkRun  = new Run("https://author-site.example/");
        // NavigateUri must be set for RequestNavigate to fire with ev.Uri. A Hyperlink in a plain
        // Window does not navigate by itself, which is why the handler below opens the link.
        var hyperlink = new Hyperlink(linkRun) { NavigateUri = new Uri("https://author-site.example/") };
        hyperlink.RequestNavigate += (s, ev) =>
        {
            // UseShellExecute = true makes the shell hand the URL to the default browser. Without
            // it, Process.Start on .NET Core and later would try to run the URL as an executable
            // and throw.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ev.Uri.AbsoluteUri) { UseShellExecute = true });
            // Marks the event as handled so it stops routing once the browser has been asked to
            // open the link.
            ev.Handled = true;
        };
        sp.Children.Add(new TextBlock(hyperlink)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin              = new Thickness(0, 0, 0, 14),
        });

        // With both IsDefault and IsCancel set, Enter and Escape each act as a press of this
        // single button.
        var okBtn = new Button
        {
            Content             = "OK",
            Width               = 80,
            Height              = 26,
            IsDefault           = true,
            IsCancel            = true,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The dialog sets no DialogResult, so the window has to be closed explicitly here.
        okBtn.Click += (s, ev) => dlg.Close();
        sp.Children.Add(okBtn);

        dlg.Content = sp;
        dlg.ShowDialog();
    }

    // ── Keyboard Shortcuts ─────────────────────────────────────────────────────
    private void MenuKeyboardShortcuts_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Window
        {
            Title                 = "Keyboard Shortcuts",
            Width                 = 340,
            Height                = 250,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner                 = this,
            ResizeMode            = ResizeMode.NoResize,
        };

        // Labels sit in an auto-width first column and inputs in a star-width second column. Row 4
        // is a fixed 16-pixel spacer that sits above the button row.
        var panel = new Grid { Margin = new Thickness(16) };
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Play/Pause
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Rewind
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Forward
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Step
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(16) });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // buttons
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var lblPlayPause = new TextBlock { Text = "Play/Pause Key:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 6) };
        Grid.SetRow(lblPlayPause, 0); Grid.SetColumn(lblPlayPause, 0);

        // The box is read-only so typed characters are never inserted; its text changes only
        // through the PreviewKeyDown handler below. It starts from the stored settings string.
        var txtPlayPause = new TextBox { Width = 80, Height = 26, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6), IsReadOnly = true, Text = _settings.PlayPauseKey, TextAlignment = TextAlignment.Center };
        Grid.SetRow(txtPlayPause, 0); Grid.SetColumn(txtPlayPause, 1);

        var lblRewind = new TextBlock { Text = "Rewind Key:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 6) };
        Grid.SetRow(lblRewind, 1); Grid.SetColumn(lblRewind, 0);

        var txtRewind = new TextBox { Width = 80, Height = 26, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6), IsReadOnly = true, Text = _settings.RewindKey, TextAlignment = TextAlignment.Center };
        Grid.SetRow(txtRewind, 1); Grid.SetColumn(txtRewind, 1);

        var lblForward = new TextBlock { Text = "Forward Key:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 6) };
        Grid.SetRow(lblForward, 2); Grid.SetColumn(lblForward, 0);

        var txtForward = new TextBox { Width = 80, Height = 26, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6), IsReadOnly = true, Text = _settings.ForwardKey, TextAlignment = TextAlignment.Center };
        Grid.SetRow(txtForward, 2); Grid.SetColumn(txtForward, 1);

        var lblStep = new TextBlock { Text = "Step (ms):", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 6) };
        Grid.SetRow(lblStep, 3); Grid.SetColumn(lblStep, 0);
        // Unlike the three key boxes, the step box is editable, because it takes a number rather
        // than a key press.
        var txtStep = new TextBox { Width = 80, Height = 26, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6), Text = _settings.StepMs.ToString(), TextAlignment = TextAlignment.Center };
        Grid.SetRow(txtStep, 3); Grid.SetColumn(txtStep, 1);

        // PreviewKeyDown runs before the TextBox processes the key, and Handled stops it there.
        // Alt combinations and F10 arrive as Key.System, with the real key in SystemKey. For
        // example, pressing F10 stores "F10" rather than "System", and the space bar stores
        // "Space".
        txtPlayPause.PreviewKeyDown += (s, ev) =>
        {
            ev.Handled = true;
            txtPlayPause.Text = ev.Key == Key.System ? ev.SystemKey.ToString() : ev.Key.ToString();
        };
        txtRewind.PreviewKeyDown += (s, ev) =>
        {
            ev.Handled = true;
            txtRewind.Text = ev.Key == Key.System ? ev.SystemKey.ToString() : ev.Key.ToString();
        };
        txtForward.PreviewKeyDown += (s, ev) =>
        {
            ev.Handled = true;
            txtForward.Text = ev.Key == Key.System ? ev.SystemKey.ToString() : ev.Key.ToString();
        };

        var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetRow(btnPanel, 5); Grid.SetColumnSpan(btnPanel, 2);
        // Setting DialogResult to true closes the window and makes ShowDialog return true. Cancel,
        // through IsCancel, closes it with a false result, so nothing is applied.
        var btnOk     = new Button { Content = "OK",     Width = 80, Height = 28, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        var btnCancel = new Button { Content = "Cancel", Width = 80, Height = 28, IsCancel = true };
        btnOk.Click += (s, ev) => { dlg.DialogResult = true; };
        btnPanel.Children.Add(btnOk);
        btnPanel.Children.Add(btnCancel);

        panel.Children.Add(lblPlayPause);
        panel.Children.Add(txtPlayPause);
        panel.Children.Add(lblRewind);
        panel.Children.Add(txtRewind);
        panel.Children.Add(lblForward);
        panel.Children.Add(txtForward);
        panel.Children.Add(lblStep);
        panel.Children.Add(txtStep);
        panel.Children.Add(btnPanel);
        dlg.Content = panel;

        // Every value is re-validated only here, after OK. Edits therefore take effect all
        // together or not at all.
        if (dlg.ShowDialog() == true)
        {
            // Parsing ignores case. The text normally came from Key.ToString and parses back, but
            // an initial settings string that is not a valid Key name leaves the current key
            // unchanged.
            if (Enum.TryParse<Key>(txtPlayPause.Text, true, out var newPlayPause))
            {
                _playPauseKey           = newPlayPause;
                // The stored setting is rewritten from the parsed enum, so it always holds the
                // canonical Key name.
                _settings.PlayPauseKey  = newPlayPause.ToString();
            }
            if (Enum.TryParse<Key>(txtRewind.Text, true, out var newRewind))
            {
                _rewindKey           = newRewind;
                _settings.RewindKey  = newRewind.ToString();
            }
            if (Enum.TryParse<Key>(txtForward.Text, true, out var newForward))
            {
                _forwardKey          = newForward;
                _settings.ForwardKey = newForward.ToString();
            }
            // The step is accepted only between 100 and 10000 inclusive. For example, "50" or
            // "abc" silently keeps the old StepMs, while SaveSettings below still runs.
            if (int.TryParse(txtStep.Text, out int newStep) && newStep >= 100 && newStep <= 10000)
                _settings.StepMs = newStep;
            SaveSettings();
        }
    }

    // ── Delete User Data ────────────────────────────────────────────────────────
    private void MenuDeleteUserData_Click(object sender, RoutedEventArgs e)
    {
        // The folder path is built from the per-user local application data folder plus the fixed
        // "GuitarVideoBuilder" subfolder.
        var appDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GuitarVideoBuilder");

        // Returning early avoids Directory.Delete throwing DirectoryNotFoundException on a missing
        // folder.
        if (!Directory.Exists(appDataDir))
        {
            MessageBox.Show("User data folder not found.\nNothing to delete.", "Delete User Data",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The bullet list only describes the folder's usual contents. The recursive delete below
        // removes whatever the folder holds.
        var confirm = MessageBox.Show(
            $"This will delete all user data:\n" +
            $"\n" +
            $"  • Settings (keyboard shortcuts, window position, etc.)\n" +
            $"  • EQ user presets\n" +
            $"  • Comp user presets\n" +
            $"  • Reverb user presets\n" +
            $"  • Crash logs\n" +
            $"\n" +
            $"Folder: {appDataDir}\n" +
            $"\n" +
            $"Are you sure?",
            "Delete User Data",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer other than Yes, including closing the box, leaves the folder untouched.
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            // recursive: true is needed because the folder is not empty. Without it,
            // Directory.Delete throws an IOException.
            Directory.Delete(appDataDir, recursive: true);
            MessageBox.Show("User data deleted successfully.\nSettings will be reset on next launch.",
                "Delete User Data", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Failures such as a file in use or denied access are reported here. A recursive
            // delete can stop partway, so some files may already be gone when this message shows.
            MessageBox.Show($"Failed to delete user data:\n{ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
