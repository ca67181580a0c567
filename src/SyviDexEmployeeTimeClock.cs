/*
 * Immutable records with value equality and no logic of their own, carrying a time-clock request,
 * a role option, a setup result and device details.
 */
namespace MelreVo;

/// <summary>
/// Every field except Mode defaults to zero or an empty string, so callers can set only the fields
/// they need.
/// </summary>
public sealed record EmployeeTimeClockManagementRequest(
    string Mode,
    int UserId = 0,
    long TimeClockId = 0,
    string ClockInAt = "",
    string ClockOutAt = "",
    string ExpectedClockInAt = "",
    string ExpectedClockOutAt = "",
    string Reason = "");

public sealed record WorkforceRoleOption(
    string Value,
    string Label);

public sealed record FirstSetupTechResult(
    bool Ok,
    int UserId,
    string Name,
    string Username,
    string TemporaryPassword,
    string Message);

public sealed record DeviceIdentity(string DeviceId, string DeviceSecret);
public sealed record DeviceRegistrationLocation(int Id, int BusinessId, string BusinessName, string Name);
