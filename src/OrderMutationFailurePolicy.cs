using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelreVo;

/// <summary>
/// Sorts the failures of an invoice change into those that keep the visible row and move the order
/// to its offline copy (the server could not be reached, or failed on its own side) and those the
/// user must see (the server refused the change, or the order is no longer open).
/// </summary>
public static partial class OrderMutationFailurePolicy
{
    /// <summary>
    /// The request never got a usable answer: no connection, a timeout, a transport error or a
    /// gateway status (502, 503, 504). Wrapped and aggregated exceptions are searched too.
    /// </summary>
    public static bool IsConnectivityFailure(Exception exception) =>
        Chain(exception).Any(current => current switch
        {
            HttpRequestException { StatusCode: null } => true,
            HttpRequestException { StatusCode: HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout } => true,
            TaskCanceledException or TimeoutException or SocketException or IOException => true,
            _ => false
        });

    /// <summary>
    /// The server says the order was already closed, paid or voided, so no change may be kept for
    /// it. The local store raises the same wording for its own orders.
    /// </summary>
    public static bool IsOrderNoLongerOpen(Exception exception) =>
        Chain(exception).Any(current => NoLongerOpenPattern().IsMatch(current.Message ?? ""));

    /// <summary>
    /// A line change the server failed on its own side (a 5xx answer or an unreadable response)
    /// while the visible line is valid (price zero or more). A refusal of the line itself, or of a
    /// closed order, is never recoverable.
    /// </summary>
    public static bool IsRecoverableVisibleInvoiceFailure(Exception exception, decimal unitPrice) =>
        unitPrice >= 0m && IsServerSideFailure(exception);

    /// <summary>
    /// As for lines: the server failed on its own side, and the visible discount is one the order
    /// allows (amount from zero to the subtotal, percent from 0 to 100).
    /// </summary>
    public static bool IsRecoverableVisibleDiscountFailure(Exception exception, decimal amount, decimal percent, decimal subtotal) =>
        amount >= 0m
        && amount <= Math.Max(0m, subtotal)
        && percent is >= 0m and <= 100m
        && IsServerSideFailure(exception);

    private static bool IsServerSideFailure(Exception exception)
    {
        var chain = Chain(exception).ToArray();
        if (chain.Any(current => current is ItemOperationRejectedException or DiscountOperationRejectedException or InvoiceSnapshotRejectedException)
            || IsOrderNoLongerOpen(exception))
        {
            return false;
        }

        return chain.Any(current => current is JsonException
            || current is HttpRequestException { StatusCode: >= HttpStatusCode.InternalServerError });
    }

    private static IEnumerable<Exception> Chain(Exception exception)
    {
        var pending = new Stack<Exception>();
        pending.Push(exception);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            yield return current;
            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    pending.Push(inner);
                }
            }
            else if (current.InnerException is not null)
            {
                pending.Push(current.InnerException);
            }
        }
    }

    [GeneratedRegex(@"\b(no longer open|not open|already (closed|completed|paid|finali[sz]ed|voided)|order (is|was|has been) (closed|completed|paid|voided))\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NoLongerOpenPattern();
}
