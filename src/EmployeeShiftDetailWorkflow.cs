/*
 * View model behind the employee shift report. LoadAsync fetches one shift through the API client
 * and exposes it as Detail plus a Tenders collection for binding. The display properties are
 * computed from Detail with fallback text, so each load raises their change notifications by hand.
 * Loading and error states appear both as flags and as Visibility values, and failures are
 * captured in ErrorText instead of being thrown.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Windows;

namespace MelreVo;

public sealed class EmployeeShiftDetailWorkflow : ObservableViewModel
{
    private EmployeeShiftDetail? detail;
    /// <summary>
    /// This is the default range until the first load, and the setter passes every value through
    /// ShiftsWorkflow.NormalizeRange.
    /// </summary>
    private string returnRange = "current_week";
    private bool isLoading;
    private string errorText = "";

    public EmployeeShiftDetail? Detail
    {
        get => detail;
        private set => SetProperty(ref detail, value);
    }

    /// <summary>
    /// One collection instance is cleared and refilled on each load, so bindings to it stay
    /// attached across loads.
    /// </summary>
    public ObservableCollection<EmployeeShiftTenderTotal> Tenders { get; } = [];

    public string ReturnRange
    {
        get => returnRange;
        private set => SetProperty(ref returnRange, ShiftsWorkflow.NormalizeRange(value));
    }

    public string ErrorText
    {
        get => errorText;
        private set
        {
            // ErrorVisibility is derived from ErrorText, so its notification is raised only when
            // SetProperty reports a change.
            if (SetProperty(ref errorText, value))
            {
                OnPropertyChanged(nameof(ErrorVisibility));
            }
        }
    }

    public bool IsLoading
    {
        get => isLoading;
        private set
        {
            if (SetProperty(ref isLoading, value))
            {
                OnPropertyChanged(nameof(LoadingVisibility));
            }
        }
    }

    public Visibility ErrorVisibility => string.IsNullOrWhiteSpace(ErrorText)
        ? Visibility.Collapsed
        : Visibility.Visible;

    public Visibility LoadingVisibility => IsLoading ? Visibility.Visible : Visibility.Collapsed;

    public string UserName => FirstNonBlank(Detail?.UserName, "Employee shift");
    public string Role => FirstNonBlank(Detail?.Role, "Role not recorded");
    public string ClockInTime => FirstNonBlank(Detail?.ClockIn, "Not recorded");
    public string ClockInDate => FirstNonBlank(Detail?.ClockInDate, "Date unavailable");
    /// <summary>
    /// An open shift shows "Clocked In" even if a clock-out value is present.
    /// </summary>
    public string ClockOutTime => Detail?.IsOpen == true
        ? "Clocked In"
        : FirstNonBlank(Detail?.ClockOut, "Not recorded");
    public string ClockOutDate => Detail?.IsOpen == true
        ? "Active shift"
        : FirstNonBlank(Detail?.ClockOutDate, "Date unavailable");
    /// <summary>
    /// With no detail, zero minutes is formatted rather than leaving the field blank.
    /// </summary>
    public string Duration => ShiftLedgerPresentation.FormatMinutes(Detail?.DurationMinutes ?? 0);
    public string Orders => (Detail?.OrderCount ?? 0).ToString("N0", CultureInfo.CurrentCulture);
    public string Payments => (Detail?.GrossPayments ?? 0).ToString("C", CultureInfo.CurrentCulture);
    public string Refunds => (Detail?.RefundsProcessed ?? 0).ToString("C", CultureInfo.CurrentCulture);
    public string NetActivity => (Detail?.NetPaymentActivity ?? 0).ToString("C", CultureInfo.CurrentCulture);
    public string CashTotal => (Detail?.CashTotal ?? 0).ToString("C", CultureInfo.CurrentCulture);
    public string AttributionNote => FirstNonBlank(
        Detail?.AttributionNote,
        "No attributed payments were recorded for this shift.");
    public string UnsupportedFinancialNote =>
        "Employee tips and employee service charges are not currently recorded as separate PitPro values, so this report does not estimate them.";

    public async Task LoadAsync(ITechApiClient api, long timeClockId, string returnRange, CancellationToken cancellationToken)
    {
        ReturnRange = returnRange;
        // The previous shift's data is cleared and announced before the await, so the view never
        // shows the old employee while the new one loads.
        Detail = null;
        Tenders.Clear();
        ErrorText = "";
        NotifyDetailProperties();
        IsLoading = true;
        try
        {
            var loaded = await api.GetEmployeeShiftDetailAsync(timeClockId, cancellationToken);
            Detail = loaded;
            // A null tender list from the API is treated as empty.
            foreach (var tender in loaded.Tenders ?? [])
            {
                Tenders.Add(tender);
            }
            NotifyDetailProperties();
        }
        catch (Exception exception)
        {
            ErrorText = exception.Message;
        }
        finally
        {
            // This runs on both success and failure, so the loading indicator is always cleared.
            IsLoading = false;
        }
    }

    private void NotifyDetailProperties()
    {
        foreach (var name in new[]
        {
            nameof(UserName), nameof(Role), nameof(ClockInTime), nameof(ClockInDate),
            nameof(ClockOutTime), nameof(ClockOutDate), nameof(Duration), nameof(Orders),
            nameof(Payments), nameof(Refunds), nameof(NetActivity), nameof(CashTotal),
            nameof(AttributionNote)
        })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// Trims each candidate and returns the first non-empty one, so (" ", "Not recorded") yields
    /// "Not recorded". If all values are blank or null, it returns an empty string.
    /// </summary>
    private static string FirstNonBlank(params string?[] values)
        => values.Select(value => (value ?? "").Trim()).FirstOrDefault(value => value.Length > 0) ?? "";
}
