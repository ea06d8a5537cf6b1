/*
 * Watches a NetMQ socket through a NetMQMonitor running on its own thread, and passes connect,
 * disconnect and connect-retry events on as SocketEventHandler calls. Start builds and launches a
 * fresh monitor each time. Dispose stops the monitor, waits for its thread and frees it, after
 * which Start may be called again.
 */
using NetMQ;
using NetMQ.Monitoring;
using System;
using System.Threading;

namespace ZenviVio.RepoClient
{
    public class SocketMonitor : ISocketMonitor, IDisposable
    {
        NetMQSocket _socket;
        string _endpoint;
        NetMQMonitor? _monitor = null;
        Thread? _monitorThread = null;
        /// <summary>
        /// Counts calls to Start. The first start uses the endpoint as given. The second sees 1,
        /// increments to 2 and appends it, giving the endpoint followed by "2".
        /// </summary>
        int _starts = 0;

        public SocketMonitor(NetMQSocket socket, string endpoint)
        {
            _socket = socket;
            _endpoint = endpoint;
        }

        public ISocketMonitor Start()
        {
            // The socket keeps the endpoint of an earlier start bound, so a start after Dispose
            // binds the next one.
            _monitor = new NetMQMonitor(_socket, _starts++ == 0 ? _endpoint : _endpoint + _starts, SocketEvents.All);
            // Clearing the flag lets a later Dispose tear down this new monitor even after an
            // earlier one was disposed.
            disposedValue = false;
            _monitor.Timeout = TimeSpan.FromSeconds(1);
            _monitor.Connected += (s, e) => SocketEventHandler?.Invoke(ISocketMonitor.SocketEvent.Connected);
            _monitor.Disconnected += (s, e) => SocketEventHandler?.Invoke(ISocketMonitor.SocketEvent.Disconnected);
            _monitor.ConnectRetried += (s, e) => SocketEventHandler?.Invoke(ISocketMonitor.SocketEvent.ConnectRetried);

            // The monitor's Start runs its event loop until stopped, so it is kept off the
            // caller's thread.
            _monitorThread = new Thread(_monitor.Start);
            _monitorThread.Start();

            return this;
        }

        public event ISocketMonitor.SocketEventDelegate? SocketEventHandler;

        #region IDisposable Support

        bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (_monitor?.IsRunning ?? false)
                    System.Threading.Tasks.Task.Run(() => { _monitor.Stop(); });

                // Wait 1 second before freeing monitor resources.
                Thread.Sleep(1000);

                // Wait 5 more seconds for "good practices".
                if (_monitorThread != null)
                {
                    _monitorThread.Join(5000);
                    // A thread still alive after the five-second join is interrupted, and the
                    // monitor is disposed in either case.
                    if (_monitorThread.IsAlive)
                        _monitorThread.Interrupt();

                    _monitorThread = null;
                }
                _monitor?.Dispose();

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
