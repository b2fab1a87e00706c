// STAND-IN for the release server and the game's web API, which can't be had here. Serves the files
// of one folder (a staging folder as ReleasePublisher writes it) over HTTP on 127.0.0.1, answering
// Range requests, and, under /api/, the files of a second folder (the news and status answers).
//   ReleaseServer PORT STAGE_FOLDER [API_FOLDER]
using System.Globalization;
using System.Net;

namespace ReleaseServer;

public sealed class Server(string folder, string? apiFolder) : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>Every request served, as "GET /path" with " bytes=N-" when a range was asked for.</summary>
    public List<string> Requests { get; } = [];

    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: ReleaseServer PORT STAGE_FOLDER [API_FOLDER]");
            return 2;
        }
        using var server = new Server(args[1], args.Length > 2 ? args[2] : null);
        server.Start(int.Parse(args[0], CultureInfo.InvariantCulture), Console.WriteLine);
        Console.WriteLine($"Serving {Path.GetFullPath(args[1])} at http://127.0.0.1:{args[0]}/");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    public void Start(int port, Action<string>? log = null)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        new Thread(() =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context, log));
            }
        }) { IsBackground = true }.Start();
    }

    private void Answer(HttpListenerContext context, Action<string>? log)
    {
        var request = context.Request;
        var response = context.Response;
        var range = request.Headers["Range"];
        var line = request.HttpMethod + " " + request.Url!.AbsolutePath + (range is null ? "" : " " + range);
        lock (Requests) Requests.Add(line);
        try
        {
            var path = Locate(Uri.UnescapeDataString(request.Url.AbsolutePath));
            if (request.HttpMethod != "GET" || path is null || !File.Exists(path))
            {
                response.StatusCode = 404;
                return;
            }
            var length = new FileInfo(path).Length;
            long from = 0, to = length - 1;
            if (range is not null && range.StartsWith("bytes=", StringComparison.Ordinal))
            {
                var parts = range.Substring(6).Split('-');
                from = long.Parse(parts[0], CultureInfo.InvariantCulture);
                if (parts.Length > 1 && parts[1].Length > 0)
                    to = Math.Min(to, long.Parse(parts[1], CultureInfo.InvariantCulture));
                if (from >= length || from > to)
                {
                    response.StatusCode = 416;
                    response.AddHeader("Content-Range", $"bytes */{length}");
                    return;
                }
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {from}-{to}/{length}");
            }
            response.ContentLength64 = to - from + 1;
            using var file = File.OpenRead(path);
            file.Position = from;
            var buffer = new byte[64 * 1024];
            for (var left = to - from + 1; left > 0;)
            {
                var read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                response.OutputStream.Write(buffer, 0, read);
                left -= read;
            }
        }
        catch (Exception e) when (e is IOException or HttpListenerException or FormatException)
        {
            // The client went away, or asked for a range that does not read.
            if (e is FormatException) response.StatusCode = 400;
        }
        finally
        {
            log?.Invoke($"{line} -> {response.StatusCode}");
            try { response.Close(); } catch (Exception e) when (e is IOException or HttpListenerException or ObjectDisposedException) { }
        }
    }

    /// <summary>The file for a request path, or null for one that would leave its folder.</summary>
    private string? Locate(string path)
    {
        var (root, relative) = apiFolder is not null && path.StartsWith("/api/", StringComparison.Ordinal)
            ? (apiFolder, path.Substring(5)) : (folder, path.TrimStart('/'));
        var full = Path.GetFullPath(Path.Combine(root, relative));
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(fullRoot, StringComparison.Ordinal) ? full : null;
    }

    public void Dispose() => _listener.Close();
}
