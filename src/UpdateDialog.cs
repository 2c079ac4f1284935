/*
 * Builds an update prompt in code showing the offered version, the installed version, an optional
 * changelog and, for a mandatory update, a warning with no Later button. Clicking Update downloads
 * the file through UpdateService and feeds progress into the bar and status text. A downloaded
 * .exe is then swapped in by a hidden PowerShell script and the process exits; any other file is
 * handed to the updater. The _downloading flag stops the window from closing during the download,
 * and closing a mandatory prompt without DialogResult true shuts the application down.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace VectorEdit.App;

/// <summary>Nabídka aktualizace s průběhem stahování. Instalátor se spustí přes
/// updater; u exe-updatu se program nahradí přímo.</summary>
public sealed class UpdateDialog : Window
{
    private readonly UpdateService _service;
    private readonly UpdateInfo _info;
    private readonly ProgressBar _progress;
    private readonly TextBlock _statusText;
    private readonly Button _update;
    private readonly Button _later;
    /// <summary>
    /// Set when Update is clicked and cleared after the download or on failure; OnClosing reads it
    /// to refuse closing.
    /// </summary>
    private bool _downloading;

    public UpdateDialog(UpdateService service, UpdateInfo info)
    {
        _service = service;
        _info = info;
        Title = "Aktualizace VectorEdit";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Resource references rather than fixed brushes let a theme change restyle the dialog
        // while it is open.
        SetResourceReference(BackgroundProperty, "Bg1");
        FontSize = 12;

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = "K dispozici je nová verze " + info.Version,
            FontWeight = FontWeights.SemiBold, FontSize = 14,
            Margin = new Thickness(0, 0, 0, 2)
        });
        var current = new TextBlock
        {
            Text = "Nainstalovaná verze: " + service.CurrentVersion,
            Margin = new Thickness(0, 0, 0, 10)
        };
        current.SetResourceReference(TextBlock.ForegroundProperty, "TextDimB");
        panel.Children.Add(current);

        // The changelog section appears only for non-blank text, and its scroller caps it at 180
        // units high.
        if (!string.IsNullOrWhiteSpace(info.Changelog))
        {
            panel.Children.Add(new TextBlock { Text = "Novinky v této verzi:", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            var logText = new TextBlock { Text = info.Changelog.Trim(), TextWrapping = TextWrapping.Wrap };
            logText.SetResourceReference(TextBlock.ForegroundProperty, "TextDimB");
            var log = new ScrollViewer { Content = logText, MaxHeight = 180,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 10) };
            panel.Children.Add(log);
        }

        if (info.Mandatory)
        {
            var warn = new TextBlock
            {
                Text = "Tato aktualizace je povinná — bez ní nelze pokračovat.",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
            };
            warn.SetResourceReference(TextBlock.ForegroundProperty, "DangerB");
            panel.Children.Add(warn);
        }

        // Hidden until a download starts. The range 0–100 matches the percentage values the
        // download callback writes to it.
        _progress = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 6) };
        _progress.SetResourceReference(Control.ForegroundProperty, "AccentB");
        _progress.SetResourceReference(Control.BackgroundProperty, "Bg3");
        _progress.SetResourceReference(Control.BorderBrushProperty, "BorderB");
        panel.Children.Add(_progress);
        _statusText = new TextBlock { Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };
        _statusText.SetResourceReference(TextBlock.ForegroundProperty, "TextDimB");
        panel.Children.Add(_statusText);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(18, 6, 18, 16)
        };
        _update = new Button { Content = "Aktualizovat", MinWidth = 110, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        _update.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
        _update.Click += Update_Click;
        _later = new Button { Content = "Později", MinWidth = 88, IsCancel = true };
        buttons.Children.Add(_update);
        // For a mandatory update the cancel button is never added, so the only action offered is
        // Update.
        if (!info.Mandatory) buttons.Children.Add(_later);

        var main = new DockPanel();
        // The buttons are docked at the bottom and added first, so the info panel, as the last
        // child, fills the remaining space.
        DockPanel.SetDock(buttons, Dock.Bottom);
        main.Children.Add(buttons);
        main.Children.Add(panel);
        Content = main;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancels any close attempt, including the title-bar button, while the download runs.
        if (_downloading) { e.Cancel = true; return; } // během stahování nejde křížkem odejít
        base.OnClosing(e);
        // povinná aktualizace zavřená bez potvrzení ukončí aplikaci
        if (_info.Mandatory && DialogResult != true) Application.Current.Shutdown();
    }

    private void ShowStatus(string text, bool error = false)
    {
        _statusText.Text = text;
        _statusText.Visibility = Visibility.Visible;
        // Reassigning the resource reference switches between the error color and the dim color on
        // every call, so a later normal status clears an earlier error color.
        _statusText.SetResourceReference(TextBlock.ForegroundProperty, error ? "DangerB" : "TextDimB");
    }

    /// <summary>
    /// Both buttons are disabled for the whole operation. The finally block enables them again
    /// after an error, and also after the updater launches or reports that it was not found, which
    /// allows a retry.
    /// </summary>
    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        _update.IsEnabled = false; _later.IsEnabled = false;
        _downloading = true;
        _progress.Visibility = Visibility.Visible;
        ShowStatus("Stahuji aktualizaci…");
        try
        {
            var path = await _service.DownloadUpdateAsync(_info, p =>
            {
                _progress.Value = p;
                ShowStatus($"Stahuji… {p} %");
            });
            ShowStatus("Instaluji aktualizaci…");
            _downloading = false; // instalace už běží
            // The file extension picks the route: a .exe replaces the running program, and
            // anything else goes to LaunchUpdater, whose false result is shown as an error.
            if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                SelfReplaceExe(path);
                return;
            }
            if (!_service.LaunchUpdater(path))
                ShowStatus("Updater nebyl nalezen (vývojový build?) — stáhněte novou verzi ručně.", error: true);
        }
        catch (Exception ex)
        {
            ShowStatus("Chyba stahování: " + ex.Message, error: true);
            RemoteErrorLogger.Report(ex, "UpdateDialog.Update");
        }
        finally
        {
            _downloading = false;
            _update.IsEnabled = true; _later.IsEnabled = true;
        }
    }

    /// <summary>Stažený .exe nahradí spuštěný soubor přes malý PowerShell skript
    /// (běžící .exe nejde přepsat – skript počká na ukončení procesu, pak zkopíruje
    /// novou verzi a program spustí znovu); na závěr skript smaže stažený soubor.</summary>
    private static void SelfReplaceExe(string newExePath)
    {
        // Without a process path nothing can be replaced. A message is shown and control returns
        // to Update_Click, whose finally block enables the buttons again.
        var targetExe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(targetExe))
        {
            MessageBox.Show("Nelze zjistit cestu k aplikaci pro aktualizaci.", "Aktualizace", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        int pid = Environment.ProcessId;
        // Inside a PowerShell single-quoted literal a quote is written as two quotes, so
        // C:\a'b\new.exe becomes 'C:\a''b\new.exe'.
        var source = newExePath.Replace("'", "''");
        var target = targetExe.Replace("'", "''");
        // The script waits up to 20000 ms for this process to exit, then pauses 800 ms. It tries
        // the copy up to 10 times with 700 ms between failures, then starts the target and deletes
        // the download. Errors are silenced, so the start and delete run even if every copy
        // attempt failed.
        var script =
$@"
$ErrorActionPreference='SilentlyContinue'
try {{ (Get-Process -Id {pid}).WaitForExit(20000) }} catch {{}}
Start-Sleep -Milliseconds 800
for ($i=0; $i -lt 10; $i++) {{
  try {{ Copy-Item -LiteralPath '{source}' -Destination '{target}' -Force -ErrorAction Stop; break }}
  catch {{ Start-Sleep -Milliseconds 700 }}
}}
Start-Process -FilePath '{target}'
Remove-Item -LiteralPath '{source}' -Force
";
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces; this
        // passes the multi-line script without command-line quoting.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        // Environment.Exit ends the process without the normal WPF shutdown sequence, so the
        // settings are saved before it.
        AppSettings.Save();
        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -WindowStyle Hidden -EncodedCommand " + encoded,
            UseShellExecute = false,
            CreateNoWindow = true
        });
        // Ending the process here releases the executable file, so the script's wait returns and
        // its copy can overwrite the file.
        Environment.Exit(0);
    }

}
