namespace MelreVo;

/// <summary>
/// A device choice carried by a settings card: Kind names the device slot ("receipt", "elm",
/// …) and Value the chosen device or mode; an empty Value means the default or none.
/// </summary>
public sealed record DeviceSelection(string Kind, string Value);

/// <summary>
/// Whether the server knows this workstation. OfflineValidUntil is the round-trip time until
/// which the registration may be used offline.
/// </summary>
public sealed record DeviceRegistrationStatus(
    bool Registered,
    bool RequiresLocationSelection,
    string DeviceId,
    int BusinessId,
    int LocationId,
    string BusinessName,
    string LocationName,
    long RegistrationGeneration,
    string OfflineValidUntil,
    string Message);
