/*
 * StoreShiftExecutionCoordinator passes shift reads and changes to the API client, and
 * StoreShiftWorkflow holds the shift form's state for binding. The coordinator asks its factory
 * for a client on each call and passes the same cancellation token to all of them; its
 * close-with-open-orders refuses first when any order is unconfirmed. The workflow's closing flag
 * and status choose every label, and Open, UpdateStatus and Close change them, then raise
 * notifications for the derived texts.
 */
using System.Globalization;

namespace MelreVo;

/// <summary>
/// Holds either a status with a count of 0, or no status with the number of unconfirmed orders that
/// stopped the close.
/// </summary>
public sealed record StoreShiftCloseOpenOrdersResult(
    StoreShiftStatus? Status,
    int OfflineOrderCount);

public sealed class StoreShiftExecutionCoordinator
{
    private readonly Func<ITechApiClient> api;
    private readonly CancellationToken cancellationToken;

    public StoreShiftExecutionCoordinator(
        Func<ITechApiClient> api,
        CancellationToken cancellationToken)
    {
        this.api = api;
        this.cancellationToken = cancellationToken;
    }

    public Task<StoreShiftStatus> GetStatusAsync()
    {
        return api().GetStoreShiftStatusAsync(cancellationToken);
    }

    public Task<StoreShiftStatus> OpenAsync(decimal openingCash)
    {
        return api().OpenStoreShiftAsync(openingCash, cancellationToken);
    }

    public Task<StoreShiftStatus> CloseAsync(decimal countedCash)
    {
        return api().CloseStoreShiftAsync(countedCash, cancellationToken);
    }

    public Task<IReadOnlyList<OpenOrderSummary>> GetOpenOrdersAsync()
    {
        return api().GetOpenOrdersAsync(cancellationToken);
    }

    /// <summary>
    /// Reads the open orders and sends the close through one client. Orders with a negative Id
    /// count as unconfirmed: ids 12, -1 and -2 give 2, and the close is not sent.
    /// </summary>
    public async Task<StoreShiftCloseOpenOrdersResult> CloseWithOpenOrdersAsync(decimal countedCash)
    {
        var currentApi = api();
        var orders = await currentApi.GetOpenOrdersAsync(cancellationToken);
        var unconfirmedOrders = orders.Count(static order => order.Id < 0);

        if (unconfirmedOrders > 0)
        {
            return new StoreShiftCloseOpenOrdersResult(
                Status: null,
                OfflineOrderCount: unconfirmedOrders);
        }

        var status = await currentApi.CloseStoreShiftWithOpenOrdersAsync(
            countedCash,
            cancellationToken);

        return new StoreShiftCloseOpenOrdersResult(status, 0);
    }

    /// <summary>
    /// Matches the refusal by text: it needs "open order" plus either "close or void" or "before
    /// closing", in any case. For example, "2 open orders must be voided" does not match.
    /// </summary>
    public static bool IsOpenOrderBlock(Exception exception)
    {
        var message = exception.Message;
        return message.Contains("open order", StringComparison.OrdinalIgnoreCase)
               && (message.Contains("close or void", StringComparison.OrdinalIgnoreCase)
                   || message.Contains("before closing", StringComparison.OrdinalIgnoreCase));
    }
}

public sealed class StoreShiftWorkflow : ObservableViewModel
{
    private string amountText = "";
    private string message = "";
    private bool closing;
    private StoreShiftStatus? status;

    public string AmountText
    {
        get => amountText;
        set => SetProperty(ref amountText, value ?? "");
    }

    public string Message
    {
        get => message;
        set => SetProperty(ref message, value ?? "");
    }

    public string Eyebrow => closing ? "CLOSE SHIFT" : "OPEN SHIFT";
    public string Title => closing ? "Count the cash drawer" : "Enter starting drawer cash";

    public string Subtitle
    {
        get
        {
            if (!closing)
            {
                return "Enter the cash already in the drawer before sales begin or work resumes.";
            }

            return status?.IsLocalJournal == true
                ? "Count the cash physically in the drawer. The count will be saved with this shift."
                : "Count all cash physically in the drawer. PitPro POS will calculate the over / short amount and preserve the closeout.";
        }
    }

    public string AmountLabel => closing ? "Counted Drawer Cash ($)" : "Starting Drawer Cash ($)";
    public string SubmitText => closing ? "Close Shift" : "Open Shift";

    public string ScheduleText
    {
        get
        {
            // Hours show for a server shift, or for a local journal shift that has both times;
            // "06:00" and "23:00" read "6:00 AM–11:00 PM" under an English culture. A local shift
            // without both times shows only its location name, and with no status the default
            // hours show.
            if (status is not null &&
                (!status.IsLocalJournal ||
                 !string.IsNullOrWhiteSpace(status.OpenTime) && !string.IsNullOrWhiteSpace(status.CloseTime)))
            {
                return $"{status.LocationName} · {FormatTime(status.OpenTime)}–{FormatTime(status.CloseTime)}";
            }

            return status?.LocationName ?? "Default hours: 6:00 AM–11:00 PM";
        }
    }

    public string ExpectedText
    {
        get
        {
            // Expected cash shows only when closing a server shift. A local journal has none, and
            // opening, or closing with no status, shows the opening hint.
            if (closing && status?.IsLocalJournal == true)
            {
                return "Expected drawer cash is not available yet.";
            }

            return closing && status is not null
                ? $"Expected drawer cash: {status.ExpectedCash:C}"
                : "Opening cash may be $0.00.";
        }
    }

    /// <summary>
    /// Closing starts with an empty amount so the count is typed fresh, while opening starts at
    /// "0.00". The message starts as the status message, or empty.
    /// </summary>
    public void Open(bool isClosing, StoreShiftStatus? currentStatus)
    {
        closing = isClosing;
        status = currentStatus;
        AmountText = closing ? "" : "0.00";
        Message = status?.Message ?? "";
        RefreshPresentation();
    }

    public void UpdateStatus(StoreShiftStatus currentStatus)
    {
        status = currentStatus;
        RefreshPresentation();
    }

    /// <summary>
    /// Leaves AmountText unchanged; the next Open sets it.
    /// </summary>
    public void Close()
    {
        Message = "";
        closing = false;
        status = null;
        RefreshPresentation();
    }

    /// <summary>
    /// AmountText and Message notify through their setters, so only the derived texts are raised
    /// here.
    /// </summary>
    private void RefreshPresentation()
    {
        OnPropertyChanged(nameof(Eyebrow));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(AmountLabel));
        OnPropertyChanged(nameof(SubmitText));
        OnPropertyChanged(nameof(ScheduleText));
        OnPropertyChanged(nameof(ExpectedText));
    }

    /// <summary>
    /// Text that is not HH:mm or HH:mm:ss is returned unchanged.
    /// </summary>
    private static string FormatTime(string value)
    {
        return DateTime.TryParseExact(
                   value,
                   ["HH:mm", "HH:mm:ss"],
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.None,
                   out var parsed)
            ? parsed.ToString("h:mm tt", CultureInfo.CurrentCulture)
            : value;
    }
}
