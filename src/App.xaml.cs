/*
 * Starts the launcher: it installs crash handlers that log failures, allows one instance through a
 * named mutex, sets up logging and self-update housekeeping, then shows the main window.
 */
using System;
using System.Windows;

namespace VelbeTo;

public partial class App : Application
{
    void Application_Startup(object sender, StartupEventArgs e)
    {
        DispatcherUnhandledException += (s, ev) =>
        {
            OnCrash(ev.Exception, "arayuz");
            // Marking the exception handled suppresses the default crash, so the app closes itself
            // after the dialog.
            ev.Handled = true;
            Shutdown();
        };
        AppDomain.CurrentDomain.UnhandledException += (s, ev) =>
            OnCrash(ev.ExceptionObject as Exception ?? new Exception("bilinmeyen"), "uygulama");
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, ev) =>
        {
            Core.Log.Write("gozlenmeyen gorev hatasi: {0}", ev.Exception);
            // Observing the exception stops it from escalating; it is only logged.
            ev.SetObserved();
        };

        // The mutex name is system-wide, so a second launcher that cannot own it within 5 seconds
        // shows a notice and exits.
        _single = new System.Threading.Mutex(false, "Hegemonya2LauncherSingleInstance");
        // Bekleyip abandoned'i sessizce devralıyoruz.
        bool own;
        try { own = _single.WaitOne(TimeSpan.FromSeconds(5)); }
        catch (System.Threading.AbandonedMutexException) { own = true; }
        if (!own)
        {
            MessageBox.Show("Launcher zaten acik.", "Hegemonya2", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown(); return;
        }

        Core.Log.Init(AppDomain.CurrentDomain.BaseDirectory);
        // This call is not awaited, so startup continues while it runs.
        _ = System.Threading.Tasks.Task.Run(() => Core.SelfUpdate.TakeOverFromLegacy());
        Core.SelfUpdate.CleanupOld();
        var w = new MainWindow();
        MainWindow = w;
        w.Show();
    }

    static void OnCrash(Exception ex, string source)
    {
        Core.Log.Write("BEKLENMEDIK HATA ({0}): {1}", source, ex);
        // Only the first crash shows a dialog; later ones are just logged.
        if (_crashShown) return;
        _crashShown = true;
        var r = MessageBox.Show(
            "Launcher bir hatayla karşılaştı.\n\nDestek için launcher.log dosyasını gönderin.\nDosyanın olduğu klasör açılsın mı?",
            "Hegemonya2", MessageBoxButton.YesNo, MessageBoxImage.Error);
        if (r == MessageBoxResult.Yes) Core.Log.ShowInExplorer();
    }
    /// <summary>
    /// The static field keeps the mutex referenced for the app's lifetime.
    /// </summary>
    static System.Threading.Mutex? _single;
    static bool _crashShown;
}
