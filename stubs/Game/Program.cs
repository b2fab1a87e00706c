// STAND-IN for the game (Evvonex.exe), which is not rebuilt here: writes the arguments it was started
// with into the -logFile path it was given, then stays running for a few seconds.
var log = Array.IndexOf(args, "-logFile") is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;
if (log is not null)
{
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(log))!);
    File.WriteAllText(log, $"Evvonex stand-in started at {DateTimeOffset.Now:O} in {Environment.CurrentDirectory}\nArguments: {string.Join(" ", args)}\n");
}
Thread.Sleep(TimeSpan.FromSeconds(8));
