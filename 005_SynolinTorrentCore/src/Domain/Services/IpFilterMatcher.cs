using System.Net;
using System.Net.Sockets;

namespace Synolin.Torrent.Core.Domain.Services;

/// <summary>
/// Blocked address ranges from the settings' rules and filter file. A rule line is an address, a
/// CIDR block ("10.0.0.0/8"), a "first - last" range, an eMule .dat line ("first - last , level ,
/// name") or a PeerGuardian .p2p line ("name:first-last"); blank lines and lines starting with #
/// or // are skipped, as are lines that hold no valid range.
/// </summary>
public sealed class IpFilterMatcher
{
    private readonly List<(bool IsV6, UInt128 First, UInt128 Last)> _ranges;

    private IpFilterMatcher(List<(bool, UInt128, UInt128)> ranges) => _ranges = ranges;

    public static IpFilterMatcher Empty { get; } = new([]);

    public int RuleCount => _ranges.Count;

    /// <summary>A filter file that does not exist adds no rules.</summary>
    public static IpFilterMatcher Parse(string? rawRules, string? filterFilePath)
    {
        IEnumerable<string> lines = (rawRules ?? string.Empty).Split('\n');
        if (!string.IsNullOrWhiteSpace(filterFilePath) && File.Exists(filterFilePath))
            lines = lines.Concat(File.ReadLines(filterFilePath));

        var ranges = new List<(bool, UInt128, UInt128)>();
        foreach (string raw in lines)
        {
            if (TryParseRule(raw.Trim(), out var range)) ranges.Add(range);
        }

        return new IpFilterMatcher(ranges);
    }

    public bool IsBlocked(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        bool isV6 = address.AddressFamily == AddressFamily.InterNetworkV6;
        UInt128 value = ToNumber(address);
        return _ranges.Any(r => r.IsV6 == isV6 && value >= r.First && value <= r.Last);
    }

    /// <summary>Host text that is not an IP address is never blocked.</summary>
    public bool IsBlocked(string host) => TryParseAddress(host.Trim('[', ']'), out IPAddress? address) && IsBlocked(address);

    private static bool TryParseRule(string line, out (bool, UInt128, UInt128) range)
    {
        range = default;
        if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("//", StringComparison.Ordinal)) return false;

        // .p2p lines put a name and a colon before the range; IPv6 text has colons too, so the
        // name is cut off only when what follows it holds a dot.
        int colon = line.LastIndexOf(':');
        if (colon > 0 && line.IndexOf('.', colon) > 0) line = line[(colon + 1)..];
        line = line.Split(',')[0].Trim();

        int slash = line.IndexOf('/');
        if (slash > 0)
        {
            if (!TryParseAddress(line[..slash], out IPAddress? network) || !int.TryParse(line[(slash + 1)..], out int prefix)) return false;
            bool v6 = network.AddressFamily == AddressFamily.InterNetworkV6;
            int bits = v6 ? 128 : 32;
            if (prefix < 0 || prefix > bits) return false;
            UInt128 hostMask = prefix == 0 ? (v6 ? UInt128.MaxValue : uint.MaxValue) : (UInt128.One << (bits - prefix)) - 1;
            UInt128 first = ToNumber(network) & ~hostMask;
            range = (v6, first, first | hostMask);
            return true;
        }

        string[] parts = line.Split('-', 2, StringSplitOptions.TrimEntries);
        if (!TryParseAddress(parts[0], out IPAddress? from)) return false;
        IPAddress? to = from;
        if (parts.Length == 2 && !TryParseAddress(parts[1], out to)) return false;
        if (from.AddressFamily != to!.AddressFamily) return false;
        UInt128 a = ToNumber(from), b = ToNumber(to);
        range = (from.AddressFamily == AddressFamily.InterNetworkV6, UInt128.Min(a, b), UInt128.Max(a, b));
        return true;
    }

    /// <summary>
    /// Dotted IPv4 parts are read as decimal: filter lists pad them with zeros ("001.009.096.105"),
    /// which the system parser would take as octal.
    /// </summary>
    private static bool TryParseAddress(string text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IPAddress? address)
    {
        string[] octets = text.Split('.');
        if (octets.Length == 4 && octets.All(o => o.Length is > 0 and <= 3 && o.All(char.IsAsciiDigit)))
            text = string.Join('.', octets.Select(o => int.Parse(o).ToString()));
        if (!IPAddress.TryParse(text, out address)) return false;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        return true;
    }

    private static UInt128 ToNumber(IPAddress address)
    {
        UInt128 value = 0;
        foreach (byte b in address.GetAddressBytes()) value = (value << 8) | b;
        return value;
    }
}
