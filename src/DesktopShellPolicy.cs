namespace MelreVo;

public static class DesktopShellPolicy
{
    private static readonly string[] UnavailableWords =
    [
        "timed out", "timeout", "unavailable", "unreachable", "could not connect", "connection", "network",
        "no such host", "offline", "decode", "bad gateway", "gateway", "try again", "temporar"
    ];

    /// <summary>
    /// A new vehicle with a well-formed VIN falls back to the local VIN reference when the server
    /// could not decode it (it was unreachable, timed out or its decoder was down). A refusal for
    /// any other reason, or a vehicle without a VIN, still fails.
    /// </summary>
    public static bool ShouldUseLocalReference(VehicleSummary? draftVehicle, string? errorMessage) =>
        draftVehicle is not null
        && ProductNavigationPolicy.LooksLikeVin(draftVehicle.Vin)
        && UnavailableWords.Any(word => (errorMessage ?? "").Contains(word, StringComparison.OrdinalIgnoreCase));
}
