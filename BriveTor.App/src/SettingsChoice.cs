namespace BriveTor.App;

/// <summary>Settings are returned as values.</summary>
internal sealed record SettingsChoice(GameSettings Game, string Language, bool MinimiseOnPlay, string InstallRoot);

/// <summary>Everything the panel reads when first shown. Packaged because eight parameters is how an order drifts out from under its call site.</summary>
internal sealed record SettingsContext(GameSettings Game, IReadOnlyList<DisplaySize> Sizes, string Language, bool MinimiseOnPlay, string InstallRoot, bool GameRunning, bool Busy, string Versions);
