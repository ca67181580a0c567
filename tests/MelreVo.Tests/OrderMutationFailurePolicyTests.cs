/*
 * Checks how OrderMutationFailurePolicy sorts the exception from a failed order change. It decides
 * whether the failure is a connectivity failure, and whether the value the user sees may be kept.
 * The theory pairs each exception with both expected verdicts. The fact covers a closed order and
 * visible values out of range.
 */
using System.Net;
using System.Net.Http;
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class OrderMutationFailurePolicyTests
{
    /// <summary>
    /// Each row gives the exception, the expected connectivity verdict and the expected
    /// recoverability. An unknown host and a cancellation wrapped in an AggregateException count as
    /// connectivity only. A 502 counts as both, and a 500 is recoverable without being
    /// connectivity. A 422 and an InvalidOperationException are neither.
    /// </summary>
    public static TheoryData<Exception, bool, bool> Failures => new()
    {
        { new HttpRequestException("No such host is known."), true, false },
        { new AggregateException(new TaskCanceledException("timeout")), true, false },
        { new HttpRequestException("Bad gateway", null, HttpStatusCode.BadGateway), true, true },
        { new HttpRequestException("Server error", null, HttpStatusCode.InternalServerError), false, true },
        { new HttpRequestException("Price is required", null, HttpStatusCode.UnprocessableEntity), false, false },
        { new InvalidOperationException("The order is no longer open."), false, false }
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void OnlyUnreachableOrFailingServersKeepTheVisibleRow(Exception failure, bool connectivity, bool recoverable)
    {
        Assert.Equal(connectivity, OrderMutationFailurePolicy.IsConnectivityFailure(failure));
        // The visible value 12m is positive, so only the exception decides recoverability here.
        Assert.Equal(recoverable, OrderMutationFailurePolicy.IsRecoverableVisibleInvoiceFailure(failure, 12m));
    }

    [Fact]
    public void ClosedOrdersAndInvalidVisibleValuesAreNeverRecovered()
    {
        var serverError = new HttpRequestException("Server error", null, HttpStatusCode.InternalServerError);

        Assert.True(OrderMutationFailurePolicy.IsOrderNoLongerOpen(new InvalidOperationException("Order was already completed")));
        // The same 500 that is recoverable in the theory is refused here, because the visible
        // invoice value is negative.
        Assert.False(OrderMutationFailurePolicy.IsRecoverableVisibleInvoiceFailure(serverError, -1m));
        // With the same 0m and 80m arguments, a discount of 10m is recoverable and a discount of
        // 90m is not.
        Assert.True(OrderMutationFailurePolicy.IsRecoverableVisibleDiscountFailure(serverError, 10m, 0m, 80m));
        Assert.False(OrderMutationFailurePolicy.IsRecoverableVisibleDiscountFailure(serverError, 90m, 0m, 80m));
    }
}
