// Stand-in for the MonoTorrent library (no network): peer connection contracts, factories and a plain TCP peer
// connection/listener. The stand-in engine never opens them itself; they only work when a caller starts them.
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using MonoTorrent.Connections;
using MonoTorrent.Connections.Peer;
using MonoTorrent.PiecePicking;

namespace MonoTorrent
{
    /// <summary>
    /// This is a plain Task wrapper, and a null task awaits as already completed; MonoTorrent's
    /// ReusableTask is a pooled awaitable rather than a wrapped Task.
    /// </summary>
    public readonly struct ReusableTask(Task? task)
    {
        public TaskAwaiter GetAwaiter() => (task ?? Task.CompletedTask).GetAwaiter();
    }

    public readonly struct ReusableTask<T>(Task<T> task)
    {
        public TaskAwaiter<T> GetAwaiter() => task.GetAwaiter();
    }

    public sealed class Factories
    {
        private readonly IReadOnlyDictionary<string, Func<Uri, IPeerConnection?>> _connectionCreators;
        private readonly Func<IPEndPoint, IPeerConnectionListener> _listenerCreator;

        private Factories(IReadOnlyDictionary<string, Func<Uri, IPeerConnection?>> connectionCreators, Func<IPEndPoint, IPeerConnectionListener> listenerCreator)
        {
            _connectionCreators = connectionCreators;
            _listenerCreator = listenerCreator;
        }

        public static Factories Default { get; } = new(
            new Dictionary<string, Func<Uri, IPeerConnection?>> { ["ipv4"] = uri => new SocketPeerConnection(uri, null), ["ipv6"] = uri => new SocketPeerConnection(uri, null) },
            endPoint => new SocketPeerConnectionListener(endPoint));

        public Factories WithPeerConnectionCreator(string scheme, Func<Uri, IPeerConnection?> creator)
            => new(new Dictionary<string, Func<Uri, IPeerConnection?>>(_connectionCreators) { [scheme] = creator }, _listenerCreator);

        public Factories WithPeerConnectionListenerCreator(Func<IPEndPoint, IPeerConnectionListener> creator) => new(_connectionCreators, creator);

        public IPeerConnection? CreatePeerConnection(Uri uri) => _connectionCreators.TryGetValue(uri.Scheme, out var creator) ? creator(uri) : null;

        public IPeerConnectionListener CreatePeerConnectionListener(IPEndPoint endPoint) => _listenerCreator(endPoint);

        public IPieceRequester CreatePieceRequester() => new PieceRequester(false);

        public IPieceRequester CreateStreamingPieceRequester() => new PieceRequester(true);
    }
}

namespace MonoTorrent.PiecePicking
{
    public interface IPieceRequester
    {
        bool Sequential { get; }
    }

    internal sealed record PieceRequester(bool Sequential) : IPieceRequester;
}

namespace MonoTorrent.Connections
{
    public enum ListenerStatus { NotListening, Listening, PortNotFree }

    public enum EncryptionType { PlainText, RC4Header, RC4Full }
}

namespace MonoTorrent.Connections.Peer
{
    public interface IPeerConnection : IDisposable
    {
        ReadOnlyMemory<byte> AddressBytes { get; }
        bool CanReconnect { get; }
        bool Disposed { get; }
        IPEndPoint? EndPoint { get; }
        bool IsIncoming { get; }
        Uri Uri { get; }
        ReusableTask ConnectAsync();
        ReusableTask<int> ReceiveAsync(Memory<byte> buffer);
        ReusableTask<int> SendAsync(Memory<byte> buffer);
    }

    public interface IPeerConnectionListener
    {
        event EventHandler<PeerConnectionEventArgs>? ConnectionReceived;
        event EventHandler<EventArgs>? StatusChanged;
        IPEndPoint LocalEndPoint { get; }
        IPEndPoint PreferredLocalEndPoint { get; }
        ListenerStatus Status { get; }
        void Start();
        void Stop();
    }

    public sealed class PeerConnectionEventArgs(IPeerConnection connection) : EventArgs
    {
        public IPeerConnection Connection => connection;
    }

    internal sealed class SocketPeerConnection : IPeerConnection
    {
        private readonly Socket _socket;

        public SocketPeerConnection(Uri uri, Socket? accepted)
        {
            Uri = uri;
            IsIncoming = accepted != null;
            _socket = accepted ?? new Socket(SocketType.Stream, ProtocolType.Tcp);
            EndPoint = accepted?.RemoteEndPoint as IPEndPoint ?? (IPAddress.TryParse(uri.Host, out IPAddress? ip) ? new IPEndPoint(ip, uri.Port) : null);
        }

        public ReadOnlyMemory<byte> AddressBytes => EndPoint?.Address.GetAddressBytes() ?? ReadOnlyMemory<byte>.Empty;
        public bool CanReconnect => !IsIncoming;
        public bool Disposed { get; private set; }
        public IPEndPoint? EndPoint { get; }
        public bool IsIncoming { get; }
        public Uri Uri { get; }

        public ReusableTask ConnectAsync() => new(_socket.ConnectAsync(Uri.Host, Uri.Port));
        public ReusableTask<int> ReceiveAsync(Memory<byte> buffer) => new(_socket.ReceiveAsync(buffer).AsTask());
        public ReusableTask<int> SendAsync(Memory<byte> buffer) => new(_socket.SendAsync(buffer).AsTask());

        public void Dispose()
        {
            Disposed = true;
            _socket.Dispose();
        }
    }

    internal sealed class SocketPeerConnectionListener(IPEndPoint preferred) : IPeerConnectionListener
    {
        private TcpListener? _listener;

        public event EventHandler<PeerConnectionEventArgs>? ConnectionReceived;
        public event EventHandler<EventArgs>? StatusChanged;

        public IPEndPoint LocalEndPoint => _listener?.LocalEndpoint as IPEndPoint ?? preferred;
        public IPEndPoint PreferredLocalEndPoint => preferred;
        public ListenerStatus Status { get; private set; }

        public void Start()
        {
            if (_listener != null) return;
            var listener = new TcpListener(preferred);
            try { listener.Start(); }
            catch (SocketException) { SetStatus(ListenerStatus.PortNotFree); return; }
            _listener = listener;
            SetStatus(ListenerStatus.Listening);
            _ = AcceptLoopAsync(listener);
        }

        public void Stop()
        {
            _listener?.Stop();
            _listener = null;
            SetStatus(ListenerStatus.NotListening);
        }

        private async Task AcceptLoopAsync(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    Socket socket = await listener.AcceptSocketAsync().ConfigureAwait(false);
                    var remote = (IPEndPoint)socket.RemoteEndPoint!;
                    string scheme = remote.AddressFamily == AddressFamily.InterNetworkV6 ? "ipv6" : "ipv4";
                    ConnectionReceived?.Invoke(this, new PeerConnectionEventArgs(new SocketPeerConnection(new Uri($"{scheme}://{remote}"), socket)));
                }
            }
            catch (Exception) when (_listener != listener) { }
        }

        private void SetStatus(ListenerStatus status)
        {
            Status = status;
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
