using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;

namespace MelreVo;
/// <summary>
/// Presents one fleet-account receipt and one or more selected terminal invoices as a durable payment amount.
/// </summary>
public sealed class FleetPaymentWorkflow
    : ObservableViewModel
{
    /// <summary>
    /// Only these spellings are stored in SelectedMethod; SelectMethod maps any other input,
    /// including null, to "Cash".
    /// </summary>
    private static readonly string[] AllowedMethods = ["Cash", "Card", "Check"];
    private string heading = "Record fleet payment";
    private string accountName = "Fleet account";
    private string contextDescription = "Record a payment received for this fleet account.";
    private string balanceCaption = "ACCOUNT BALANCE";
    private string balanceText = "$0.00";
    private string invoiceNumber = "";
    private string invoiceMeta = "";
    private decimal fullBalance;
    private bool invoicePayment;
    private bool batchPayment;
    private int selectedInvoiceCount;
    private string amountText = "";
    private string referenceText = "";
    private string selectedMethod = "Cash";
    private string errorMessage = "";
    private bool isSubmitting;
    /// <summary>
    /// Gets the screen title for the selected payment context.
    /// </summary>
    public string Heading
    {
        get => heading;
        private set => SetProperty(ref heading, value);
    }
    /// <summary>
    /// Gets the displayed fleet account name.
    /// </summary>
    public string AccountName
    {
        get => accountName;
        private set => SetProperty(ref accountName, value);
    }
    /// <summary>
    /// Gets the explanation for the selected receivable context.
    /// </summary>
    public string ContextDescription
    {
        get => contextDescription;
        private set => SetProperty(ref contextDescription, value);
    }
    /// <summary>
    /// Gets the balance card heading.
    /// </summary>
    public string BalanceCaption
    {
        get => balanceCaption;
        private set => SetProperty(ref balanceCaption, value);
    }
    /// <summary>
    /// Gets the displayed payable balance.
    /// </summary>
    public string BalanceText
    {
        get => balanceText;
        private set => SetProperty(ref balanceText, value);
    }
    /// <summary>
    /// Gets the selected invoice number when one invoice is being paid.
    /// </summary>
    public string InvoiceNumber
    {
        get => invoiceNumber;
        private set => SetProperty(ref invoiceNumber, value);
    }
    /// <summary>
    /// Gets secondary invoice context.
    /// </summary>
    public string InvoiceMeta
    {
        get => invoiceMeta;
        private set => SetProperty(ref invoiceMeta, value);
    }
    /// <summary>
    /// Gets whether the screen is collecting payment for one specific invoice.
    /// </summary>
    public bool IsInvoicePayment
    {
        get => invoicePayment;
        private set
        {
            if (SetProperty(ref invoicePayment, value))
            {
                OnPropertyChanged(nameof(InvoiceVisibility));
            }
        }
    }
    /// <summary>
    /// Gets whether the amount equals the combined balance of selected invoices.
    /// </summary>
    public bool IsBatchPayment
    {
        get => batchPayment;
        private set
        {
            if (!SetProperty(ref batchPayment, value))
            {
                return;
            }
            OnPropertyChanged(nameof(CanEditAmount));
            OnPropertyChanged(nameof(FullBalanceLabel));
            OnPropertyChanged(nameof(SubmitButtonText));
        }
    }
    /// <summary>
    /// Gets the number of selected invoices in a batch payment.
    /// </summary>
    public int SelectedInvoiceCount
    {
        get => selectedInvoiceCount;
        private set => SetProperty(ref selectedInvoiceCount, value);
    }
    /// <summary>
    /// Gets the invoice-only card visibility.
    /// </summary>
    public Visibility InvoiceVisibility =>
        IsInvoicePayment ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Gets the quick-fill action's semantic label.
    /// </summary>
    public string FullBalanceLabel =>
        IsBatchPayment
            ? "Selected invoice total"
            : IsInvoicePayment ? "Use invoice balance" : "Use account balance";
    /// <summary>
    /// Gets or sets the cleaned dollar amount text.
    /// </summary>
    public string AmountText
    {
        get => amountText;
        set
        {
            // The raw value is cleaned before SetProperty compares it, so an edit that cleans to
            // the current text raises no change and leaves any error in place.
            if (SetProperty(ref amountText, DecimalOnly(value)))
            {
                ClearError();
                // CanSubmit depends on the parsed amount and has no backing field, so it must be
                // raised whenever the text changes.
                OnPropertyChanged(nameof(CanSubmit));
            }
        }
    }
    /// <summary>
    /// Gets or sets operator-entered check or remittance notes.
    /// </summary>
    public string ReferenceText
    {
        get => referenceText;
        // Only leading whitespace is removed while typing so trailing spaces between words
        // survive; NormalizedReference trims both ends at submit time.
        set => SetProperty(ref referenceText, (value ?? "").TrimStart());
    }
    /// <summary>
    /// Gets the selected canonical payment method.
    /// </summary>
    public string SelectedMethod
    {
        get => selectedMethod;
        private set
        {
            if (!SetProperty(ref selectedMethod, value))
            {
                return;
            }
            OnPropertyChanged(nameof(IsCashSelected));
            OnPropertyChanged(nameof(IsCardSelected));
            OnPropertyChanged(nameof(IsCheckSelected));
        }
    }
    /// <summary>
    /// Gets whether cash payment is selected.
    /// </summary>
    public bool IsCashSelected => SelectedMethod == "Cash";
    /// <summary>
    /// Gets whether card payment is selected.
    /// </summary>
    public bool IsCardSelected => SelectedMethod == "Card";
    /// <summary>
    /// Gets whether check payment is selected.
    /// </summary>
    public bool IsCheckSelected => SelectedMethod == "Check";
    /// <summary>
    /// Gets the current local validation or request error.
    /// </summary>
    public string ErrorMessage
    {
        get => errorMessage;
        private set
        {
            if (SetProperty(ref errorMessage, value))
            {
                OnPropertyChanged(nameof(ErrorVisibility));
            }
        }
    }
    /// <summary>
    /// Gets the error banner visibility.
    /// </summary>
    public Visibility ErrorVisibility =>
        string.IsNullOrWhiteSpace(ErrorMessage)
            ? Visibility.Collapsed
            : Visibility.Visible;
    /// <summary>
    /// Gets or sets whether payment submission is in progress.
    /// </summary>
    public bool IsSubmitting
    {
        get => isSubmitting;
        set
        {
            if (!SetProperty(ref isSubmitting, value))
            {
                return;
            }
            OnPropertyChanged(nameof(CanSubmit));
            OnPropertyChanged(nameof(CanInteract));
            OnPropertyChanged(nameof(CanEditAmount));
            OnPropertyChanged(nameof(SubmitButtonText));
        }
    }
    /// <summary>
    /// Gets whether selectors and text input should be enabled.
    /// </summary>
    public bool CanInteract => !IsSubmitting;
    /// <summary>
    /// Gets whether the dollar amount may be edited.
    /// </summary>
    public bool CanEditAmount =>
        !IsSubmitting && !IsBatchPayment;
    /// <summary>
    /// Gets whether the form has a valid positive amount and no active submit.
    /// </summary>
    public bool CanSubmit =>
        !IsSubmitting && TryGetAmount(out _);
    /// <summary>
    /// Gets the primary button text.
    /// </summary>
    public string SubmitButtonText =>
        IsSubmitting ? "Posting payment..." :
        IsBatchPayment
            ? $"Apply payment to {SelectedInvoiceCount:N0} {(SelectedInvoiceCount == 1 ? "invoice" : "invoices")}"
            : IsInvoicePayment
                ? "Apply payment to invoice"
                : "Apply account payment";
    /// <summary>
    /// Starts a fresh payment context from the selected account or invoice.
    /// </summary>
    /// <param name="account">Selected fleet account.</param>
    /// <param name="order">Selected invoice, or <see langword="null"/> for account receipt.</param>
    /// <param name="preferredMethod">Last successful terminal default method.</param>
    public void Begin(
        FleetAccountSummary account,
        OrderSummary? order,
        string preferredMethod)
    {
        // Only a selected invoice is normalized; an account receipt uses the account balance as
        // given.
        if (order is not null)
        {
            order = FleetReceivablePolicy.Normalize(order);
        }
        AccountName = string.IsNullOrWhiteSpace(account.Name)
            ? "Fleet account"
            : account.Name;
        IsBatchPayment = false;
        SelectedInvoiceCount = order is null ? 0 : 1;
        IsInvoicePayment = order is not null;
        // A negative balance, such as an account in credit, is shown and quick-filled as zero
        // rather than as a negative amount due.
        fullBalance = Math.Max(0m, order?.BalanceDue ?? account.Balance);
        Heading =
            order is null
                ? "Record account payment"
                : "Pay fleet invoice";
        ContextDescription =
            order is null
                ? "This payment is automatically applied to the oldest outstanding invoices first."
                : "This payment is applied only to the selected completed invoice.";
        BalanceCaption =
            order is null ? "ACCOUNT BALANCE" : "INVOICE BALANCE";
        BalanceText = fullBalance.ToString(
            "C",
            CultureInfo.CurrentCulture);
        InvoiceNumber = order is null
            ? ""
            : string.IsNullOrWhiteSpace(order.InvoiceNumber)
                ? order.OrderNumber
                : order.InvoiceNumber;
        InvoiceMeta = order is null
            ? ""
            : string.Join(
                " · ",
                new[] { order.Vehicle, order.Plate, order.Date }
                    .Where(value => !string.IsNullOrWhiteSpace(value)));
        // An invoice payment pre-fills the invoice balance, while an account payment starts empty
        // so the operator must enter an amount.
        AmountText = order is null
            ? ""
            : fullBalance.ToString("0.00", CultureInfo.CurrentCulture);
        ReferenceText = "";
        SelectMethod(preferredMethod);
        ErrorMessage = "";
        // Resetting IsSubmitting last means CanSubmit and CanEditAmount are re-raised after the
        // new amount and context are in place.
        IsSubmitting = false;
        // These labels depend on several flags that may not have changed since the previous
        // context, so they are raised explicitly.
        OnPropertyChanged(nameof(FullBalanceLabel));
        OnPropertyChanged(nameof(SubmitButtonText));
    }
    /// <summary>
    /// Starts a screen that will settle every supplied completed invoice with one account receipt.
    /// </summary>
    /// <param name="account">Selected fleet account.</param>
    /// <param name="orders">Completed invoices selected from the invoice browser.</param>
    /// <param name="preferredMethod">Last successful terminal default method.</param>
    public void BeginBatch(
        FleetAccountSummary account,
        IReadOnlyList<OrderSummary> orders,
        string preferredMethod)
    {
        // Invoices at or below half a cent are dropped, and duplicate Ids keep only their first
        // occurrence. Sorting by Id gives the invoice preview a fixed order whatever order the
        // selection arrived in.
        var selectedInvoices = orders
            .Select(FleetReceivablePolicy.Normalize)
            .Where(order => order.BalanceDue > 0.0005m)
            .GroupBy(order => order.Id)
            .Select(group => group.First())
            .OrderBy(order => order.Id)
            .ToArray();
        // Throws before any property is touched, so a rejected selection leaves the previous
        // context on screen.
        if (selectedInvoices.Length == 0)
        {
            throw new InvalidOperationException(
                "Select at least one outstanding fleet invoice.");
        }
        AccountName = string.IsNullOrWhiteSpace(account.Name)
            ? "Fleet account"
            : account.Name;
        // Batch mode also sets IsInvoicePayment so the invoice card is shown and
        // ExceedsAvailableBalance applies the combined total as a cap.
        IsInvoicePayment = true;
        IsBatchPayment = true;
        SelectedInvoiceCount = selectedInvoices.Length;
        // Each balance is summed exactly and only the total is rounded to cents; for example
        // 10.005 + 0.004 gives 10.009, which rounds to 10.01.
        fullBalance = decimal.Round(
            selectedInvoices.Sum(order => order.BalanceDue),
            2,
            MidpointRounding.AwayFromZero);
        Heading = $"Pay {selectedInvoices.Length:N0} fleet "
            + (selectedInvoices.Length == 1 ? "invoice" : "invoices");
        ContextDescription =
            "One payment will settle every selected invoice. The backend verifies every live balance "
            + "before applying any payment.";
        BalanceCaption = "SELECTED BALANCE";
        BalanceText = fullBalance.ToString("C", CultureInfo.CurrentCulture);
        InvoiceNumber =
            $"{selectedInvoices.Length:N0} "
            + (selectedInvoices.Length == 1 ? "invoice" : "invoices") + " selected";
        // Only the first three invoice numbers are listed; with five invoices the text reads "A ·
        // B · C · +2 more".
        InvoiceMeta = string.Join(
            " · ",
            selectedInvoices
                .Take(3)
                .Select(order => string.IsNullOrWhiteSpace(order.InvoiceNumber)
                    ? order.OrderNumber : order.InvoiceNumber));
        if (selectedInvoices.Length > 3)
        {
            InvoiceMeta += $" · +{selectedInvoices.Length - 3:N0} more";
        }
        // The batch amount is fixed to the total because CanEditAmount is false, and
        // MatchesRequiredBatchTotal rejects any other value.
        AmountText = fullBalance.ToString("0.00", CultureInfo.CurrentCulture);
        ReferenceText = "";
        SelectMethod(preferredMethod);
        ErrorMessage = "";
        IsSubmitting = false;
        OnPropertyChanged(nameof(FullBalanceLabel));
        OnPropertyChanged(nameof(SubmitButtonText));
        // CanEditAmount is raised again because IsBatchPayment may already have been true from an
        // earlier batch, in which case its setter raised nothing.
        OnPropertyChanged(nameof(CanEditAmount));
    }
    /// <summary>
    /// Selects a method when it is one of the canonical values.
    /// </summary>
    /// <param name="method">Candidate method.</param>
    public void SelectMethod(string? method)
    {
        // The stored value is the entry from AllowedMethods, so "card" becomes "Card" and the
        // IsXSelected comparisons, which are case-sensitive, still match.
        SelectedMethod = AllowedMethods.Contains(method ?? "", StringComparer.OrdinalIgnoreCase)
            ? AllowedMethods.First(item =>
                item.Equals(method, StringComparison.OrdinalIgnoreCase))
            : "Cash";
        ClearError();
    }
    /// <summary>
    /// Fills the amount with the known full account or invoice balance.
    /// </summary>
    public void UseFullBalance()
    {
        // A zero balance leaves the current text alone, because "0.00" would never pass
        // TryGetAmount.
        if (fullBalance > 0m)
        {
            AmountText = fullBalance.ToString(
                "0.00",
                CultureInfo.CurrentCulture);
        }
    }
    /// <summary>
    /// Tries to parse the cleaned amount field.
    /// </summary>
    /// <param name="amount">Rounded positive amount.</param>
    public bool TryGetAmount(out decimal amount)
    {
        // DecimalOnly always stores '.', so the text is read with the invariant culture; in a
        // culture whose decimal separator is ',' a current-culture parse would read the dot as
        // grouping. Zero and negative amounts are rejected.
        var success = decimal.TryParse(
                AmountText,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out amount)
            && amount > 0m;
        // Rounding happens after the positivity check, so 0.004 passes as positive but is returned
        // as 0.00.
        amount = success
            ? decimal.Round(amount, 2, MidpointRounding.AwayFromZero)
            : 0m;
        return success;
    }
    /// <summary>
    /// Prevents an overpayment against the exact selected invoice balance.
    /// </summary>
    /// <param name="amount">Normalized payment amount.</param>
    public bool ExceedsAvailableBalance(decimal amount) =>
        IsInvoicePayment && amount > fullBalance + 0.0005m;
    /// <summary>
    /// Determines whether a normalized batch amount equals the displayed
    /// combined selected balance.
    /// </summary>
    /// <param name="amount">Normalized amount collected from the operator.</param>
    public bool MatchesRequiredBatchTotal(decimal amount) =>
        !IsBatchPayment || Math.Abs(amount - fullBalance) <= 0.0005m;
    /// <summary>
    /// Gets the note that should be submitted, using a useful default when empty.
    /// </summary>
    public string NormalizedReference =>
        string.IsNullOrWhiteSpace(ReferenceText)
            ? "SyviDex POS fleet account payment"
            : ReferenceText.Trim();
    /// <summary>
    /// Sets a human-readable submission error.
    /// </summary>
    /// <param name="message">Error text.</param>
    public void SetError(string? message)
    {
        ErrorMessage = string.IsNullOrWhiteSpace(message)
            ? "The payment could not be posted."
            : message.Trim();
    }
    /// <summary>
    /// Clears the current submission error.
    /// </summary>
    public void ClearError()
    {
        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            ErrorMessage = "";
        }
    }
    /// <summary>
    /// Clears entry and submit state without discarding the selected context.
    /// </summary>
    public void Reset()
    {
        AmountText = "";
        ReferenceText = "";
        ErrorMessage = "";
        IsSubmitting = false;
    }
    private static string DecimalOnly(string? value)
    {
        var source = value ?? "";
        var cleaned = new StringBuilder(source.Length);
        var hasSeparator = false;
        foreach (var item in source)
        {
            if (char.IsDigit(item))
            {
                cleaned.Append(item);
            }
            else if (!hasSeparator && (item == ',' || item == '.'))
            {
                cleaned.Append('.');
                hasSeparator = true;
            }
        }
        return cleaned.ToString();
    }
}
