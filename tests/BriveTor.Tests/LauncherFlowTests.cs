/*
 * Runs the launcher end to end against a locally served release. The first test forges the
 * launcher entry's hash to show that a self-update refuses anything the manifest did not sign. It
 * then downloads, swaps and cleans up the real launcher and checks each step by file content. The
 * second test starts the window on its own STA thread, waits for the main button to read Install,
 * presses it and waits for Play. Parallel runs are turned off because these tests change the
 * process-wide XDG_DATA_HOME and run a message loop.
 */
using System.Windows.Forms;
using BriveTor.App;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriveTor.Tests;

public class LauncherFlowTests
{
    [Fact]
    public async Task SelfUpdateReplacesTheLauncherOnlyWithWhatTheManifestSigned()
    {
        using var stage = new ServedStage();
        stage.Dir.Write("build/Evvonex.exe", "game");
        var incoming = stage.Dir.Write("new/BriveTor.exe", "launcher 1.0.1");
        // The release carries a launcher whose content reads 1.0.1, while the installed exe reads
        // 1.0.0, so every step below can be told apart by content alone.
        var manifest = await ReleasePublisher.PublishAsync(
            new PublishOptions(stage.Dir["build"], stage.Dir["stage"], "1.0.0", stage.Seed) { LauncherExe = incoming, LauncherVersion = "1.0.1" }, null, default);
        var exe = stage.Dir.Write("app/BriveTor.exe", "launcher 1.0.0");
        var updater = stage.Updater();
        var downloader = new BlobDownloader(stage.Http);

        // Only the hash of this entry is changed, so the real blob is still served and must fail
        // verification. Afterwards the app folder must hold just the original exe, with no .new or
        // .update.part file left beside it.
        var forged = manifest.Launcher! with { Sha256 = Hashes.Sha256("something else"u8) };
        await Assert.ThrowsAsync<IntegrityException>(() => SelfUpdate.DownloadAsync(downloader, updater.BlobUri(forged), forged, exe, null, default));
        Assert.Equal(["BriveTor.exe"], Directory.GetFiles(stage.Dir["app"]).Select(Path.GetFileName));

        // With the genuine entry the new launcher is written beside the exe as .new. The running
        // file keeps its old content until Swap.
        await SelfUpdate.DownloadAsync(downloader, updater.BlobUri(manifest.Launcher!), manifest.Launcher!, exe, null, default);
        Assert.Equal("launcher 1.0.0", File.ReadAllText(exe));
        SelfUpdate.Swap(exe);
        Assert.Equal("launcher 1.0.1", File.ReadAllText(exe));
        Assert.Equal("launcher 1.0.0", File.ReadAllText(exe + ".old"));
        // CleanUp removes the .old file, so the folder is back to one exe. A second Swap then
        // throws because no .new file remains to move in.
        SelfUpdate.CleanUp(exe);
        Assert.Equal(["BriveTor.exe"], Directory.GetFiles(stage.Dir["app"]).Select(Path.GetFileName));
        Assert.Throws<FileNotFoundException>(() => SelfUpdate.Swap(exe));
    }

    /// <summary>The development release key's seed, which the launcher's public key belongs to.</summary>
    private static byte[] DevelopmentSeed() => Convert.FromBase64String(File.ReadAllLines(
        Path.Combine(ServedStage.ApiFolder(), "..", "dev-release.key")).Last(l => l.Length > 0 && !l.StartsWith("#")));

    [Fact]
    public async Task WindowInstallsTheGameWhenInstallIsPressed()
    {
        using var stage = new ServedStage();
        stage.Dir.Write("build/Evvonex.exe", "game");
        stage.Dir.Write("build/Data/level.txt", string.Concat(Enumerable.Repeat("level\n", 5000)));
        // The config built below is given no key of its own, so the release must be signed with
        // the development seed for the window to accept it.
        await stage.PublishAsync("1.0.0", DevelopmentSeed());
        var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Keeps the launcher's settings inside the stage for this run; the finally block restores
        // the old value.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", stage.Dir["data"]);
        var config = LauncherConfig.FromCommandLine(["--lang", "en", "--root", stage.Dir["game"],
            "--manifest", stage.ManifestUri.ToString(), "--api", $"http://127.0.0.1:{stage.Port}/api/"]);

        LauncherForm? form = null;
        // The form must be created and run on one STA thread with its own message loop. The test
        // thread reaches it only through Invoke.
        var ui = new Thread(() =>
        {
            // Under Xvfb, Mono's first opening of its drawing display now and then fails (the server
            // closes the new connection); Mono leaves it unopened then, so opening it here may retry.
            for (var tries = 1; ; tries++)
            {
                try { System.Drawing.Graphics.FromHwnd(IntPtr.Zero).Dispose(); break; }
                catch (NotSupportedException) when (tries < 3) { }
            }
            form = new LauncherForm(config);
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        try
        {
            // Until the form has a handle, Invoke cannot be called, so an empty string is returned
            // and the poll simply tries again.
            string MainText() => form is { IsHandleCreated: true }
                ? (string)form.Invoke(new Func<string>(() => form.Controls.OfType<MainButton>().First().Text)) : "";
            async Task WaitFor(string label)
            {
                // Polls every 100 ms for up to 300 rounds, about 30 seconds. The assert after the
                // loop reports the last label seen if it times out.
                for (var i = 0; i < 300 && MainText() != label; i++)
                    await Task.Delay(100);
                Assert.Equal(label, MainText());
            }

            await WaitFor("Install");
            // Nothing may be installed before the button is pressed.
            Assert.False(Directory.Exists(stage.Dir["game"]));
            form!.Invoke(new Action(() => form.Controls.OfType<MainButton>().First().PerformClick()));
            await WaitFor("Play");

            // The install records the published version, and the 30,000-character data file
            // arrives with the same content.
            Assert.Equal("1.0.0", InstallState.Load(stage.Dir["game"]).Version);
            Assert.Equal(File.ReadAllText(stage.Dir["build/Data/level.txt"]), File.ReadAllText(stage.Dir["game/Data/level.txt"]));
        }
        finally
        {
            // Closing through Invoke ends Application.Run so the thread can finish. The join is
            // capped at ten seconds so a hung window cannot hold the run.
            form?.Invoke(new Action(form.Close));
            ui.Join(10_000);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
        }
    }
}
