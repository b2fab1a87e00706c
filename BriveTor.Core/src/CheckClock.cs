namespace BriveTor;

/// <summary>
/// Whether an update check is still worth making: a check made less than
/// the given age ago is still fresh, and another one is not needed yet.
/// </summary>
public sealed class CheckClock(TimeSpan maxAge)
{
    /// <summary>
    /// Null until the first check. A now earlier than the last check counts as stale, so a check is
    /// made.
    /// </summary>
    private DateTimeOffset? _last;

    /// <summary>Records a check made at <paramref name="at"/>.</summary>
    public void Checked(DateTimeOffset at) => _last = at;

    /// <summary>
    /// True while the last check is younger than the maximum age.
    /// Never true before the first check.
    /// </summary>
    public bool IsFresh(DateTimeOffset now) => _last is { } at && now >= at && now - at < maxAge;
}
