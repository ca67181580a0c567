/*
 * Turns one fleet account transaction into display-ready ledger columns: an uppercased type,
 * invoice, method, combined details and an unsigned current-culture currency amount, with a
 * payment flag carrying the direction.
 */
using System.Globalization;

namespace MelreVo;

public sealed record FleetActivityLedgerRow(FleetAccountTransactionSummary Transaction, string Date, string Type, string Invoice, string Method, string Details, string Amount, bool IsPayment)
{
    public static FleetActivityLedgerRow From(FleetAccountTransactionSummary transaction)
    {
        var type = OrderInputPolicy.Uppercase(transaction.Type);
        // A row counts as a payment if its amount is negative or its type contains PAYMENT; e.g.
        // -25 with a blank type gives Type PAYMENT, Amount shown as 25 in local currency.
        var isPayment = transaction.Amount < 0 || type.Contains("PAYMENT", StringComparison.OrdinalIgnoreCase);
        // Blank reference or notes are dropped first, so no stray separator appears.
        var details = string.Join(" · ", new[] { transaction.Reference, transaction.Notes }.Where(value => !string.IsNullOrWhiteSpace(value)));
        return new FleetActivityLedgerRow(transaction, transaction.Date, string.IsNullOrWhiteSpace(type) ? isPayment ? "PAYMENT" : "CHARGE" : type, string.IsNullOrWhiteSpace(transaction.OrderNumber) ? "ACCOUNT" : transaction.OrderNumber, string.IsNullOrWhiteSpace(transaction.PaymentMethod) ? "—" : transaction.PaymentMethod, string.IsNullOrWhiteSpace(details) ? "—" : details, Math.Abs(transaction.Amount).ToString("C", CultureInfo.CurrentCulture), isPayment);
    }
}
