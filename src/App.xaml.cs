using System.IO;
using System.Windows;

namespace MassResize;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args is not ["--self-test", var folder])
        {
            new MainWindow().Show();
            return;
        }
        // The self-test opens and closes several windows; closing the last one must not end the
        // program mid-run.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            await SelfTest.Run(folder);
            Shutdown(0);
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(folder, "results.txt"), "FAIL: " + ex);
            Shutdown(1);
        }
    }
}
