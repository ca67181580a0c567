/*
 * Holds the invoice finder's six search boxes, its status message and its result cards, and runs a
 * search on one field at a time. The command and the view send requests through RequestSearchAsync
 * to the SearchRequested delegate set by the host. A caller such as the controller's
 * SearchInvoiceFinderAsync then runs SearchAsync, which checks the chosen field's text, queries
 * the API and fills Results with cards that carry each order. ResultsVisibility is computed, so
 * each change to Results is followed by an explicit change notification.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MelreVo;

/// <summary>
/// Owns Invoice &amp; Receipt Finder state. The hosting screen supplies the search operation,
/// the API client and the result accent.
/// </summary>
public sealed class InvoiceFinderWorkflow : ObservableViewModel
{
    private string invoiceText = "";
    private string vinText = "";
    private string plateText = "";
    private string customerText = "";
    private string emailText = "";
    private string addressText = "";
    private string message = "Choose one field and select its search button.";

    public ObservableCollection<ActionCard> Results { get; } = [];
    public InvoiceFinderWorkflow()
    {
        // The command parameter is the field key; a parameter that is not a string is ignored.
        SearchCommand = new RelayCommand(parameter =>
        {
            if (parameter is string field)
                RequestSearchAsync(field);
        });
    }
    public ICommand SearchCommand { get; }
    public Func<string, Task>? SearchRequested { get; set; }
    public string InvoiceText { get => invoiceText; set => SetProperty(ref invoiceText, value); }
    public string VinText { get => vinText; set => SetProperty(ref vinText, value); }
    public string PlateText { get => plateText; set => SetProperty(ref plateText, value); }
    public string CustomerText { get => customerText; set => SetProperty(ref customerText, value); }
    public string EmailText { get => emailText; set => SetProperty(ref emailText, value); }
    public string AddressText { get => addressText; set => SetProperty(ref addressText, value); }
    public string Message { get => message; private set => SetProperty(ref message, value); }
    public Visibility ResultsVisibility => Results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// With no SearchRequested handler attached, the request completes at once and does nothing.
    /// </summary>
    public Task RequestSearchAsync(string field) =>
        SearchRequested?.Invoke(field) ?? Task.CompletedTask;

    public void Reset(bool preserveSearch)
    {
        // Preserving touches nothing, so the earlier text, results and message all survive.
        if (preserveSearch) return;
        InvoiceText = "";
        VinText = "";
        PlateText = "";
        CustomerText = "";
        EmailText = "";
        AddressText = "";
        Results.Clear(); Message = "Choose one field and select its search button."; OnPropertyChanged(nameof(ResultsVisibility));
    }

    public async Task SearchAsync(ITechApiClient api, string field, Brush resultAccent, CancellationToken cancellationToken)
    {
        var (apiField, label, rawValue, minimumLength) = ResolveSearch(field);
        // Null input counts as empty, and surrounding whitespace is dropped before the length
        // check.
        var value = (rawValue ?? "").Trim();
        // Example: plate " A " trims to "A", whose length 1 is below the minimum of 2, so results
        // are cleared and the message asks for at least 2 characters.
        if (value.Length < minimumLength)
        {
            Results.Clear();
            // Only the invoice number has a minimum of 1, which gives the wording "Enter an
            // invoice number to search."
            Message = minimumLength == 1
                ? $"Enter an {label} to search."
                : $"Enter at least {minimumLength} characters of the {label}.";
            OnPropertyChanged(nameof(ResultsVisibility));
            return;
        }

        // Results are cleared and visibility is raised before the await, so old cards disappear
        // while the request runs.
        Message = $"Searching this store by {label}…";
        Results.Clear();
        OnPropertyChanged(nameof(ResultsVisibility));

        // The literal arguments "all", 1 and 20 are passed as they are; Take(20) caps the cards at
        // 20 whatever the call returns.
        var orders = await api.SearchOrdersAsync(apiField, value, "all", 1, 20, cancellationToken);
        foreach (var order in orders.Take(20))
        {
            var invoiceDisplay = InvoiceIdentityPresentation.DisplayNumber(
                order.InvoiceNumber,
                order.OrderNumber);
            // Each card has Id "reprint-order" and keeps the order as its Payload; the title falls
            // back to plain "Invoice" when there is no display number.
            Results.Add(new ActionCard
            {
                Id = "reprint-order",
                Title = string.IsNullOrWhiteSpace(invoiceDisplay) ? "Invoice" : $"Invoice {invoiceDisplay}",
                Subtitle = Join(order.Date, order.Customer, order.Vehicle),
                Meta = Join(order.Plate, order.Vin, order.Status, order.Total.ToString("C")),
                Icon = "\uE8A5",
                Accent = resultAccent,
                IsTransactionSummary = true,
                Payload = order
            });
        }

        // Example: one result gives "1 matching invoice found by VIN. …", while three give "3
        // matching invoices …".
        Message = Results.Count == 0
            ? $"No invoice or receipt matched that {label}. Check the value and try again."
            : $"{Results.Count} matching invoice{(Results.Count == 1 ? "" : "s")} found by {label}. Select one to view or print.";
        OnPropertyChanged(nameof(ResultsVisibility));
    }

    /// <summary>
    /// Any unknown field key, null included, falls through to the invoice-number search.
    /// </summary>
    private (string ApiField, string Label, string Value, int MinimumLength) ResolveSearch(string field) => field switch
    {
        // Server-side field names are the API contract; the screen only chooses one
        // at a time so searches never silently combine filters.
        "vin" => ("vin", "VIN", VinText, 4),
        "plate" => ("plate", "plate", PlateText, 2),
        "customer" => ("customer_name", "customer name", CustomerText, 2),
        "email" => ("email", "email", EmailText, 3),
        "address" => ("address", "address", AddressText, 3),
        _ => ("invoice_number", "invoice number", InvoiceText, 1),
    };

    /// <summary>
    /// Drops null or blank parts, trims the rest and joins them with a spaced slash; for example
    /// ("a ", "", "b") gives "a  /  b".
    /// </summary>
    private static string Join(params string[] values) => string.Join("  /  ", values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()));
}
