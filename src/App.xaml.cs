using ElriLor.Windows.Services;
using ElriLor.Windows.UI;
using System;
using System.IO;
using System.Windows;

namespace ElriLor.Windows;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Last line of defence: if some click handler throws, tell the user
        // instead of the window just doing nothing.
        DispatcherUnhandledException += OnError;

        var main = new MainWindow();
        MainWindow = main;
        main.Show();
    }

    private static string lastError = "";
    private static DateTime lastErrorAt = DateTime.MinValue;

    private static void OnError(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking it handled keeps the app running instead of crashing.
        e.Handled = true;
        // Logging goes first so every error is recorded, including the ones filtered out below;
        // the empty catch keeps a failing log write from throwing inside the handler.
        try { File.AppendAllText(Path.Combine(AppConfig.DataDir, "errors.log"), $"{DateTime.Now:u}  {e.Exception}\r\n\r\n"); }
        catch { }
        var msg = e.Exception.Message;

        // One odd control shouldn't take the whole window down — turn background
        // trailers off quietly instead of showing an error.
        if (e.Exception.ToString().Contains("WebView2", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("Windows.SDK", StringComparison.OrdinalIgnoreCase))
        {
            Pages.TitlePage.DisableBackgroundTrailers();
            return;
        }

        // A burst of the same error means retries hitting something still broken —
        // keep it quiet rather than piling up toasts.
        if (msg == lastError && (DateTime.Now - lastErrorAt).TotalSeconds < 10) return;
        // The stamp is only updated when a toast is shown, so a message repeating every few
        // seconds stays silent for ten seconds and then shows again.
        lastError = msg; lastErrorAt = DateTime.Now;
        Nav.Toast("Something went wrong: " + msg);
    }
}
