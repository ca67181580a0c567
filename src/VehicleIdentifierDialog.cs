/*
 * Shows a modal dialog that asks for one vehicle identifier, starting from its current value, and
 * returns the trimmed text on Save or null otherwise.
 */
namespace MelreVo;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// Native VIN/license prompt. It is a normal modal desktop dialog: operators
/// can click the field, select the existing value and type or scan a
/// replacement.
/// </summary>
internal static class VehicleIdentifierDialog
{
    /// <summary>
    /// Returns null when the dialog ends without Save, so callers can tell cancelling apart from
    /// clearing; a blank field yields an empty string.
    /// </summary>
    public static string? Show(Window owner, string label, string currentValue)
    {
        var input = new TextBox
        {
            Text = currentValue,
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Padding = new Thickness(12, 9, 12, 9),
            MaxLength = 120,
        };
        // IsDefault makes Enter trigger Save, while IsCancel on Cancel makes Escape close the
        // dialog with a false result.
        var save = new Button
        {
            Content = "Save",
            MinWidth = 150,
            Padding = new Thickness(18, 11, 18, 11),
            Background = new SolidColorBrush(Color.FromRgb(13, 148, 136)),
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            IsDefault = true,
        };
        var cancel = new Button
        {
            Content = "Cancel",
            MinWidth = 120,
            Padding = new Thickness(18, 11, 18, 11),
            IsCancel = true,
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Cancel is added first so that Save ends up rightmost.
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        save.Margin = new Thickness(10, 0, 0, 0);

        var content = new StackPanel { Margin = new Thickness(24) };
        content.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 8),
        });
        content.Children.Add(input);
        content.Children.Add(new TextBlock
        {
            Text = "Leave blank to remove this vehicle identifier.",
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 7, 0, 20),
        });
        content.Children.Add(buttons);

        var dialog = new Window
        {
            Owner = owner,
            Title = "Vehicle identifier",
            Content = content,
            Width = 500,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
        };

        // Setting DialogResult on a window opened with ShowDialog closes it and makes ShowDialog
        // return true.
        save.Click += (_, _) =>
        {
            dialog.DialogResult = true;
        };
        // Focusing the box and selecting all of its text on load lets a scan or typing replace the
        // old value at once.
        dialog.Loaded += (_, _) =>
        {
            input.Focus();
            input.SelectAll();
        };

        // ShowDialog returns bool?, and anything but true, including closing from the title bar,
        // leaves the value unchanged.
        if (dialog.ShowDialog() != true) return null;
        return input.Text.Trim();
    }
}
