/*
 * Starts the WPF application. It installs a handler for unhandled UI-thread exceptions, loads the
 * settings and applies their theme, then scans the command-line arguments for automation modes
 * that run instead of the normal window. Without such a flag, it opens the main window, passing
 * the first argument as a file when that file exists, and then starts the license and update
 * checks.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using VectorEdit.Core;

namespace VectorEdit.App;

/// <summary>
/// Vstupní bod aplikace. Při startu načte nastavení a aplikuje motiv.
/// </summary>
public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The handler logs, reports and shows the error, then sets Handled so the application
        // keeps running instead of terminating on the exception.
        DispatcherUnhandledException += (_, args) =>
        {
            // A failure while writing the crash log is swallowed, so logging cannot raise a second
            // exception inside the exception handler.
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "vectoredit_crash.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {args.Exception}\n\n"); }
            catch { }
            RemoteErrorLogger.Report(args.Exception, "DispatcherUnhandledException");
            MessageBox.Show("Neočekávaná chyba:\n" + args.Exception.Message + "\n\nDetail v %TEMP%\\vectoredit_crash.log",
                            "VectorEdit", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        // Load must run before Apply because the theme is read from Current, which holds defaults
        // when loading fails.
        AppSettings.Load();
        Theming.Apply(AppSettings.Current.Theme);

        // Every argument is checked, so a flag may appear at any position, and the first matching
        // flag wins. The argument after a flag, if there is one, becomes its output path. For
        // example, "--shot out.png" writes to out.png, while a trailing "--shot" falls back to
        // vectoredit_shot.png in the temp folder.
        for (int i = 0; i < e.Args.Length; i++)
        {
            // Módy pro automatické funkční ověření.
            // Volitelný argument: kam uložit výstup.
            if (e.Args[i] == "--selftest")
            {
                int code = SelfTest.Run(i + 1 < e.Args.Length ? e.Args[i + 1] : Path.Combine(Path.GetTempPath(), "vectoredit_selftest"));
                // The self-test result becomes the process exit code.
                Shutdown(code);
                return;
            }
            if (e.Args[i] == "--shot")
            {
                string shotOut = i + 1 < e.Args.Length ? e.Args[i + 1] : Path.Combine(Path.GetTempPath(), "vectoredit_shot.png");
                // --demo is searched for among all arguments, not only the one that follows
                // --shot.
                bool demo = e.Args.Contains("--demo");
                UiShot.Run(shotOut, demo);
                return;
            }
            if (e.Args[i] == "--tour")
            {
                UiShot.RunTour(i + 1 < e.Args.Length ? e.Args[i + 1] : Path.Combine(Path.GetTempPath(), "vectoredit_tour"));
                return;
            }
            if (e.Args[i] == "--shot-dialogs")
            {
                UiShot.RunDialogShots(i + 1 < e.Args.Length ? e.Args[i + 1] : Path.Combine(Path.GetTempPath(), "vectoredit_dialogs"));
                return;
            }
            if (e.Args[i] == "--trialshot")
            {
                string dir = i + 1 < e.Args.Length ? e.Args[i + 1] : Path.Combine(Path.GetTempPath(), "vectoredit_trial");
                // Okno ukaž normálně, ale bez vyčkávání na uživatele.
                var w = new MainWindow
                {
                    WindowState = WindowState.Normal,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = 0, Top = 0, Width = 1500, Height = 900,
                    ShowActivated = false
                };
                w.SuppressSavePrompt = true;
                MainWindow = w;
                w.Show();
                // Start až při nečinnosti aplikace, kdy je okno plně načtené.
                w.Dispatcher.BeginInvoke(new Action(() => w.TrialShot(dir)), DispatcherPriority.ApplicationIdle);
                return;
            }
        }

        var win = new MainWindow();
        // Only the first argument is treated as a file to open, and only if it exists. Otherwise
        // it is ignored.
        if (e.Args.Length > 0 && File.Exists(e.Args[0])) win.OpenFileOnStartup = e.Args[0];
        MainWindow = win;
        win.Show();
        // Runs after Show, so license and update handling starts with the window already visible.
        win.InitLicenseAndUpdates();
    }
}
