/*
 * Wraps the torrent library's default peer connection factories so that each peer is checked
 * against a replaceable IP filter before any handshake. Outbound connections are checked when
 * ConnectAsync runs, and inbound ones when the inner listener reports them. Blocked connections
 * are disposed. Allowed connections are recorded per remote address as weak references, so
 * DisconnectIp can later close the ones still alive after a newer policy arrives. The matcher and
 * the address map are shared by both wrappers and may be used from several threads. Filtering
 * covers only connections made through the factories that BuildFactories returns.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Synolin.Torrent.Core.Domain.Services;
using MonoTorrent;
using MonoTorrent.Connections;
using MonoTorrent.Connections.Peer;

namespace Synolin.Torrent.Core.Infrastructure.Engine;

/// <summary>
/// Chan peer theo danh sách IP/dải IP trước outbound/inbound handshake.
/// Lưu weak-reference theo IP để đóng ngay khi policy mới đến sau khi đã kết nối.
/// </summary>
public sealed class IpFilteredConnectionController
{
    /// <summary>
    /// Volatile so that a matcher swapped in by UpdateMatcher is seen by connection checks on other
    /// threads without a lock.
    /// </summary>
    private volatile IpFilterMatcher _matcher = IpFilterMatcher.Empty;
    /// <summary>
    /// Keys are EndPoint.Address.ToString() values, compared ordinally, and each bag can hold
    /// several connections from one address. Weak references keep this map from holding connections
    /// alive.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentBag<WeakReference<IPeerConnection>>> _activeByIp = new(StringComparer.Ordinal);

    public int BlockedRangeCount => _matcher.RuleCount;

    public void UpdateMatcher(IpFilterMatcher matcher)
    {
        // Null falls back to Empty. New rules affect only later checks, so existing connections
        // stay open until DisconnectIp is called.
        _matcher = matcher ?? IpFilterMatcher.Empty;
    }

    public void DisconnectIp(string ipAddress)
    {
        if (string.IsNullOrWhiteSpace(ipAddress))
        {
            return;
        }

        // The trimmed input must equal the stored key exactly. Removing the whole entry means
        // later connections from this address start a fresh bag.
        if (!_activeByIp.TryRemove(ipAddress.Trim(), out var connections))
        {
            return;
        }

        while (connections.TryTake(out var weak))
        {
            // Entries whose target was collected or already disposed are simply dropped. Dispose
            // errors are swallowed so the rest still get closed.
            if (weak.TryGetTarget(out var connection) && !connection.Disposed)
            {
                try { connection.Dispose(); } catch { }
            }
        }
    }

    public Factories BuildFactories()
    {
        var defaults = MonoTorrent.Factories.Default;

        // Wrappers call the captured default factories, which keeps them from recursing into these
        // filtered creators.
        return defaults
            .WithPeerConnectionCreator("ipv4", uri => WrapOutbound(defaults, uri))
            .WithPeerConnectionCreator("ipv6", uri => WrapOutbound(defaults, uri))
            .WithPeerConnectionListenerCreator(endpoint =>
                new FilteredPeerConnectionListener(defaults.CreatePeerConnectionListener(endpoint), this));
    }

    internal bool IsBlockedHostOrAddress(string? host, IPAddress? ip)
    {
        // A connection is blocked if either the parsed address or the host string matches. A null
        // address or blank host skips only that half of the check.
        return (ip is not null && _matcher.IsBlocked(ip))
            || (!string.IsNullOrWhiteSpace(host) && _matcher.IsBlocked(host));
    }

    internal void TrackConnection(IPeerConnection connection)
    {
        var address = connection.EndPoint?.Address?.ToString();
        // A connection without an endpoint address is not tracked, so DisconnectIp cannot reach
        // it.
        if (string.IsNullOrWhiteSpace(address))
        {
            return;
        }

        var bag = _activeByIp.GetOrAdd(address, static _ => []);
        bag.Add(new WeakReference<IPeerConnection>(connection));
    }

    private IPeerConnection WrapOutbound(MonoTorrent.Factories defaults, Uri uri)
    {
        var inner = defaults.CreatePeerConnection(uri)
            ?? throw new InvalidOperationException($"Không thể tạo kết nối peer cho {uri}.");
        return new FilteredOutboundPeerConnection(inner, uri, this);
    }

    private sealed class FilteredOutboundPeerConnection(IPeerConnection inner, Uri uri, IpFilteredConnectionController controller) : IPeerConnection
    {
        public ReadOnlyMemory<byte> AddressBytes => inner.AddressBytes;
        public bool CanReconnect => inner.CanReconnect;
        public bool Disposed => inner.Disposed;
        public IPEndPoint? EndPoint => inner.EndPoint;
        public bool IsIncoming => inner.IsIncoming;
        public Uri Uri => inner.Uri;

        public ReusableTask ConnectAsync()
        {
            // The check runs at connect time rather than at creation, so a matcher updated in
            // between still applies.
            if (controller.IsBlockedHostOrAddress(uri.Host, inner.EndPoint?.Address))
            {
                inner.Dispose();
                // The caller sees the refusal as an AccessDenied socket error after the inner
                // connection has been disposed.
                throw new SocketException((int)SocketError.AccessDenied);
            }

            // The inner connection is tracked before connecting. Since the wrapper forwards
            // Dispose and Disposed, disposing the inner connection also ends the wrapper.
            controller.TrackConnection(inner);
            return inner.ConnectAsync();
        }

        public ReusableTask<int> ReceiveAsync(Memory<byte> buffer) => inner.ReceiveAsync(buffer);

        public ReusableTask<int> SendAsync(Memory<byte> buffer) => inner.SendAsync(buffer);

        public void Dispose() => inner.Dispose();
    }

    private sealed class FilteredPeerConnectionListener : IPeerConnectionListener
    {
        private readonly IPeerConnectionListener _inner;
        private readonly IpFilteredConnectionController _controller;

        public FilteredPeerConnectionListener(IPeerConnectionListener inner, IpFilteredConnectionController controller)
        {
            _inner = inner;
            _controller = controller;
            // Events from the inner listener are re-raised with this listener as sender, and
            // received connections are filtered first.
            _inner.ConnectionReceived += OnInnerConnectionReceived;
            _inner.StatusChanged += OnInnerStatusChanged;
        }

        public event EventHandler<PeerConnectionEventArgs>? ConnectionReceived;
        public event EventHandler<EventArgs>? StatusChanged;

        public IPEndPoint LocalEndPoint => _inner.LocalEndPoint;
        public IPEndPoint PreferredLocalEndPoint => _inner.PreferredLocalEndPoint;
        public ListenerStatus Status => _inner.Status;

        private void OnInnerConnectionReceived(object? sender, PeerConnectionEventArgs e)
        {
            if (_controller.IsBlockedHostOrAddress(e.Connection.Uri?.Host, e.Connection.EndPoint?.Address))
            {
                // A blocked inbound connection is disposed and never forwarded, so
                // ConnectionReceived subscribers do not see it.
                try { e.Connection.Dispose(); } catch { }
                return;
            }

            _controller.TrackConnection(e.Connection);
            ConnectionReceived?.Invoke(this, e);
        }

        private void OnInnerStatusChanged(object? sender, EventArgs e) => StatusChanged?.Invoke(this, e);
        public void Start() => _inner.Start();
        public void Stop() => _inner.Stop();
    }
}
