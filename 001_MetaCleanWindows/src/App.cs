/*
 * Starts the WPF app in one of two ways. With /RegisterExplorerMenu it sends the log to the local
 * app data folder, refreshes the Explorer menu, ignores any failure and quits. Otherwise it reads
 * file paths from the arguments, and a second copy hands them to the first copy and quits. The
 * first copy, or one whose hand-off failed, shows MainWindow, listens for forwarded paths and then
 * opens its own.
 */
using System.IO;
using System.Windows;
using MetaClean.Core;

namespace MetaClean.Windows;

public partial class App : Application
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    private SingleInstance? _instance;

    protected override void OnStartup(StartupEventArgs e)
    {
        if (e.Args.Any(argument => string.Equals(
                argument,
                "/RegisterExplorerMenu",
                StringComparison.OrdinalIgnoreCase)))
        {
            ToolLog.Path = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "MetaClean",
                "Logs",
                "metaclean.log");

            try
            {
                ExplorerMenu.Refresh(notifyShell: true);
            }
            catch (Exception)
            {
            }

            Shutdown();
            return;
        }

        var paths = SingleInstance.FilesFromArguments(e.Args);
        _instance = new SingleInstance(null);
        if (!_instance.IsFirst)
        {
            // Passing -1 lets any process take the foreground, so the running copy can bring its
            // window to the front.
            AllowSetForegroundWindow(-1);
            // A running copy that never answers leaves this copy to open the files itself.
            if (_instance.Send(paths, TimeSpan.FromSeconds(20)))
            {
                _instance.Dispose();
                _instance = null;
                Shutdown();
                return;
            }
        }

        base.OnStartup(e);
        var window = new MainWindow();
        MainWindow = window;
        // A copy whose hand-off failed is not first, so it opens files but does not listen.
        if (_instance.IsFirst)
            _instance.Listen(incoming => window.Dispatcher.BeginInvoke(() => window.ReceiveFiles(incoming)));
        window.Show();

        if (paths.Length > 0)
        {
            window.ReceiveFiles(paths);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _instance?.Dispose();
        base.OnExit(e);
    }
}
