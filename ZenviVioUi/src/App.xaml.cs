/*
 * On startup the app loads the configuration, may launch the service's executable, shows the tray
 * icon and starts a 250 ms dispatcher timer. Each tick tries to connect while the context says the
 * repository is not started, then passes the tick on to the context. A successful connection wires
 * the client's change and socket events into the context, connects, hands the client over and
 * reloads providers, readers and cards. On exit the timer stops before the client is disconnected
 * and disposed.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using H.NotifyIcon;
using NLog;
using ZenviVio.Configuration;
using ZenviVio.RepoClient;

namespace ZenviVioUi
{
    /// <summary>
    /// The start: the context, the tray icon and the timer that joins the repository service once
    /// its run.toml appears and then drives ZenviVioContext.OnTimer.
    /// </summary>
    public partial class App : Application
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private ZenviVioContext _ctx;
        private TaskbarIcon _trayIcon;
        private DispatcherTimer _timer;
        /// <summary>
        /// Stays null until a run file leads to a connection; the null-conditional calls in OnExit
        /// allow for that.
        /// </summary>
        private RpcRepoClient? _client;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            _ctx = new ZenviVioContext();
            // The configuration must be loaded before Autostart is read, and before
            // StartRepository uses RepoPath and RepoFile.
            _ctx.AppConfig.Load();
            if (_ctx.AppConfig.Autostart)
            {
                StartRepository();
            }

            _trayIcon = (TaskbarIcon)FindResource("TrayIcon");
            _trayIcon.DataContext = _ctx.MainModel;
            _trayIcon.ForceCreate(false);

            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _timer.Tick += Timer_Tick;
            _timer.Start();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _timer?.Stop();
            _client?.Disconnect();
            _client?.Dispose();
            _trayIcon?.Dispose();
            base.OnExit(e);
        }

        private void StartRepository()
        {
            try
            {
                var path = Path.Combine(_ctx.AppConfig.RepoPath, _ctx.AppConfig.RepoFile);
                // With UseShellExecute false, the file is started directly as a program, using the
                // service folder as its working directory.
                Process.Start(new ProcessStartInfo(path) { WorkingDirectory = _ctx.AppConfig.RepoPath, UseShellExecute = false });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unable to start the repository service!");
            }
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            // Until a connection succeeds, this retries on every tick, about four times a second.
            if (!_ctx.IsRepositoryStarted())
            {
                ConnectRepository();
            }
            // OnTimer runs on every tick, whether or not a connection exists.
            _ctx.OnTimer();
        }

        /// <summary>
        /// Joins the service whose run.toml is present; a stale file (its process is gone) is
        /// deleted, and a file caught mid-write is tried again on the next tick.
        /// </summary>
        private void ConnectRepository()
        {
            var repoConfig = new RepoConfig();
            try
            {
                if (!repoConfig.Exists)
                {
                    return;
                }
                repoConfig.Load();
                // The pid comes from run.toml. A file whose process is gone is removed, so later
                // ticks wait until a new file is written.
                if (!IsRunning(repoConfig.Pid))
                {
                    repoConfig.Delete();
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any failure here, such as a file still being written, leaves _client unset and
                // the started flag false, so the next tick tries again.
                Logger.Debug(ex, "The repository's run file is not ready yet.");
                return;
            }

            _client = new RpcRepoClient();
            _client.Initialize(repoConfig.TcpRpcAddress, repoConfig.TcpBroadcastAddress);
            // Both handlers are attached before Connect, so they are in place for any event it
            // raises.
            _client.SubscriberHandler += _ctx.OnRepositoryChange;
            _client.RpcMonitor.SocketEventHandler += ev => _ctx.SetConnected(ev == ISocketMonitor.SocketEvent.Connected);
            _client.Connect();
            _ctx.SetRepoClient(_client);
            // Once this flag is set, Timer_Tick stops calling ConnectRepository.
            _ctx.SetRepositoryStarted(true);
            _ctx.ReloadProviders();
            _ctx.ReloadReaders();
            _ctx.MainModel.UpdateCards();
        }

        private static bool IsRunning(long pid)
        {
            try
            {
                // The pid is stored as a long and cast to int. GetProcessById throws
                // ArgumentException when no process has that id, and that case counts as not
                // running.
                return !Process.GetProcessById((int)pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
