// Stand-in for the MonoTorrent library (no network): .torrent metadata, info-hashes, magnet links, priorities, bitfields.
using System.Security.Cryptography;
using System.Text;

namespace MonoTorrent;

public enum Priority { DoNotDownload, Lowest, Low, Normal, High, Highest, Immediate }

public sealed class InfoHash(byte[] hash)
{
    public ReadOnlyMemory<byte> Span => hash;
    public string ToHex() => Convert.ToHexString(hash);
}

public sealed class InfoHashes(InfoHash v1)
{
    public InfoHash V1OrV2 => v1;
}

public sealed class BitField(int length)
{
    private readonly bool[] _bits = new bool[length];
    public int Length => _bits.Length;
    public int TrueCount => _bits.Count(b => b);
    public bool this[int index] { get => _bits[index]; internal set => _bits[index] = value; }
    public double PercentComplete => Length == 0 ? 0 : TrueCount * 100.0 / Length;

    internal BitField Slice(int start, int end)
    {
        var slice = new BitField(Math.Max(0, end - start + 1));
        for (int i = 0; i < slice.Length; i++) slice[i] = _bits[start + i];
        return slice;
    }
}

public interface ITorrentFile
{
    string Path { get; }
    long Length { get; }
}

internal sealed class TorrentFile(string path, long length, long offset, int pieceLength) : ITorrentFile
{
    public string Path => path;
    public long Length => length;
    public long Offset => offset;
    public int StartPieceIndex => (int)(offset / pieceLength);
    public int EndPieceIndex => length == 0 ? StartPieceIndex - 1 : (int)((offset + length - 1) / pieceLength);
}

public sealed class Torrent
{
    private Torrent() { }

    public string Name { get; private set; } = "";
    public IList<ITorrentFile> Files { get; private set; } = [];
    public InfoHashes InfoHashes { get; private set; } = null!;
    public IList<IList<string>> AnnounceUrls { get; } = new List<IList<string>>();
    public IList<Uri> HttpSeeds { get; } = new List<Uri>();
    public long Size => Files.Sum(f => f.Length);
    public bool IsPrivate { get; private set; }
    public int PieceLength { get; private set; }
    internal byte[] PieceHashes { get; private set; } = [];
    internal int PieceCount => PieceHashes.Length / 20;
    internal bool IsMultiFile { get; private set; }

    public static async Task<Torrent> LoadAsync(string path) => Load(await File.ReadAllBytesAsync(path).ConfigureAwait(false));

    internal static Torrent Load(byte[] data)
    {
        var reader = new BEncodedReader(data);
        var root = (Dictionary<string, object>)reader.Read();
        var info = (Dictionary<string, object>)root["info"];
        // The info-hash is SHA-1 over the byte range the reader marks as the info dictionary, so
        // only a v1 hash exists; MonoTorrent also loads BitTorrent v2 and hybrid torrents with
        // SHA-256 hashes, and exposes comment, created by and creation date, which this stub
        // drops.
        var torrent = new Torrent
        {
            Name = Text(info["name"]),
            PieceLength = (int)(long)info["piece length"],
            PieceHashes = (byte[])info["pieces"],
            IsPrivate = info.TryGetValue("private", out object? p) && p is long and 1,
            InfoHashes = new InfoHashes(new InfoHash(SHA1.HashData(data.AsSpan(reader.Info.Start, reader.Info.End - reader.Info.Start))))
        };

        var files = new List<ITorrentFile>();
        if (info.TryGetValue("files", out object? list))
        {
            torrent.IsMultiFile = true;
            long offset = 0;
            foreach (Dictionary<string, object> f in (List<object>)list)
            {
                long length = (long)f["length"];
                string relative = Path.Combine(((List<object>)f["path"]).Select(Text).ToArray());
                files.Add(new TorrentFile(relative, length, offset, torrent.PieceLength));
                offset += length;
            }
        }
        else
        {
            files.Add(new TorrentFile(torrent.Name, (long)info["length"], 0, torrent.PieceLength));
        }
        torrent.Files = files;

        if (root.TryGetValue("announce-list", out object? tiers))
        {
            foreach (List<object> tier in (List<object>)tiers)
                torrent.AnnounceUrls.Add(tier.Select(Text).ToList());
        }
        else if (root.TryGetValue("announce", out object? announce))
        {
            torrent.AnnounceUrls.Add(new List<string> { Text(announce) });
        }

        if (root.TryGetValue("url-list", out object? seeds))
        {
            foreach (object seed in seeds as List<object> ?? [seeds])
                if (Uri.TryCreate(Text(seed), UriKind.Absolute, out Uri? uri)) torrent.HttpSeeds.Add(uri);
        }
        return torrent;
    }

    private static string Text(object value) => Encoding.UTF8.GetString((byte[])value);
}

public sealed class MagnetLink
{
    public MagnetLink(InfoHashes infoHashes, string? name = null, IList<string>? announceUrls = null, IEnumerable<string>? webSeeds = null, long? size = null)
    {
        InfoHashes = infoHashes;
        Name = name;
        AnnounceUrls = announceUrls ?? new List<string>();
        Webseeds = webSeeds?.ToList() ?? [];
        Size = size;
    }

    public InfoHashes InfoHashes { get; }
    public string? Name { get; }
    public IList<string> AnnounceUrls { get; }
    public IList<string> Webseeds { get; }
    public long? Size { get; }

    /// <summary>Reads xt=urn:btih (40 hex or 32 base32 characters), dn, tr, ws and xl.</summary>
    public static MagnetLink Parse(string uri)
    {
        // Only urn:btih hashes are read here; MonoTorrent's parser also accepts v2 urn:btmh
        // hashes.
        if (!uri.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase)) throw new FormatException("Not a magnet link.");
        InfoHash? hash = null;
        string? name = null;
        long? size = null;
        var trackers = new List<string>();
        var seeds = new List<string>();
        foreach (string part in uri[8..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            if (eq < 0) continue;
            string key = part[..eq].ToLowerInvariant();
            string value = Uri.UnescapeDataString(part[(eq + 1)..].Replace('+', ' '));
            if (key == "xt" && value.StartsWith("urn:btih:", StringComparison.OrdinalIgnoreCase))
            {
                string h = value[9..];
                hash = new InfoHash(h.Length == 40 ? Convert.FromHexString(h) : h.Length == 32 ? FromBase32(h) : throw new FormatException("Invalid info-hash."));
            }
            else if (key == "dn") name = value;
            else if (key == "tr") trackers.Add(value);
            else if (key == "ws") seeds.Add(value);
            else if (key == "xl" && long.TryParse(value, out long xl)) size = xl;
        }
        return new MagnetLink(new InfoHashes(hash ?? throw new FormatException("Magnet link has no BitTorrent info-hash.")), name, trackers, seeds, size);
    }

    public static bool TryParse(string uri, out MagnetLink? magnet)
    {
        try { magnet = Parse(uri); return true; }
        catch (FormatException) { magnet = null; return false; }
    }

    public string ToV1String()
    {
        var sb = new StringBuilder("magnet:?xt=urn:btih:").Append(InfoHashes.V1OrV2.ToHex());
        if (!string.IsNullOrEmpty(Name)) sb.Append("&dn=").Append(Uri.EscapeDataString(Name));
        foreach (string tr in AnnounceUrls) sb.Append("&tr=").Append(Uri.EscapeDataString(tr));
        foreach (string ws in Webseeds) sb.Append("&ws=").Append(Uri.EscapeDataString(ws));
        if (Size.HasValue) sb.Append("&xl=").Append(Size.Value);
        return sb.ToString();
    }

    private static byte[] FromBase32(string text)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bytes = new byte[20];
        int buffer = 0, bits = 0, index = 0;
        foreach (char c in text.ToUpperInvariant())
        {
            int v = alphabet.IndexOf(c);
            if (v < 0) throw new FormatException("Invalid base32 info-hash.");
            buffer = (buffer << 5) | v;
            bits += 5;
            if (bits >= 8) { bytes[index++] = (byte)(buffer >> (bits - 8)); bits -= 8; }
        }
        return bytes;
    }
}
