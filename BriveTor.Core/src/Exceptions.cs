namespace BriveTor;

/// <summary>A release manifest that cannot be trusted.</summary>
public sealed class UntrustedManifestException(string message) : Exception(message);

/// <summary>The game is still running, so its files cannot be replaced.</summary>
public sealed class GameRunningException() : Exception("Evvonex is running; close it to update.");

/// <summary>The drive has too little free space for what an update still has to write.</summary>
public sealed partial class NotEnoughSpaceException : Exception
{
    public NotEnoughSpaceException(long needed, string drive)
        : base($"{ByteSize.Format(needed)} of free space is needed on {drive}.")
    {
        Needed = needed;
        Drive = drive;
    }
}
