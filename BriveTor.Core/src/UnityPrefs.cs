using System.Globalization;
using System.Text;

namespace BriveTor;

/// <summary>Unity PlayerPrefs: the value name a key is stored under, and the data bytes of a text.</summary>
public static class UnityPrefs
{
    /// <summary>
    /// djb2-style hash over UTF-8 bytes: start at 5381, each byte multiplies by 33 then XORs. Wraps
    /// on overflow by design.
    /// </summary>
    public static uint Hash(string key)
    {
        unchecked
        {
            uint hash = 5381u;

            foreach (var b in Encoding.UTF8.GetBytes(key))
                hash = hash * 33 ^ b;

            return hash;
        }
    }

    /// <summary>
    /// Stored value names carry the key's hash, e.g. "er.fps" becomes "er.fps_h" followed by the
    /// decimal hash.
    /// </summary>
    public static string ValueName(string key) => key + "_h" + Hash(key).ToString(CultureInfo.InvariantCulture);

    public static byte[] EncodeString(string value)
    {
        var utf8 = Encoding.UTF8.GetBytes(value);
        // One extra byte holds the trailing NUL terminator that stored strings carry.
        var data = new byte[utf8.Length + 1];
        utf8.CopyTo(data.AsSpan());
        data[utf8.Length] = 0;
        return data;
    }

    /// Decodes stored string data, dropping unity's trailing NUL.
    public static string? DecodeString(byte[]? data) =>
        data is null ? null : Encoding.UTF8.GetString(data).TrimEnd('\0');
}
