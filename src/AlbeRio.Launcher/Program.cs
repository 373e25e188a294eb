using System.Windows;
using AlbeRio.Core.Updates;
using Velopack;

namespace AlbeRio.Launcher;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        VelopackApp.Build().Run();
        // Explicit shutdown while the first-run dialog is the only window, so closing it does not
        // end the app before MainWindow exists.
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.InitializeComponent();
        LauncherSettings? settings;
        try
        {
            settings = ConfigStore.LoadSettings();
        }
        catch (Exception)
        {
            settings = null; // MainWindow reads them again and shows "Settings unavailable".
        }

        if (settings is not null && string.IsNullOrWhiteSpace(settings.LibraryDirectory))
        {
            var setup = new SettingsWindow(settings, firstRun: true);
            setup.ShowDialog();
            settings = setup.SavedSetup ?? settings;
        }

        var window = new MainWindow(settings, null, new GameUpdateService());
        app.MainWindow = window;
        // Switched only after MainWindow is assigned, so closing that window now ends the app.
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        app.Run(window);
    }
}
