using System.Globalization;

namespace BriveTor.App;

/// <summary>Every text the launcher shows, in English and Romanian.</summary>
internal static class Strings
{
    /// <summary>
    /// The startup language follows the UI culture: Romanian stays Romanian, and every other
    /// language becomes English.
    /// </summary>
    private static string _language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ro" ? "ro" : "en";

    /// <summary>"en" or "ro"; anything else reads as English.</summary>
    public static string Language
    {
        get => _language;
        // Any value but "ro" is stored as "en", so T never sees a third language.
        set => _language = value == "ro" ? "ro" : "en";
    }

    private static string T(string en, string ro) => _language == "ro" ? ro : en;

    /// <summary>
    /// This culture formats numbers and dates only. English uses en-GB, which puts the day before
    /// the month.
    /// </summary>
    private static CultureInfo Culture => CultureInfo.GetCultureInfo(_language == "ro" ? "ro-RO" : "en-GB");

    // Window and links
    public static string Checking => T("Checking for updates…", "Se caută actualizări…");
    public static string CheckAgain => T("Check again", "Verifică din nou");
    public static string Repair => T("Repair", "Repară");
    public static string OpenFolder => T("Open folder", "Deschide folderul");
    public static string Settings => T("Settings", "Setări");
    public static string Website => T("Website", "Site");
    public static string Minimize => T("Minimise", "Minimizează");
    public static string Close => T("Close", "Închide");
    public static string Press => T("Press", "Apasă");
    public static string Working => T("Working…", "Se lucrează…");
    public static string Install => T("Install", "Instalează");
    public static string Play => T("Play", "Joacă");
    public static string Retry => T("Retry", "Reîncearcă");
    public static string Running => T("Running", "Rulează");
    public static string Ready => T("Ready to play", "Gata de joc");
    public static string ReadyToInstall => T("Ready to install", "Gata de instalare");
    public static string Verifying => T("Verifying files", "Se verifică fișierele");
    public static string Downloading => T("Downloading the update", "Se descarcă actualizarea");
    public static string DownloadingGame => T("Downloading the game", "Se descarcă jocul");
    public static string Installing => T("Installing", "Se instalează");
    public static string UpdatingLauncher => T("Updating the launcher", "Se actualizează lansatorul");
    public static string GameRunning => T("The game is running", "Jocul rulează");
    public static string StartFailed => T("The game could not start", "Jocul nu a putut porni");
    public static string Error => T("Something went wrong", "Ceva nu a mers");
    public static string Offline => T("Can't reach the update server", "Serverul de actualizări nu răspunde");
    public static string OfflineDetail => T("Check your connection, then retry.", "Verifică conexiunea, apoi reîncearcă.");
    public static string Untrusted => T("The update is not signed by Evvonex", "Actualizarea nu este semnată de Evvonex");
    public static string InvalidManifest => T("The update server sent a broken release", "Serverul a trimis o versiune deteriorată");
    public static string Damaged => T("A download was damaged", "O descărcare a fost deteriorată");
    public static string DiskFull => T("Not enough disk space", "Spațiu insuficient pe disc");
    public static string LauncherSelfUpdateFailed => T("The launcher could not update itself; it will try again next time.",
        "Lansatorul nu s-a putut actualiza; va încerca din nou data viitoare.");
    public static string SettingsSaveFailed => T("The game settings could not be saved", "Setările jocului nu au putut fi salvate");
    public static string ChooseFolder => T("Choose where to install Evvonex", "Alege unde se instalează Evvonex");

    // Status line
    public static string ServersUnknown => T("Checking servers…", "Se verifică serverele…");
    public static string ServersOnline => T("Servers online", "Servere online");
    public static string ServersOffline => T("Servers offline", "Servere offline");
    public static string GameVersion(string version) => T("Game ", "Joc ") + version;
    /// <summary>
    /// ToString(3) gives major.minor.build, e.g. "Launcher 1.0.1". It throws if the version has no
    /// build part.
    /// </summary>
    public static string LauncherVersion(Version version) => T("Launcher ", "Lansator ") + version.ToString(3);
    /// <summary>
    /// Example: "Game 1.0.0 · Launcher 1.0.1". A null game version reads as not installed.
    /// </summary>
    public static string Versions(string? game, Version launcher) =>
        (game is null ? T("Game not installed", "Jocul nu este instalat") : GameVersion(game)) + " · " + LauncherVersion(launcher);

    // Progress
    public static string Files(int done, int total) => string.Format(Culture, T("{0} of {1} files", "{0} din {1} fișiere"), done, total);
    public static string UpdateSize(string size) => T("Download: ", "Descărcare: ") + size;
    /// <summary>
    /// The folder is passed with a leading newline so it always starts its own line under the size.
    /// </summary>
    public static string InstallTo(string folder, string size) => string.Format(Culture, T("{0} to download into {1}", "{0} de descărcat în {1}"), size, "\n" + folder);
    /// <summary>
    /// Speed and time left are each left out when null, e.g. "1.2 MB / 4.0 MB · 300 KB/s · 2 min 5
    /// s left".
    /// </summary>
    public static string Transfer(string done, string total, string? speed, string? left) =>
        done + " / " + total + (speed is null ? "" : " · " + speed + "/s") + (left is null ? "" : " · " + string.Format(Culture, T("{0} left", "au rămas {0}"), left));
    /// <summary>
    /// At an hour or more the seconds are dropped, e.g. "1 h 5 min", and 25 hours stays "25 h".
    /// Under a minute the seconds are rounded up and never go below 1, so 0.2 s and zero both read
    /// "1 s".
    /// </summary>
    public static string Duration(TimeSpan span) => span.TotalHours >= 1
        ? string.Format(Culture, "{0} h {1} min", (int)span.TotalHours, span.Minutes)
        : span.TotalMinutes >= 1 ? string.Format(Culture, "{0} min {1} s", span.Minutes, span.Seconds)
        : string.Format(Culture, "{0} s", Math.Max(1, (int)Math.Ceiling(span.TotalSeconds)));

    // Patch notes and news
    public static string PatchNotes => T("Patch notes", "Note de actualizare");
    public static string EarlierUpdates => T("Earlier updates", "Actualizări anterioare");
    public static string NewIn(string version) => T("New in ", "Nou în ") + version;
    public static string NewInPill(string version) => T("NEW IN ", "NOU ÎN ") + version;
    public static string NotesLoading => T("Loading the patch notes…", "Se încarcă notele…");
    public static string NotesNone => T("No patch notes for this version.", "Nicio notă pentru această versiune.");
    public static string NotesUnavailable => T("Patch notes are unavailable right now.", "Notele nu sunt disponibile acum.");
    public static string News => T("News", "Noutăți");
    public static string NewsNone => T("No news right now.", "Nicio noutate acum.");
    public static string NewsUnavailable => T("News is unavailable right now.", "Noutățile nu sunt disponibile acum.");
    /// <summary>
    /// Any kind other than event and maintenance is shown as News.
    /// </summary>
    public static string NewsKind(string kind) => kind switch
    {
        "event" => T("Event", "Eveniment"),
        "maintenance" => T("Maintenance", "Mentenanță"),
        _ => T("News", "Știre"),
    };
    /// <summary>
    /// The time is moved to local time before formatting, so the day shown can differ from the UTC
    /// date, e.g. "1 Jun 2026".
    /// </summary>
    public static string Day(DateTimeOffset when) => when.ToLocalTime().ToString("d MMM yyyy", Culture);

    // Settings
    public static string TabDisplay => T("Display", "Afișare");
    public static string TabSound => T("Sound", "Sunet");
    public static string TabGeneral => T("General", "General");
    public static string SelectedTab => T("Selected", "Selectat");
    public static string WindowMode => T("Window mode", "Mod fereastră");
    public static string Windowed => T("Windowed", "În fereastră");
    public static string Borderless => T("Borderless", "Fără margini");
    public static string Fullscreen => T("Fullscreen", "Ecran complet");
    public static string Resolution => T("Resolution", "Rezoluție");
    public static string Automatic => T("Automatic", "Automat");
    public static string GraphicsQuality => T("Graphics quality", "Calitate grafică");
    /// <summary>
    /// Any key not listed here, unknown ones included, is labelled Ultra.
    /// </summary>
    public static string Quality(string key) => key switch
    {
        "graphics.low" => T("Low", "Scăzută"),
        "graphics.medium" => T("Medium", "Medie"),
        "graphics.high" => T("High", "Ridicată"),
        _ => T("Ultra", "Ultra"),
    };
    public static string FrameRate => T("Frame rate", "Cadre pe secundă");
    /// <summary>
    /// Any other key is taken as a number, e.g. "60" reads "60 FPS".
    /// </summary>
    public static string FrameRateChoice(string key) => key switch
    {
        "preset" => T("Quality preset", "După calitate"),
        "display" => T("Match display", "Ca ecranul"),
        _ => key + " FPS",
    };
    /// <summary>
    /// Channels 0 to 3 are named here. Channel 4 and any other index read as Ambience.
    /// </summary>
    public static string Volume(int channel) => channel switch
    {
        0 => T("Master volume", "Volum general"),
        1 => T("Music", "Muzică"),
        2 => T("Effects", "Efecte"),
        3 => T("Voices", "Voci"),
        _ => T("Ambience", "Ambianță"),
    };
    public static string LanguageLabel => T("Language", "Limbă");
    /// <summary>
    /// Every code but "ro" is named English.
    /// </summary>
    public static string LanguageName(string code) => code == "ro" ? "Română" : "English";
    public static string OnPlay => T("When the game starts", "La pornirea jocului");
    public static string CloseLauncher => T("Close the launcher", "Închide lansatorul");
    public static string KeepMinimised => T("Keep it minimised", "Păstrează-l minimizat");
    public static string InstallFolder => T("Install folder", "Folder de instalare");
    public static string ChangeShort => T("Change", "Schimbă");
    public static string OpenShort => T("Open", "Deschide");
    public static string Save => T("Save", "Salvează");
    public static string Cancel => T("Cancel", "Anulează");
    public static string NextStartNote => T("Display changes apply the next time the game starts.", "Schimbările de afișare se aplică la următoarea pornire a jocului.");
    public static string SharedNote => T("These are the game's own settings.", "Acestea sunt setările jocului.");
    public static string GameRunningNote => T("Close the game to change its settings.", "Închide jocul pentru a-i schimba setările.");
    public static string StepperHelp => T("Left and Right change the value.", "Stânga și Dreapta schimbă valoarea.");
    public static string SliderHelp => T("Left and Right change the volume.", "Stânga și Dreapta schimbă volumul.");
}
