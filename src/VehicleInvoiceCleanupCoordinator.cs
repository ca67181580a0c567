/*
 * Deletes oil-related invoice lines from an order one at a time through the API, removing each
 * local line only after its server delete succeeds or when it was never saved. The order-activity
 * callback is checked before each line and before each local removal, so a switch away from the
 * order stops the work. The result carries the failed-delete count, whether any server delete
 * succeeded, and whether the run ended with the order inactive.
 */
namespace MelreVo;

public sealed record VehicleInvoiceCleanupResult(
    int FailedDeletes,
    bool DeletedPersistedLine,
    bool Aborted);

/// <summary>
/// Removes persisted vehicle-specific invoice lines with one sequential API
/// operation at a time (barrier semantics) before the order can be reloaded
/// for a replacement vehicle. Successful persisted deletes are reported back
/// to the caller so local DTOs are only mutated after the authoritative API
/// operation completes.
/// </summary>
public sealed class VehicleInvoiceCleanupCoordinator
{
    /// <summary>
    /// Invoked for every delete, so each call resolves its client through the delegate.
    /// </summary>
    private readonly Func<ITechApiClient> api;
    private readonly CancellationToken cancellationToken;

    public VehicleInvoiceCleanupCoordinator(Func<ITechApiClient> api,
        CancellationToken cancellationToken)
    {
        this.api = api;
        this.cancellationToken = cancellationToken;
    }

    public async Task<VehicleInvoiceCleanupResult> RemoveAsync(
        int orderId,
        IReadOnlyCollection<InvoiceLine> invoiceLines,
        Func<bool> isOrderStillActive,
        Action<InvoiceLine> removeLocalLine)
    {
        // The loop walks this array, so removeLocalLine changing invoiceLines does not disturb
        // iteration.
        InvoiceLine[] vehicleLines = invoiceLines.Where(IsVehicleDependent).ToArray();
        if (vehicleLines.Length == 0)
        {
            return new VehicleInvoiceCleanupResult(0, false, false);
        }

        int failedDeletes = 0;
        bool deletedPersistedLine = false;

        foreach (InvoiceLine line in vehicleLines)
        {
            if (!isOrderStillActive())
            {
                return new VehicleInvoiceCleanupResult(0, deletedPersistedLine, true);
            }

            // Null, zero or negative ids fail this test; such lines are only removed locally.
            if (line.ServerItemId is > 0)
            {
                try
                {
                    await api().DeleteItemAsync(orderId, line.ServerItemId!.Value, cancellationToken);
                    deletedPersistedLine = true;
                }
                catch (Exception ex)
                {
                    failedDeletes++;
                    FileLogger.Warning(
                        $"Could not clear vehicle-dependent line {line.ServerItemId!.Value} while replacing the vehicle on order {orderId}: {ex.Message}");
                    // Skips local removal, so a line whose server delete failed stays in the local
                    // data.
                    continue;
                }
            }

            // Rechecked after the await because the order may have changed while the delete was in
            // flight.
            if (isOrderStillActive())
            {
                removeLocalLine(line);
            }
        }

        return new VehicleInvoiceCleanupResult(failedDeletes, deletedPersistedLine, !isOrderStillActive());
    }

    /// <summary>
    /// Case-insensitive match, so "OIL" counts; a null category matches nothing.
    /// </summary>
    public static bool IsVehicleDependent(InvoiceLine line) =>
        string.Equals(line.Category, "oil", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(line.Category, "oil_extra", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(line.Category, "oil_filter", StringComparison.OrdinalIgnoreCase);
}
