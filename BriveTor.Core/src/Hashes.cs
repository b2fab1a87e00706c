using System.Security.Cryptography;

namespace BriveTor;

/// <summary>SHA-256 of files and byte spans, always rendered as lowercase hex.</summary>
public static class Hashes
{
    /// <summary>A one-megabyte buffer, large enough for throughput.</summary>
    private const int BufferSize = 1 << 20;

    /// <summary>True only for a well-formed 64-character lowercase SHA-256 hex string.</summary>
    public static bool IsSha256Hex(string text) =>
        text is { Length: 64 } && text.All(c => char.IsAsciiHexDigitLower(c));

    /// <summary>
    /// The SHA-256 of one file as lowercase hex, reporting every block so a caller showing progress need not wait for the whole file.
    /// </summary>
    public static async Task<string> FileSha256Async(string path, Action<long>? onBytes, CancellationToken ct)
    {
        // Fed one block at a time, so a file of any size is hashed with only the one buffer held
        // in memory.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        // Reused across every read; only the first count bytes of each read are fresh, which is
        // why AppendData takes a length.
        var buffer = new byte[BufferSize];
        int count;
        while ((count = await stream.ReadAsync(buffer, ct)) > 0)
        {
            hash.AppendData(buffer, 0, count);
            // Reports the bytes of this block, not a running total, so a progress bar must add
            // them up.
            onBytes?.Invoke(count);
        }
        // GetHashAndReset leaves the hash ready for reuse, though it is disposed straight after.
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>The SHA-256 of a byte span as lowercase hex.</summary>
    public static string Sha256(ReadOnlySpan<byte> data) =>
        Convert.ToHexStringLower(SHA256.HashData(data));
}
