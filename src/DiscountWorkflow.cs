using System.Globalization;
using System.Text;
using System.Windows;

namespace MelreVo;

/// <summary>
/// Holds the discount or coupon entry for the open invoice. The amount, the percent and the
/// wanted invoice total are three ways to enter one discount: entering one clears the others,
/// and a wanted total is turned into the amount that reaches it.
/// </summary>
public sealed class DiscountWorkflow : ObservableViewModel
{
    private decimal subtotal;
    private decimal tax;
    private string taxMode = "after_tax";
    private string mode = "discount";
    private string title = "Apply discount";
    private string subtitle = "";
    private string couponCode = "";
    private string reason = "";
    private string amountText = "";
    private string percentText = "";
    private string targetTotalText = "";
    private IReadOnlyList<string> reasons = Array.Empty<string>();

    /// <summary>
    /// "coupon" when the overlay was opened for a coupon, otherwise "discount".
    /// </summary>
    public string Mode
    {
        get => mode;
        private set
        {
            if (SetProperty(ref mode, value))
            {
                NotifyReasonState();
                OnPropertyChanged(nameof(CouponCodeVisibility));
            }
        }
    }

    public string Title { get => title; set => SetProperty(ref title, value ?? ""); }
    public string Subtitle { get => subtitle; set => SetProperty(ref subtitle, value ?? ""); }
    public string CouponCode { get => couponCode; set => SetProperty(ref couponCode, (value ?? "").TrimStart()); }
    public string Reason { get => reason; set => SetProperty(ref reason, value ?? ""); }

    public IReadOnlyList<string> Reasons
    {
        get => reasons;
        private set
        {
            if (SetProperty(ref reasons, value ?? Array.Empty<string>()))
            {
                NotifyReasonState();
            }
        }
    }

    public Visibility ReasonDropdownVisibility => DiscountReasonPresentation.UseDropdown(Mode, Reasons) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ReasonTextBoxVisibility => DiscountReasonPresentation.UseDropdown(Mode, Reasons) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility CouponCodeVisibility => Mode == "coupon" ? Visibility.Visible : Visibility.Collapsed;

    public string AmountText
    {
        get => amountText;
        set
        {
            var next = NumberOnly(value);
            if (!SetProperty(ref amountText, next) || next.Length == 0)
            {
                return;
            }

            SetEntry(ref percentText, "", nameof(PercentText));
            SetEntry(ref targetTotalText, "", nameof(TargetTotalText));
        }
    }

    public string PercentText
    {
        get => percentText;
        set
        {
            var next = NumberOnly(value);
            if (!SetProperty(ref percentText, next) || next.Length == 0)
            {
                return;
            }

            SetEntry(ref amountText, "", nameof(AmountText));
            SetEntry(ref targetTotalText, "", nameof(TargetTotalText));
        }
    }

    /// <summary>
    /// The invoice total wanted after the discount. A total that parses becomes the amount; a
    /// total above the current one gives 0.00, which the submit rejects.
    /// </summary>
    public string TargetTotalText
    {
        get => targetTotalText;
        set
        {
            var next = NumberOnly(value);
            if (!SetProperty(ref targetTotalText, next))
            {
                return;
            }

            SetEntry(ref percentText, "", nameof(PercentText));
            SetEntry(
                ref amountText,
                decimal.TryParse(next, NumberStyles.Number, CultureInfo.CurrentCulture, out var target)
                    ? AmountForTargetTotal(target).ToString("0.00", CultureInfo.CurrentCulture)
                    : "",
                nameof(AmountText));
        }
    }

    /// <summary>
    /// Takes the invoice figures the entries are read against. Any mode other than "pre_tax"
    /// discounts after tax.
    /// </summary>
    public void Configure(decimal subtotal, decimal tax, string couponMode)
    {
        this.subtotal = Math.Max(0m, subtotal);
        this.tax = Math.Max(0m, tax);
        taxMode = PaymentWorkflowPolicy.NormalizeDiscountTaxMode(couponMode);
    }

    /// <summary>
    /// Opens a blank entry in the given mode. With a reason list in use the first reason is
    /// preselected.
    /// </summary>
    public void Initialize(string mode, IReadOnlyList<string> reasons)
    {
        Mode = string.Equals(mode?.Trim(), "coupon", StringComparison.OrdinalIgnoreCase) ? "coupon" : "discount";
        Reasons = reasons;
        Title = Mode == "coupon" ? "Apply coupon" : "Apply discount";
        Subtitle = taxMode == "pre_tax"
            ? $"Taken from the {subtotal.ToString("C", CultureInfo.CurrentCulture)} subtotal before tax."
            : $"Taken from the {(subtotal + tax).ToString("C", CultureInfo.CurrentCulture)} total after tax.";
        CouponCode = "";
        Reason = DiscountReasonPresentation.UseDropdown(Mode, Reasons) ? Reasons[0] : "";
        SetEntry(ref amountText, "", nameof(AmountText));
        SetEntry(ref percentText, "", nameof(PercentText));
        SetEntry(ref targetTotalText, "", nameof(TargetTotalText));
    }

    public void SetReasons(IReadOnlyList<string> reasons) => Reasons = reasons;

    /// <summary>
    /// Fills the entry from code. An amount text wins over an amount; a wanted total is applied
    /// last, so it sets the amount itself.
    /// </summary>
    public void SetFields(decimal? amount, string? amountText, string? percent, decimal? targetTotal)
    {
        if (amountText is not null)
        {
            AmountText = amountText;
        }
        else if (amount is { } value)
        {
            AmountText = value.ToString("0.00", CultureInfo.CurrentCulture);
        }

        if (percent is not null)
        {
            PercentText = percent;
        }

        if (targetTotal is { } total)
        {
            TargetTotalText = total.ToString("0.00", CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// After tax the discount comes off subtotal plus tax. Before tax it comes off the subtotal
    /// and lowers the tax in proportion, so the total is (subtotal - amount) * (1 + tax /
    /// subtotal). Example: subtotal 100, tax 6 and a wanted total of 95.40 give 10.00 before tax
    /// and 10.60 after tax.
    /// </summary>
    private decimal AmountForTargetTotal(decimal target)
    {
        var discountBase = taxMode == "pre_tax" ? subtotal : subtotal + tax;
        var amount = taxMode == "pre_tax"
            ? subtotal + tax <= 0m ? 0m : subtotal - target * subtotal / (subtotal + tax)
            : subtotal + tax - target;
        return Math.Clamp(decimal.Round(amount, 2, MidpointRounding.AwayFromZero), 0m, discountBase);
    }

    private void SetEntry(ref string field, string value, string propertyName)
    {
        if (field == value)
        {
            return;
        }

        field = value;
        OnPropertyChanged(propertyName);
    }

    private void NotifyReasonState()
    {
        OnPropertyChanged(nameof(ReasonDropdownVisibility));
        OnPropertyChanged(nameof(ReasonTextBoxVisibility));
    }

    /// <summary>
    /// Keeps digits and the first decimal separator, so "$12.50" becomes "12.50".
    /// </summary>
    private static string NumberOnly(string? value)
    {
        var separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        var cleaned = new StringBuilder();
        var hasSeparator = false;
        foreach (var item in value ?? "")
        {
            if (char.IsDigit(item))
            {
                cleaned.Append(item);
            }
            else if (!hasSeparator && separator.Contains(item))
            {
                cleaned.Append(item);
                hasSeparator = true;
            }
        }

        return cleaned.ToString();
    }
}
