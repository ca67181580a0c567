namespace MelreVo;

public static class VehicleSaveFailurePolicy
{
    /// <summary>
    /// The footer after a vehicle save failed. A decoded vehicle that was never saved says so and
    /// asks for the VIN details to be checked; a saved vehicle's update keeps its record. The
    /// server's reason follows on the same line.
    /// </summary>
    public static string Describe(bool decodedVehicleNotSaved, string? reason)
    {
        var detail = (reason ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim().TrimEnd('.');
        var suffix = detail.Length == 0 ? "" : ": " + detail;
        return decodedVehicleNotSaved
            ? "The decoded vehicle was not saved" + suffix + ". Check the VIN details and try again."
            : "Vehicle details were not saved" + suffix + ". The saved vehicle was left unchanged.";
    }
}
