// Stand-in for the MonoTorrent library (no network): bencode reading and writing for .torrent files.
using System.Text;

namespace MonoTorrent;

/// <summary>
/// Input is read with no checks here: malformed or truncated data surfaces as framework exceptions
/// such as IndexOutOfRangeException, FormatException or InvalidCastException, where MonoTorrent's
/// decoder throws BEncodingException.
/// </summary>
internal sealed class BEncodedReader(byte[] data)
{
    private int _pos;

    /// <summary>Start and end offsets of the top-level "info" value; its SHA-1 is the info-hash.</summary>
    public (int Start, int End) Info { get; private set; }

    public object Read(int depth = 0)
    {
        byte c = data[_pos];
        if (c == 'i')
        {
            int end = Array.IndexOf(data, (byte)'e', _pos);
            long value = long.Parse(Encoding.ASCII.GetString(data, _pos + 1, end - _pos - 1));
            _pos = end + 1;
            return value;
        }
        if (c == 'l')
        {
            _pos++;
            var list = new List<object>();
            while (data[_pos] != 'e') list.Add(Read(depth + 1));
            _pos++;
            return list;
        }
        if (c == 'd')
        {
            _pos++;
            var dict = new Dictionary<string, object>(StringComparer.Ordinal);
            while (data[_pos] != 'e')
            {
                string key = Encoding.UTF8.GetString((byte[])Read(depth + 1));
                int start = _pos;
                dict[key] = Read(depth + 1);
                if (depth == 0 && key == "info") Info = (start, _pos);
            }
            _pos++;
            return dict;
        }
        int colon = Array.IndexOf(data, (byte)':', _pos);
        int length = int.Parse(Encoding.ASCII.GetString(data, _pos, colon - _pos));
        _pos = colon + 1 + length;
        return data[(colon + 1)..(colon + 1 + length)];
    }
}

internal static class BEncodedWriter
{
    public static byte[] Encode(object value)
    {
        using var ms = new MemoryStream();
        Write(ms, value);
        return ms.ToArray();
    }

    private static void Write(Stream s, object value)
    {
        switch (value)
        {
            case long or int:
                s.Write(Encoding.ASCII.GetBytes($"i{value}e"));
                break;
            case string text:
                Write(s, Encoding.UTF8.GetBytes(text));
                break;
            case byte[] bytes:
                s.Write(Encoding.ASCII.GetBytes($"{bytes.Length}:"));
                s.Write(bytes);
                break;
            case IDictionary<string, object> dict:
                s.WriteByte((byte)'d');
                foreach (var kv in dict.OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    Write(s, kv.Key);
                    Write(s, kv.Value);
                }
                s.WriteByte((byte)'e');
                break;
            case System.Collections.IEnumerable list:
                s.WriteByte((byte)'l');
                foreach (object item in list) Write(s, item);
                s.WriteByte((byte)'e');
                break;
        }
    }
}
