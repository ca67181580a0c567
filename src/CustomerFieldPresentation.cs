/*
 * Treats null, blank text and the "Not provided" placeholder as an empty customer field, and turns
 * that emptiness into WPF visibility.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelreVo;

public static class CustomerFieldPresentation
{
    public const string MissingPlaceholder = "Not provided";

    public static string EditableValue(string? value)
    {
        var trimmed = value?.Trim() ?? "";
        // The placeholder match ignores case and surrounding spaces, so " not provided " edits as
        // an empty string.
        return trimmed.Equals(MissingPlaceholder, StringComparison.OrdinalIgnoreCase)
            ? ""
            : trimmed;
    }

    public static bool IsEmpty(string? value)
    {
        return EditableValue(value).Length == 0;
    }
}

public sealed class EmptyCustomerFieldVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Visible only for an empty field, such as null or the placeholder; the conversion works one
    /// way only.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return CustomerFieldPresentation.IsEmpty(value?.ToString())
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
