/*
 * Immutable snapshot pairing an order's lines and computed totals with its identity and
 * fingerprint.
 */
namespace MelreVo;

public sealed record VerifiedVehicleOrderBaseline(
    int ProtocolVersion,
    int OrderId,
    string Fingerprint,
    string Status,
    OrderIdentitySummary Identity,
    IReadOnlyList<InvoiceLine> Items,
    OrderTotalsResult Totals);
