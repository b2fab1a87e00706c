namespace BriveTor.App;

using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using BriveTor;

/// <summary>Settings are returned as values.</summary>
internal sealed record SettingsChoice(GameSettings Game, string Language, bool MinimiseOnPlay, string InstallRoot);

/// <summary>Everything the panel reads when first shown. Packaged because eight parameters is how an order drifts out from under its call site.</summary>
internal sealed record SettingsContext(GameSettings Game, IReadOnlyList<DisplaySize> Sizes, string Language, bool MinimiseOnPlay, string InstallRoot, bool GameRunning, bool Busy, string Versions);
