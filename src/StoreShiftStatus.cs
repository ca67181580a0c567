namespace MelreVo;

/// <summary>
/// The store's drawer shift for one business day. ClosingCash stays null until the drawer is
/// counted, and OverShort until the server reconciles it. IsLocalJournal defaults to false and
/// marks a status read from this PC's shift journal, where expected cash is not known.
/// </summary>
public sealed record StoreShiftStatus(
    int ShiftId,
    string BusinessDate,
    string LocationName,
    string OpenTime,
    string CloseTime,
    bool IsOpen,
    bool IsClosed,
    bool RequiresOpen,
    bool CanClose,
    bool CanOpen,
    decimal OpeningCash,
    decimal ExpectedCash,
    decimal? ClosingCash,
    decimal? OverShort,
    string OpenedAt,
    string ClosedAt,
    string OpenedBy,
    string ClosedBy,
    string Message,
    bool IsLocalJournal = false);
