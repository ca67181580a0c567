namespace MelreVo;

/// <summary>
/// Result returned by the Close Shift arm of the open-order block workflow:
/// the resulting shift status (null when the closeout did not run because
/// offline orders blocked it) and the number of offline orders that still
/// need manual attention.
/// </summary>
public sealed record StoreShiftCloseOpenOrdersResult(StoreShiftStatus? Status, int OfflineOrderCount);

/// <summary>
/// Wraps the store-shift backend endpoints with an injected
/// <see cref="ITechApiClient"/> factory and a shared cancellation token.
/// </summary>
public sealed class StoreShiftExecutionCoordinator
{
    private readonly Func<ITechApiClient> api;
    private readonly CancellationToken cancellationToken;

    public StoreShiftExecutionCoordinator(Func<ITechApiClient> api, CancellationToken cancellationToken)
    {
        this.api = api;
        this.cancellationToken = cancellationToken;
    }

    public Task<StoreShiftStatus> GetStatusAsync() => api().GetStoreShiftStatusAsync(cancellationToken);

    public Task<StoreShiftStatus> OpenAsync(decimal openingCash) => api().OpenStoreShiftAsync(openingCash, cancellationToken);

    public Task<StoreShiftStatus> CloseAsync(decimal countedCash) => api().CloseStoreShiftAsync(countedCash, cancellationToken);

    public Task<IReadOnlyList<OpenOrderSummary>> GetOpenOrdersAsync() => api().GetOpenOrdersAsync(cancellationToken);

    /// <summary>
    /// Reports still-offline orders (negative ids) without closing the shift;
    /// otherwise closes the store shift together with its open server orders.
    /// </summary>
    public async Task<StoreShiftCloseOpenOrdersResult> CloseWithOpenOrdersAsync(decimal countedCash)
    {
        // One client instance is used for both calls, so the order check and the close go to the
        // same client.
        var currentApi = api();
        var orders = await currentApi.GetOpenOrdersAsync(cancellationToken);
        // A negative id marks an order that exists only locally and has not been synced.
        var offline = orders.Count(order => order.Id < 0);
        if (offline > 0)
        {
            // A null status with a count above zero tells the caller that nothing was closed.
            return new StoreShiftCloseOpenOrdersResult(null, offline);
        }

        var status = await currentApi.CloseStoreShiftWithOpenOrdersAsync(countedCash, cancellationToken);
        return new StoreShiftCloseOpenOrdersResult(status, 0);
    }

    /// <summary>
    /// Detects the backend's open-order block on Close Shift by its message:
    /// it must mention open orders and tell the caller to close or void them.
    /// This is a string-contract match, not a structured exception type.
    /// </summary>
    public static bool IsOpenOrderBlock(Exception exception)
    {
        var message = exception.Message;
        // Matching is case-insensitive; if the server rewords its message, a block is no longer
        // recognised.
        return message.Contains("open order", StringComparison.OrdinalIgnoreCase)
            && (message.Contains("close or void", StringComparison.OrdinalIgnoreCase)
                || message.Contains("before closing", StringComparison.OrdinalIgnoreCase));
    }
}
