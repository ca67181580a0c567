/*
 * Bindable row of an AutoData invoice preview. Each setter stores its value and raises
 * PropertyChanged only when the value really changes. PriceText and SelectedArrowVisibility have
 * no storage of their own: they are computed from Price and IsSelected, so their change notices
 * are raised from those two setters.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;

namespace MelreVo;

public sealed class AutoDataPreviewInvoiceLine : INotifyPropertyChanged
{
    private int lineNumber;
    /// <summary>
    /// Nullable, so null is a distinct value: setting it to or from null raises a change like any
    /// other value.
    /// </summary>
    private int? serverItemId;
    private string product = "";
    private string quantity = "";
    private string type = "";
    private string part = "";
    private decimal price;
    private decimal unitPrice;
    /// <summary>
    /// A new line counts as taxable until a caller sets this to false.
    /// </summary>
    private bool taxable = true;
    private bool isSelected;

    public event PropertyChangedEventHandler? PropertyChanged;

    public int LineNumber
    {
        get => lineNumber;
        set => SetLineProperty(ref lineNumber, value);
    }

    public int? ServerItemId
    {
        get => serverItemId;
        set => SetLineProperty(ref serverItemId, value);
    }

    public string Product
    {
        get => product;
        set => SetLineProperty(ref product, value);
    }

    public string Quantity
    {
        get => quantity;
        set => SetLineProperty(ref quantity, value);
    }

    public string Type
    {
        get => type;
        set => SetLineProperty(ref type, value);
    }

    public string Part
    {
        get => part;
        set => SetLineProperty(ref part, value);
    }

    public decimal Price
    {
        get => price;
        set
        {
            // PriceText has no setter, so its notice is raised here, and only when the price
            // actually changed.
            if (SetLineProperty(ref price, value))
            {
                OnPropertyChanged(nameof(PriceText));
            }
        }
    }

    public decimal UnitPrice
    {
        get => unitPrice;
        set => SetLineProperty(ref unitPrice, value);
    }

    public bool Taxable
    {
        get => taxable;
        set => SetLineProperty(ref taxable, value);
    }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (SetLineProperty(ref isSelected, value))
            {
                OnPropertyChanged(nameof(SelectedArrowVisibility));
            }
        }
    }

    /// <summary>
    /// Uses the current culture's currency format, e.g. 12.5 shows as $12.50 under en-US.
    /// </summary>
    public string PriceText => Price.ToString("C", CultureInfo.CurrentCulture);

    /// <summary>
    /// Hidden rather than Collapsed keeps the arrow's space in the layout whether or not the line
    /// is selected.
    /// </summary>
    public Visibility SelectedArrowVisibility => IsSelected ? Visibility.Visible : Visibility.Hidden;

    /// <summary>
    /// The default equality comparer compares strings by value, so assigning an equal value returns
    /// false without notifying. The true result lets callers chain notices for derived properties,
    /// and CallerMemberName supplies the calling property's name.
    /// </summary>
    private bool SetLineProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value))
        {
            return false;
        }

        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
