/*
 * Records which products were shown for the selected vehicle in three service categories, then
 * queues each snapshot in the local store without holding up the sale. Queued records are later
 * released through a business date and uploaded. Startup catch-up releases through yesterday.
 * Shift close releases through today, uploads, then finalizes, all within 20 seconds. Every
 * failure is only logged, and the records stay queued for a later pass.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MelreVo;


internal static class FitmentAuditCaptureController
{
	/// <summary>
	/// Case-insensitive, and the category is normalized before lookup. Any other category returns
	/// without capturing.
	/// </summary>
	private static readonly HashSet<string> AuditedCategories = new(StringComparer.OrdinalIgnoreCase)
	{
		"oil_filter",
		"engine_air_filter",
		"cabin_air_filter"
	};

	internal static void QueueDisplayedFitmentAudit(this MainWindow window, string categoryCode, IReadOnlyList<ProductSummary> displayedProducts)
	{
		var vehicle = window.selectedVehicle;
		categoryCode = ServiceNavigationController.NormalizeServiceCategory(categoryCode);
		// A missing vehicle or one with a non-positive Id is never audited.
		if (vehicle == null || vehicle.Id <= 0 || !AuditedCategories.Contains(categoryCode))
		{
			return;
		}

		// Only the first 120 displayed products are kept, in display order, with text fields
		// trimmed.
		var displayed = displayedProducts
			.Take(120)
			.Select(product => new FitmentAuditDisplayedItem(
				product.Id.Trim(),
				product.Brand.Trim(),
				product.PartNumber.Trim(),
				product.Name.Trim(),
				product.FitmentVerified,
				product.PrimaryBrand))
			.ToArray();
		// Grades are uppercased, blanks dropped, deduplicated and sorted, so input order cannot
		// change the signature. For example, " 5w-30", "5W-30" and "0w-20" become ["0W-20",
		// "5W-30"], capped at 20.
		var oilGrades = window.matchedOilViscosities
			.Select(value => value.Trim().ToUpperInvariant())
			.Where(value => value.Length > 0)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
			.Take(20)
			.ToArray();
		var capturedAt = DateTimeOffset.UtcNow;
		// The business date comes from the local clock, while capturedAt is UTC.
		var businessDate = DateOnly.FromDateTime(DateTime.Now).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		// The signature leaves out the capture time and the user. The same display for the same
		// vehicle, category, station and day therefore yields the same event id. Quarts are
		// formatted with up to four decimals, so 5.5 becomes "5.5".
		var signature = string.Join(
			"|",
			businessDate,
			Environment.MachineName,
			window.settings.StationName ?? "",
			vehicle.Id.ToString(CultureInfo.InvariantCulture),
			categoryCode,
			string.Join(";", displayed.Select(item => $"{item.Brand}:{item.PartNumber}:{item.ProductId}:{item.FitmentVerified}")),
			string.Join(";", oilGrades),
			window.selectedQuarts.ToString("0.####", CultureInfo.InvariantCulture));
		// A zero or negative quart selection is stored as null.
		var snapshot = new FitmentAuditSnapshot(
			StableEventId(signature),
			capturedAt.ToString("O", CultureInfo.InvariantCulture),
			businessDate,
			Environment.MachineName,
			window.settings.StationName ?? "",
			window.currentUserId,
			window.currentUserName,
			vehicle.Id,
			window.activeOrderId,
			window.activeOrderNumber,
			vehicle.Year,
			vehicle.Make,
			vehicle.Model,
			vehicle.Trim,
			vehicle.Engine,
			vehicle.Vin,
			vehicle.Plate,
			vehicle.PlateState,
			categoryCode,
			displayed,
			oilGrades,
			window.selectedQuarts > 0m ? window.selectedQuarts : null,
			window.selectedOilCapacityWithoutFilterQuarts,
			window.selectedOilFilterAllowanceQuarts,
			window.selectedOilCapacityIncludesFilter,
			window.appVersionText);

		// Fire-and-forget: the caller never waits, and errors are handled inside the save.
		_ = SaveWithoutAffectingSaleAsync(window, snapshot);
	}

	internal static void QueueFitmentAuditCatchUp(this MainWindow window)
	{
		var previousBusinessDate = DateOnly.FromDateTime(DateTime.Today.AddDays(-1));
		_ = ReleaseAndUploadWithoutBlockingAsync(window, previousBusinessDate, "startup catch-up");
	}

	internal static async Task FlushFitmentAuditShiftCloseAsync(this MainWindow window)
	{
		var businessDate = DateOnly.FromDateTime(DateTime.Today);
		// Linked to the window lifetime, so either shutdown or the 20-second limit cancels every
		// step.
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(window.lifetime.Token);
		timeout.CancelAfter(TimeSpan.FromSeconds(20));
		try
		{
			// The steps run in sequence. An exception at any step skips the remaining ones.
			var released = await window.localStore.ReleaseFitmentAuditsThroughDateAsync(businessDate, timeout.Token).ConfigureAwait(true);
			var uploaded = await window.api.UploadReadyFitmentAuditsAsync(timeout.Token).ConfigureAwait(true);
			var finalized = await window.api.FinalizeFitmentAuditShiftCloseAsync(businessDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), timeout.Token).ConfigureAwait(true);
			FileLogger.Info($"Fitment audit shift-close pass completed. Released={released}; Uploaded={uploaded}; Finalized={finalized}.");
		}
		catch (OperationCanceledException)
		{
			FileLogger.Warning("Fitment audit shift-close pass timed out; encrypted local records remain queued for startup catch-up.");
		}
		catch (Exception exception)
		{
			FileLogger.Warning("Fitment audit shift-close pass was deferred; encrypted local records remain queued. Reason=" + exception.Message);
		}
	}

	private static async Task SaveWithoutAffectingSaleAsync(MainWindow window, FitmentAuditSnapshot snapshot)
	{
		try
		{
			// Cancellation from shutdown is swallowed without logging.
			await window.localStore.EnqueueFitmentAuditAsync(snapshot, window.lifetime.Token).ConfigureAwait(true);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception exception)
		{
			FileLogger.Warning($"Fitment audit capture was skipped without affecting the sale. Category={snapshot.CategoryCode}; Reason={exception.Message}");
		}
	}

	private static async Task ReleaseAndUploadWithoutBlockingAsync(MainWindow window, DateOnly throughDate, string trigger)
	{
		try
		{
			var released = await window.localStore.ReleaseFitmentAuditsThroughDateAsync(throughDate, window.lifetime.Token).ConfigureAwait(true);
			var uploaded = await window.api.UploadReadyFitmentAuditsAsync(window.lifetime.Token).ConfigureAwait(true);
			FileLogger.Info($"Fitment audit background pass completed. Trigger={trigger}; Released={released}; Uploaded={uploaded}");
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception exception)
		{
			FileLogger.Warning($"Fitment audit background pass was deferred; local records remain queued. Trigger={trigger}; Reason={exception.Message}");
		}
	}

	private static string StableEventId(string signature)
	{
		// The first 16 bytes of the SHA-256 hash of the UTF-8 signature become a deterministic
		// Guid.
		var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(signature));
		Span<byte> guid = stackalloc byte[16];
		bytes.AsSpan(0, 16).CopyTo(guid);
		return new Guid(guid).ToString("D");
	}
}

/// <summary>
/// One displayed product as recorded in a fitment audit snapshot.
/// </summary>
public sealed record FitmentAuditDisplayedItem(
	string ProductId,
	string Brand,
	string PartNumber,
	string Name,
	bool FitmentVerified,
	bool PrimaryBrand);
