namespace BriveTor;

/// <summary>A release manifest that cannot be trusted.</summary>
public sealed class UntrustedManifestException(string message) : Exception(message);

/// <summary>The game is still running, so its files cannot be replaced.</summary>
public sealed class GameRunningException() : Exception("Evvonex is running; close it to update.");
