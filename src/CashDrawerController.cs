/*
 * Extension methods on MainWindow that run the cash drawer from the shell: saving drawer settings
 * from a dialog, deciding when the header drawer and custom sticker actions are available, opening
 * the drawer manually, and opening it automatically after a payment or cash movement. They share
 * the window's settings, the manualCashDrawerOpening flag, the FooterRight status text and the
 * lifetime cancellation token. A header click only shows the manager PIN overlay.
 * OpenCashDrawerAuthorizedAsync does the actual open. Drawer failures after checkout or cash
 * movements are logged and shown in the footer, and they never undo the saved transaction.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace MelreVo;

internal static class CashDrawerController
{
    internal static void ShowCashDrawerSettingsDialog(this MainWindow self, string returnScreen)
    {
        // The dialog gets the current drawer settings and the drawer service. Nothing changes
        // unless it returns true and exposes a non-null SavedSettings draft.
        var dialog = new CashDrawerSettingsWindow(self.settings.CashDrawer, self.cashDrawerService)
        {
            Owner = self
        };
        // A cancelled dialog or a missing draft leaves settings, screen and footer as they were.
        if (dialog.ShowDialog() != true || dialog.SavedSettings is not { } draft)
        {
            return;
        }

        try
        {
            // The with-expression copies the settings and replaces only CashDrawer. The copy is
            // written to disk before it is assigned to self.settings, so a failed Save leaves the
            // in-memory settings unchanged.
            var updated = self.settings with { CashDrawer = draft };
            AppSettingsLoader.Save(updated);
            self.settings = updated;
            // Only the exact value "first-setup-drawer" returns to the first-setup drawer step
            // with a status message. Any other value goes back to the settings workspace.
            if (returnScreen == "first-setup-drawer")
            {
                self.firstSetupDrawerMessage = draft.Enabled
                    ? "Manual cash drawer settings were saved. You can detect/test again or continue."
                    : "Cash drawer remains disabled. Detect again or skip this optional step.";
                FirstDeviceSetupController.ShowFirstSetupDrawer(self);
            }
            else
            {
                SettingsWorkspaceController.ShowSettings(self);
            }
            self.FooterRight = draft.Enabled
                ? "Cash drawer settings saved for this PC. Use Test Open to verify the connection."
                : "Cash drawer disabled. Checkout is unchanged.";
            ShellPresentationController.RefreshShell(self, playCue: true);
        }
        catch (Exception ex)
        {
            // On failure neither the settings nor the screen change. Only the exception message
            // reaches the footer.
            FileLogger.Error("Cash drawer settings could not be saved.", ex);
            self.FooterRight = "Cash drawer settings were not saved: " + ex.Message;
            ShellPresentationController.RefreshShell(self, playCue: true);
        }
    }

    /// <summary>
    /// Every condition must hold. If api is null, the ?. comparison gives false, so the header
    /// action stays unavailable. The manualCashDrawerOpening check stops a second open while one is
    /// in flight.
    /// </summary>
    internal static bool CanOpenCashDrawerFromHeader(this MainWindow self)
    {
        return self.settings.CashDrawer is { Enabled: true }
               && self.oneScreenOrderEnabled
               && self.currentScreen == "services"
               && self.api?.IsAuthenticated == true
               && !self.manualCashDrawerOpening
               && !self.ManualCashDrawerAccessBlocked
               && !self.isBusy
               && !WindowEventsController.IsModalOverlayActive(self)
               && !App.IsUiAutomationTest
               && !App.IsDeploymentPreview
               && !self.settings.UseMockDataWhenApiFails;
    }

    /// <summary>
    /// This uses the same screen, login, busy and modal gating as the drawer action, but none of
    /// the drawer-specific or test/preview checks.
    /// </summary>
    internal static bool CanOpenCustomStickerFromHeader(this MainWindow self)
    {
        return self.showCustomSticker
               && self.oneScreenOrderEnabled
               && self.currentScreen == "services"
               && self.api?.IsAuthenticated == true
               && !self.isBusy
               && !WindowEventsController.IsModalOverlayActive(self);
    }

    internal static async Task OpenCashDrawerFromHeaderAsync(this MainWindow self)
    {
        // The availability is checked again at click time, because the state may have changed
        // since the button was enabled.
        if (!self.CanOpenCashDrawerFromHeader())
        {
            return;
        }

        // This does not open the drawer. It asks for a manager PIN tagged "cash_drawer". Awaiting
        // Task.CompletedTask finishes synchronously and only keeps the async signature.
        SettingsWorkspaceController.ShowManagerPinOverlay(self, "cash_drawer");
        await Task.CompletedTask;
    }

    internal static async Task OpenCashDrawerAuthorizedAsync(
        this MainWindow self,
        string reasonCode,
        string reasonLabel,
        string reasonNote)
    {
        // The pattern binds drawerSettings only when CashDrawer is non-null and Enabled. The
        // remaining guards repeat the header checks that still apply once authorization is done.
        if (self.settings.CashDrawer is not (var drawerSettings and { Enabled: true })
            || self.api?.IsAuthenticated != true
            || self.manualCashDrawerOpening
            || App.IsUiAutomationTest
            || App.IsDeploymentPreview
            || self.settings.UseMockDataWhenApiFails)
        {
            return;
        }

        // The flag is set before the await so that the header re-evaluation right after sees an
        // open in progress. The finally block clears it and refreshes the header on every exit
        // path.
        self.manualCashDrawerOpening = true;
        RefreshHeaderOperationsState(self);
        try
        {
            // Only reasonCode is written to the log line.
            CashDrawerResult result = await self.cashDrawerService.OpenAsync(drawerSettings, self.lifetime.Token);
            FileLogger.Info(
                $"Manual cash drawer attempt. Reason={reasonCode}; Status={result.Status}; CommandSent={result.CommandSent}; OutcomeUncertain={result.OutcomeUncertain}");
            self.FooterRight = result.Success ? "Cash drawer: " + result.Message : "Cash drawer unavailable: " + result.Message;
        }
        catch (OperationCanceledException) when (self.lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            FileLogger.Error("Manual cash drawer attempt failed.", ex);
            self.FooterRight = "Cash drawer unavailable: " + ex.Message;
        }
        finally
        {
            self.manualCashDrawerOpening = false;
            RefreshHeaderOperationsState(self);
        }
    }

    /// <summary>
    /// These raise change notifications for each header binding. They also re-query CanExecute on
    /// the three commands when they are RelayCommand instances, so the buttons pick up flags such
    /// as manualCashDrawerOpening.
    /// </summary>
    internal static void RefreshHeaderOperationsState(this MainWindow self)
    {
        self.OnPropertyChanged(nameof(self.HeaderOperationsStripVisibility));
        self.OnPropertyChanged(nameof(self.HeaderOpenOrdersEmptyVisibility));
        self.OnPropertyChanged(nameof(self.HeaderOpenOrdersEmptyText));
        self.OnPropertyChanged(nameof(self.HeaderOpenDrawerText));
        self.OnPropertyChanged(nameof(self.HeaderOpenDrawerHint));
        self.OnPropertyChanged(nameof(self.CustomStickerActionVisibility));
        if (self.HeaderOpenOrderCommand is RelayCommand command)
        {
            command.RaiseCanExecuteChanged();
        }
        if (self.HeaderOpenDrawerCommand is RelayCommand drawerCommand)
        {
            drawerCommand.RaiseCanExecuteChanged();
        }
        if (self.HeaderCustomStickerCommand is RelayCommand customStickerCommand)
        {
            customStickerCommand.RaiseCanExecuteChanged();
        }
    }

    internal static async Task TryOpenCashDrawerAfterPaymentAsync(
        this MainWindow self,
        int? orderId,
        PaymentResult result,
        IReadOnlyList<PaymentLineRequest> payments)
    {
        var settings = self.settings.CashDrawer;
        // This needs both Enabled and OpenAfterCashPayment. An orderId of null or 0 skips the
        // open. CashDrawerPolicy.ShouldOpen makes the final choice from the payment result and
        // lines.
        if (settings is not { Enabled: true, OpenAfterCashPayment: true }
            || orderId is null or 0
            || App.IsUiAutomationTest
            || App.IsDeploymentPreview
            || self.settings.UseMockDataWhenApiFails
            || !CashDrawerPolicy.ShouldOpen(result, payments))
        {
            return;
        }

        try
        {
            var drawerResult = await self.cashDrawerService.OpenAfterPaymentAsync(
                self.settings.CashDrawer,
                orderId.Value,
                result,
                payments,
                self.lifetime.Token);
            // Skipped and AlreadyAttempted return without logging or footer text, so a repeated
            // call for the same order stays quiet.
            if (drawerResult.Status == CashDrawerStatus.Skipped ||
                drawerResult.Status == CashDrawerStatus.AlreadyAttempted)
            {
                return;
            }

            FileLogger.Info(
                $"Cash drawer checkout attempt. Order={orderId.Value}; Status={drawerResult.Status}; CommandSent={drawerResult.CommandSent}; OutcomeUncertain={drawerResult.OutcomeUncertain}");
            // A successful open changes nothing in the footer. Failures are reported only while
            // the window is not shutting down.
            if (!drawerResult.Success && !self.lifetime.IsCancellationRequested)
            {
                self.FooterRight = $"Payment saved (order {orderId.Value}). Drawer: {drawerResult.Message}";
                ShellPresentationController.RefreshShell(self, playCue: true);
            }
        }
        catch (Exception ex)
        {
            // The exception is not rethrown, so the completed checkout stands.
            FileLogger.Error("Cash drawer unavailable after successful payment; checkout remains completed.", ex);
            if (!self.lifetime.IsCancellationRequested)
            {
                self.FooterRight = "Payment saved. Cash drawer unavailable; open it manually if needed.";
                ShellPresentationController.RefreshShell(self, playCue: true);
            }
        }
    }

    internal static async Task TryOpenCashDrawerAfterCashMovementAsync(
        this MainWindow self,
        string transactionType,
        decimal amount,
        string savedMessage)
    {
        var settings = self.settings.CashDrawer;
        // Cash movements reuse the OpenAfterCashPayment switch. A zero or negative amount, such as
        // 0m, never opens the drawer.
        if (settings is not { Enabled: true, OpenAfterCashPayment: true }
            || amount <= 0m
            || App.IsUiAutomationTest
            || App.IsDeploymentPreview
            || self.settings.UseMockDataWhenApiFails)
        {
            return;
        }

        try
        {
            CashDrawerResult result = await self.cashDrawerService.OpenAfterCashMovementAsync(
                self.settings.CashDrawer,
                transactionType,
                amount,
                self.lifetime.Token);
            // Only Skipped is silent here. Unlike checkout, every other status is logged and
            // shown.
            if (result.Status == CashDrawerStatus.Skipped)
            {
                return;
            }
            FileLogger.Info(
                $"Cash drawer movement attempt. Type={transactionType}; Amount={amount:0.00}; Status={result.Status}; CommandSent={result.CommandSent}; OutcomeUncertain={result.OutcomeUncertain}");
            if (!self.lifetime.IsCancellationRequested)
            {
                // The drawer outcome is appended to the caller's savedMessage for success and
                // failure alike. For example, "Pay-in saved." becomes "Pay-in saved. Drawer: "
                // followed by the service message.
                self.FooterRight = result.Success
                    ? savedMessage + " Drawer: " + result.Message
                    : savedMessage + " Drawer unavailable: " + result.Message;
                ShellPresentationController.RefreshShell(self, playCue: true);
            }
        }
        catch (Exception ex)
        {
            FileLogger.Error("Cash drawer unavailable after saved " + transactionType + "; the cash movement remains recorded.", ex);
            if (!self.lifetime.IsCancellationRequested)
            {
                self.FooterRight = savedMessage + " Drawer unavailable; open it manually if needed.";
                ShellPresentationController.RefreshShell(self, playCue: true);
            }
        }
    }

    internal static void ApplyAutoEmailReceiptFeedback(this MainWindow self, PaymentResult result)
    {
        // A null result, or a payment with auto email off, leaves the footer untouched.
        if (result is null || !result.AutoEmailReceiptEnabled)
        {
            return;
        }

        // When sending failed, the server's message is used if it is not blank. Otherwise a
        // generic retry hint is shown.
        self.FooterRight = result.AutoEmailReceiptSent
            ? "Receipt emailed automatically to " + result.AutoEmailReceiptEmail + "."
            : MainWindow.FirstNonBlank(
                result.AutoEmailReceiptMessage,
                "Automatic receipt email was not sent. You can use Email Receipt to retry.");
        ShellPresentationController.RefreshShell(self, playCue: true);
    }
}
