// Publishes a game build folder to a staging folder:
//   Publish BUILD STAGE VERSION KEYFILE [--notes NOTES.json] [--launcher BriveTor.exe LAUNCHER_VERSION]
// KEYFILE holds the 32-byte Ed25519 seed in base64 on its one line that is not a '#' comment.
using BriveTor;

if (args.Length < 4)
{
    Console.Error.WriteLine("usage: Publish BUILD STAGE VERSION KEYFILE [--notes FILE] [--launcher EXE VERSION]");
    return 2;
}

var seed = Convert.FromBase64String(File.ReadAllLines(args[3]).First(l => l.Trim().Length > 0 && !l.StartsWith("#")).Trim());
var notes = Array.IndexOf(args, "--notes");
var launcher = Array.IndexOf(args, "--launcher");
var options = new PublishOptions(args[0], args[1], args[2], seed)
{
    PatchNote = notes > 0 ? PatchNotesCodec.LoadSource(args[notes + 1], args[2]) : null,
    LauncherExe = launcher > 0 ? args[launcher + 1] : null,
    LauncherVersion = launcher > 0 ? args[launcher + 2] : null,
};
var manifest = await ReleasePublisher.PublishAsync(options, Console.WriteLine, CancellationToken.None);
Console.WriteLine($"Signed manifest for {manifest.Version} written to {Path.Combine(args[1], ReleasePublisher.ManifestFileName)}");
return 0;
