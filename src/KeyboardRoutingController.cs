/*
 * Forwards AutoData preview vehicle and customer picks to AutoDataCustomerBayController as
 * labelled setup steps on the main window, and ignores any pick made while another operation is
 * running.
 */
using System.Windows;
using MessageBox = global::System.Windows.MessageBox;
using MessageBoxButton = global::System.Windows.MessageBoxButton;
using MessageBoxResult = global::System.Windows.MessageBoxResult;
using Dialogs = global::Microsoft.Win32;
using ComboBox = global::System.Windows.Controls.ComboBox;
using Button = global::System.Windows.Controls.Button;
using CheckBox = global::System.Windows.Controls.CheckBox;
using Orientation = global::System.Windows.Controls.Orientation;

namespace MelreVo;

internal static class KeyboardRoutingController
{
    public static void SelectAutoDataPreviewVehicle(MainWindow window, VehicleSummary? option)
    {
        // The option is only tested for null here; the step below passes the window's current
        // selection property, which is read when the delegate runs.
        if (window._operationInProgress || option is null)
        {
            return;
        }

        // The returned task is discarded, so this handler returns at once and does not wait for
        // the step to finish.
        _ = window.RunSetupStepAsync(
            "AutoData vehicle",
            "AutoData vehicle selection",
            () => AutoDataCustomerBayController.SelectAutoDataPreviewVehicle(window, window.AutoDataPreviewVehicleSelection),
            restoreFooter: false);
    }

    public static void SelectAutoDataPreviewCustomer(MainWindow window, CustomerSummary? option)
    {
        // Same guard as for vehicles: a busy window or a null option drops the pick with no
        // message.
        if (window._operationInProgress || option is null)
        {
            return;
        }

        _ = window.RunSetupStepAsync(
            "AutoData customer",
            "AutoData customer selection",
            () => AutoDataCustomerBayController.SelectAutoDataPreviewCustomer(window, window.AutoDataPreviewCustomerSelection),
            restoreFooter: false);
    }
}
