/*
 * Code-behind for the shifts screen. Each handler first finds the hosting MainWindow and does
 * nothing when there is none. It then hands the work to the controllers, passing the period or
 * date range held in the window's ShiftsScreen state. Row clicks that start inside a button are
 * ignored, so the edit and clock buttons in a row do not also open the shift detail.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelreVo;

public partial class ShiftsView : UserControl
{
    public ShiftsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This is null when the control is not hosted in a MainWindow.
    /// </summary>
    private MainWindow? WindowHost => Window.GetWindow(this) as MainWindow;

    private async void Period_Click(object sender, RoutedEventArgs e)
    {
        // The period name comes from the clicked button's Tag string.
        if (WindowHost is { } window && sender is Button { Tag: string period })
        {
            await ToolsManagementController.ShowShiftsAsync(window, period);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is { } window)
        {
            await ToolsManagementController.ShowShiftsAsync(window, window.ShiftsScreen.CurrentRange);
        }
    }

    private async void ApplyCustomRange_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window)
        {
            return;
        }

        // An invalid custom range shows its message and skips loading.
        if (!window.ShiftsScreen.ValidateCustomRange(out var validationMessage))
        {
            window.ShiftsScreen.SetManagementMessage(validationMessage);
            return;
        }

        await ToolsManagementController.ShowShiftsAsync(window, "custom", window.ShiftsScreen.CustomFromDate, window.ShiftsScreen.CustomToDate);
    }

    private async void ShiftRow_Click(object sender, MouseButtonEventArgs e)
    {
        // Mouse presses on a row's buttons bubble up to the row, so this check stops them from
        // also opening detail.
        if (IsInsideButton(e.OriginalSource as DependencyObject))
        {
            return;
        }

        // Live technician rows have id 0, so CanOpenDetail is false and the click does nothing.
        if (WindowHost is { } window &&
            sender is FrameworkElement { DataContext: ShiftLedgerRow row } &&
            row.CanOpenDetail)
        {
            await EmployeeShiftDetailController.ShowEmployeeShiftDetailAsync(window, row.Id, window.ShiftsScreen.CurrentRange);
        }
    }

    private void ToggleCompletedShifts_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window)
        {
            return;
        }

        window.ShiftsScreen.ToggleCompletedShifts();
        // The status text is read after the toggle, so the footer shows the text for the new
        // state.
        window.FooterRight = window.ShiftsScreen.StatusText;
    }

    private void EditTimes_Click(object sender, RoutedEventArgs e)
    {
        // The routed Click is marked handled so it goes no further up the tree.
        e.Handled = true;
        if (WindowHost is { } window &&
            sender is FrameworkElement { DataContext: ShiftLedgerRow row })
        {
            ToolsManagementController.OpenShiftCorrection(window, row);
        }
    }

    private async void RowClockAction_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (WindowHost is { } window &&
            sender is FrameworkElement { DataContext: ShiftLedgerRow row })
        {
            await ToolsManagementController.ManageRowTechnicianClockAsync(window, row);
        }
    }

    private async void SaveCorrection_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is { } window)
        {
            await ToolsManagementController.SaveShiftCorrectionAsync(window);
        }
    }

    private void CancelCorrection_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window)
        {
            return;
        }

        ToolsManagementController.CloseShiftCorrection(window);
    }

    /// <summary>
    /// Walks up the visual tree from the element and returns true if the element or any ancestor is
    /// a Button.
    /// </summary>
    private static bool IsInsideButton(DependencyObject? element)
    {
        while (element is not null)
        {
            if (element is Button)
            {
                return true;
            }

            element = VisualTreeHelper.GetParent(element);
        }

        return false;
    }
}
