/*
 * Immutable records carry fleet account data: list summaries, paged lists, ledger transactions and
 * a detail view that combines them.
 */
namespace MelreVo;

/// <summary>
/// Members after the first four have defaults, so callers may pass only Id, Name, Contact and Meta.
/// </summary>
public sealed record FleetAccountSummary(
    int Id,
    string Name,
    string Contact,
    string Meta,
    int CustomerId = 0,
    decimal Balance = 0m,
    string ClientKey = "",
    bool PendingSync = false,
    FleetAccountProfile? Profile = null);

public sealed record FleetAccountPage(
    IReadOnlyList<FleetAccountSummary> Accounts,
    bool HasMore);

/// <summary>
/// ServiceOrderId is nullable, so a transaction need not link to an order, and Date is kept as
/// text.
/// </summary>
public sealed record FleetAccountTransactionSummary(
    long Id,
    int? ServiceOrderId,
    string OrderNumber,
    string Type,
    decimal Amount,
    string PaymentMethod,
    string Reference,
    string Notes,
    string Date);

/// <summary>
/// Deletion is off by default: CanDelete starts false with an empty DeleteBlockReason.
/// </summary>
public sealed record FleetAccountDetailResult(
    FleetAccountSummary Account,
    decimal Balance,
    IReadOnlyList<FleetAccountTransactionSummary> Transactions,
    IReadOnlyList<OrderSummary> Orders,
    int CompletedOrderCount = 0,
    int OutstandingOrderCount = 0,
    decimal OutstandingOrderAmount = 0m,
    int VehicleCount = 0,
    bool CanDelete = false,
    string DeleteBlockReason = "");
