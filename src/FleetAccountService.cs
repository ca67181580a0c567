/*
 * Immutable records for fleet account results; the delete and payment results pair an Ok flag with
 * a message.
 */
using System.Collections.Generic;

namespace MelreVo;

public sealed record FleetAccountDeleteResult(bool Ok, string Message, int FleetAccountId);

public sealed record FleetOrderPage(
    IReadOnlyList<OrderSummary> Orders,
    bool HasMore,
    int TotalMatches,
    decimal BalanceDue);

public sealed record FleetAccountPaymentResult(bool Ok, string Message, decimal Balance);
