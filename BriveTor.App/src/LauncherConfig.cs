using System.Reflection;
using System.Text.Json;

namespace BriveTor.App;

/// <summary>How this run of the launcher was started: its command line, its own file and version, and where it asks.</summary>
internal sealed class LauncherConfig
{
    /// <summary>The public half of the release key (stubs/dev-release.key, the development key; a real release replaces both).</summary>
    private const string ReleasePublicKey = "9Ca1z8++PPUq+nk+3Q3c0ss3w7+T5zwSpZehEXOEVBY=";

    private static readonly Uri DefaultManifestUri = new("https://updates.evvonex.example/evvonex-windows-x64/manifest.json");
    private static readonly Uri DefaultApiUri = new("https://api.evvonex.example/");

    public static string DefaultInstallRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), InstallFolders.GameFolderName);

    /// <summary>Started by the launcher it replaced (--updated).</summary>
    public bool JustUpdated { get; private init; }

    /// <summary>The launcher's own .exe.</summary>
    public string ExePath { get; private init; } = "";

    /// <summary>The launcher's version, in three parts as release versions are.</summary>
    public Version Version { get; private init; } = new(0, 0, 0);

    /// <summary>--root: the install root, above the saved one.</summary>
    public string? InstallRoot { get; private init; }

    /// <summary>--lang en|ro, above the saved language.</summary>
    public string? Language { get; private init; }

    /// <summary>--notes-preview FILE: shows the notes and news of a local file instead of asking the server.</summary>
    public string? NotesPreview { get; private init; }

    /// <summary>--notes-preview-new: the preview marks the newest notes as new.</summary>
    public bool NotesPreviewNew { get; private init; }

    public Uri ManifestUri { get; private init; } = DefaultManifestUri;

    public Uri ApiUri { get; private init; } = DefaultApiUri;

    public byte[] PublicKey { get; } = Convert.FromBase64String(ReleasePublicKey);

    public static LauncherConfig FromCommandLine(string[] args)
    {
        string? Value(string name)
        {
            var at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        }

        var exe = Assembly.GetEntryAssembly() ?? typeof(LauncherConfig).Assembly;
        var version = exe.GetName().Version ?? new Version(0, 0, 0);
        return new LauncherConfig
        {
            JustUpdated = args.Contains("--updated"),
            ExePath = exe.Location,
            Version = new Version(version.Major, version.Minor, Math.Max(0, version.Build)),
            InstallRoot = Value("--root") is { } root ? Path.GetFullPath(root) : null,
            Language = Value("--lang") is "en" or "ro" ? Value("--lang") : null,
            NotesPreview = Value("--notes-preview"),
            NotesPreviewNew = args.Contains("--notes-preview-new"),
            ManifestUri = Value("--manifest") is { } manifest ? new Uri(manifest) : DefaultManifestUri,
            ApiUri = Value("--api") is { } api ? new Uri(api) : DefaultApiUri,
        };
    }
}

/// <summary>What the player chose in the launcher, kept in a small JSON file under the user's local application data.</summary>
internal sealed class LauncherSettings
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriveTor", "settings.json");

    public string? Language { get; set; }
    public bool MinimiseOnPlay { get; set; }
    public string? InstallRoot { get; set; }

    /// <summary>The newest patch notes version the player has been shown.</summary>
    public string? NotesSeen { get; set; }

    /// <summary>The saved settings; the defaults when there are none or they do not read.</summary>
    public static LauncherSettings Load()
    {
        try
        {
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllBytes(FilePath), Json) is { } settings)
                return settings;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
        }
        return new LauncherSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllBytes(FilePath, JsonSerializer.SerializeToUtf8Bytes(this, Json));
    }
}

/// <summary>Download speed over the last seconds of samples, and the time left at that speed.</summary>
internal sealed class TransferRate(int windowSeconds)
{
    private readonly Queue<(double Seconds, long Bytes)> _samples = new();

    /// <summary>Adds how many bytes were done at a moment, in seconds on a steady clock.</summary>
    public void Add(double seconds, long bytesDone)
    {
        // Fewer bytes than before means the count started again: the old samples no longer fit.
        if (_samples.Count > 0 && bytesDone < _samples.Last().Bytes)
            _samples.Clear();
        _samples.Enqueue((seconds, bytesDone));
        while (_samples.Count > 2 && seconds - _samples.Peek().Seconds > windowSeconds)
            _samples.Dequeue();
    }

    /// <summary>Bytes a second over the window; 0 until there are two samples apart in time.</summary>
    public double BytesPerSecond
    {
        get
        {
            if (_samples.Count < 2)
                return 0;
            var (firstSeconds, firstBytes) = _samples.Peek();
            var (lastSeconds, lastBytes) = _samples.Last();
            return lastSeconds > firstSeconds ? (lastBytes - firstBytes) / (lastSeconds - firstSeconds) : 0;
        }
    }

    /// <summary>The time left for the bytes still to come; null while the speed is unknown.</summary>
    public TimeSpan? Remaining(long bytesLeft) =>
        BytesPerSecond is > 0 and var speed ? TimeSpan.FromSeconds(Math.Max(0, bytesLeft) / speed) : null;
}
