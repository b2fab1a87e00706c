using System.Net;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Net.Http.Headers;

namespace BriveTor;

/// <summary>
/// Reads blobs from the update server.
///
/// Downloads are to a <c>.part</c> file that is trusted only after its length and
/// SHA-256 match the manifest. Downloads resume from that file if the flow
/// is cancelled or the connection drops; a restart simply takes what is there and
/// continues.
/// </summary>
public sealed class BlobDownloader
{
    private readonly HttpClient _http;
    private const int BufferSize = 64 * 1024;

    public BlobDownloader(HttpClient http)
    {
        _http = http;
        StallTimeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// How long the flow may go with no data at all before its connection is
    /// abandoned. A connection can stop delivering without ever closing, and
    /// nothing else reports that.
    /// </summary>
    public TimeSpan StallTimeout { get; init; }

    /// <param name="onBytes">Raw bytes written so far, for progress.</param>
    /// <param name="expectedLength">The blob's exact length, empty or not: the
    /// transport length is not the length that was signed.</param>
    public async Task DownloadAsync(
        Uri uri,
        string partPath,
        long expectedLength,
        Action<long>? onBytes,
        CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(partPath)!);

        // Whatever is already in the part file is kept and the rest is asked for.
        var resume = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;

        // Too large: start again rather than stream a file that cannot match.
        if (resume > expectedLength)
        {
            File.Delete(partPath);

            // Negative progress takes back bytes reported earlier, so a running total matches what
            // is on disk.
            onBytes?.Invoke(-resume);
            resume = 0;
        }

        // A part file of the right length is left for ExtractAsync to verify; nothing is fetched.
        if (resume == expectedLength)
        {
            return;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);

        if (resume > 0)
        {
            request.Headers.Range = new RangeHeaderValue(resume, null);
        }

        // Each wait is bounded by the stall timeout as well as by the caller's token.
        using var link = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Armed before sending, so waiting for the headers is bounded too.
        link.CancelAfter(StallTimeout);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, link.Token);

        // The server has no copy to resume against; take the file again.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            File.Delete(partPath);

            onBytes?.Invoke(-resume);
            // The part file is already gone, so the next attempt starts from zero.
            throw new IOException($"The server refused to resume {uri}; restarting it.");
        }

        response.EnsureSuccessStatusCode();

        // A 200 carries the whole blob even when a range was asked for.
        var continuing = response.StatusCode == HttpStatusCode.PartialContent;

        // Resuming at a place the bytes do not agree with would splice the two
        // together, and the digest check catches that only after all of it.
        if (continuing && response.Content.Headers.ContentRange?.From != resume)
        {
            throw new IOException($"The server resumed {uri} at the wrong offset.");
        }

        if (!continuing && resume > 0)
        {
            // The server ignored the range, so account for the bytes being thrown away.
            onBytes?.Invoke(-resume);
            resume = 0;
        }

        using (var output = new FileStream(
            partPath,
            continuing ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            useAsync: true))
        {
            using var source = await response.Content.ReadAsStreamAsync(link.Token);

            var buffer = new byte[BufferSize];
            var written = resume;

            int read;
            while (true)
            {
                // Restarted for each read, so only a flow that has stopped dead trips it.
                link.CancelAfter(StallTimeout);

                read = await source.ReadAsync(buffer, link.Token);
                if (read == 0)
                {
                    break;
                }

                // Checked before writing, so the part file never exceeds expectedLength: with 1000
                // expected, 900 written and 200 read, it stays at 900.
                if (written + read > expectedLength)
                {
                    throw new IntegrityException($"{uri} is larger than the manifest says.");
                }

                await output.WriteAsync(buffer.AsMemory(0, read), link.Token);

                written += read;
                onBytes?.Invoke(read);
            }
        }

        // A flow that ended early reads as a normal end: it must not be believed.
        var length = new FileInfo(partPath).Length;
        if (length != expectedLength)
        {
            throw new IOException($"{uri} ended after {length} of {expectedLength} bytes.");
        }
    }

    /// <summary>
    /// Turns a downloaded blob into the file it was made from, hashing as it
    /// goes, and accepts it only when the result is what the signed manifest
    /// said: its length and its digest. Otherwise both files are deleted.
    /// </summary>
    public static async Task ExtractAsync(
        string partPath,
        ManifestFile file,
        string targetPath,
        CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long length = 0;

            using var source = new FileStream(
                partPath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);

            // file.Size and file.Sha256 describe the unpacked bytes; the blob length is checked
            // separately during download.
            using Stream input = file.Encoding == "gzip"
                ? new System.IO.Compression.GZipStream(source, System.IO.Compression.CompressionMode.Decompress)
                : source;

            using var output = new FileStream(
                targetPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);

            var buffer = new byte[BufferSize];

            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                length += read;

                // The limit applies to the unpacked output, so a compressed blob can never write
                // more than file.Size.
                if (length > file.Size)
                {
                    // Too large whatever the digest says.
                    throw new IntegrityException($"{file.Path} is larger than the manifest says.");
                }

                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
            }

            // An ordinal comparison, so the manifest digest must be lowercase hex to match.
            var digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();

            if (length != file.Size || digest != file.Sha256)
            {
                throw new IntegrityException($"{file.Path} does not match the signed manifest.");
            }
        }
        catch (InvalidDataException e)
        {
            // gzip that will not unpack is the same as bytes that will not match.
            Discard(partPath, targetPath);
            throw new IntegrityException($"{file.Path} could not be unpacked: {e.Message}");
        }
        catch (IntegrityException)
        {
            // Streams declared inside the try are disposed before a catch runs, so both files can
            // be deleted here.
            Discard(partPath, targetPath);
            throw;
        }
    }

    /// <summary>
    /// Deleting a file that does not exist is not an error, so either path may already be gone.
    /// </summary>
    private static void Discard(params string[] paths)
    {
        foreach (var path in paths)
        {
            File.Delete(path);
        }
    }
}

/// <summary>
/// A download or a cache disagrees with its manifest. Never a warning:
/// the file is wrong and is deleted.
/// </summary>
public sealed class IntegrityException(string message) : Exception(message);
