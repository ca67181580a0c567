namespace MelreVo;

/// <summary>
/// This PC's cash drawer. Profile picks how the open command travels: through PrinterName for a
/// printer-driven drawer, OposLogicalName for OPOS, or PortName and the serial values for a COM
/// cable. A blank OpenCommandHex uses the profile's own command; pulse and timeout values are
/// milliseconds.
/// </summary>
public sealed record CashDrawerSettings(
    bool Enabled,
    bool OpenAfterCashPayment,
    string Profile,
    string PrinterName,
    string OposLogicalName,
    string PortName,
    int BaudRate,
    int DataBits,
    string Parity,
    string StopBits,
    string Handshake,
    string OpenCommandHex,
    int PulseOnMs,
    int PulseOffMs,
    int TimeoutMs);

/// <summary>
/// The outcome of one drawer open. CommandSent says the command left this PC; OutcomeUncertain
/// that the device may have acted without confirming.
/// </summary>
public sealed record CashDrawerResult
{
    public bool Success { get; init; }
    public CashDrawerStatus Status { get; init; }
    public bool CommandSent { get; init; }
    public bool OutcomeUncertain { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>
/// Skipped and AlreadyAttempted send nothing: the drawer was not wanted, or this order already
/// had its one automatic open.
/// </summary>
public enum CashDrawerStatus
{
    Skipped,
    AlreadyAttempted,
    CommandSent,
    OpenConfirmed,
    TimedOut,
    Failed
}

/// <summary>
/// Drawers found on this PC: APG USB devices by their device instance and registered OPOS drawer
/// names. Both lists default to empty.
/// </summary>
public sealed record CashDrawerDiscovery
{
    public IReadOnlyList<string> ApgUsb554ADevices { get; init; } = [];
    public IReadOnlyList<string> OposLogicalDeviceNames { get; init; } = [];
}
