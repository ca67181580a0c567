namespace MelreVo;

/// <summary>
/// Centralized resolution of the business operating zone. An unset or unknown
/// configured zone falls back to the system-local zone.
/// </summary>
public static class LocalBusinessTimeZonePolicy
{
    /// <summary>Resolves a configured zone, using system-local for anything invalid.</summary>
    public static TimeZoneInfo Resolve(string? configured)
    {
        return TryResolve(configured, out var zone) ? zone : TimeZoneInfo.Local;
    }

    /// <summary>
    /// Tries to resolve a system zone id. On false, the zone is the
    /// system-local zone.
    /// </summary>
    public static bool TryResolve(string? configured, out TimeZoneInfo zone)
    {
        // Set first so every false return leaves the system-local zone in place.
        zone = TimeZoneInfo.Local;
        if (string.IsNullOrWhiteSpace(configured))
        {
            return false;
        }
        try
        {
            // Surrounding whitespace is ignored. Exception types other than the two caught below
            // reach the caller.
            zone = TimeZoneInfo.FindSystemTimeZoneById(configured.Trim());
            return true;
        }
        catch (TimeZoneNotFoundException)
        {
            return false;
        }
        catch (InvalidTimeZoneException)
        {
            return false;
        }
    }
}
