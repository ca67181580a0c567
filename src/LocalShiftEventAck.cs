/*
 * An immutable acknowledgment of a shift event; when not given, the optional flags are false and
 * ServerShiftId is null.
 */
namespace MelreVo;

public sealed record LocalShiftEventAck(
    string ShiftKey,
    int Revision,
    bool Saved,
    bool Projected = false,
    long? ServerShiftId = null,
    bool SettlementPending = false);
