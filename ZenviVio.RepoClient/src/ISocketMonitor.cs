/*
 * The contract for a socket watcher that, once started, raises Connected, Disconnected and
 * ConnectRetried events to its subscribers.
 */
namespace ZenviVio.RepoClient
{
    public interface ISocketMonitor
    {
        public enum SocketEvent
        {
            Connected,
            Disconnected,
            ConnectRetried
        }

        public delegate void SocketEventDelegate(SocketEvent e);

        public event SocketEventDelegate SocketEventHandler;

        public ISocketMonitor Start();
    }
}
