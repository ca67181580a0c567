/*
 * Extension methods on the main window validate and submit password and staff PIN changes, then
 * either resume a required startup sequence or return to settings. They also queue a background
 * warm-up of the vehicle catalog cache. Each save method checks the shared text fields locally,
 * then calls the API inside WithBusyAsync, where a failed result becomes an exception carrying the
 * server message. A required password change can lead to a required staff PIN change. After that
 * comes either the staff switch overlay, once services are loaded, or the regular authenticated
 * startup.
 */
using System.Linq;

namespace MelreVo;

internal static class CredentialUpdatesController
{
    internal static async Task SavePasswordUpdateAsync(this MainWindow __mainWindow)
    {
        // The checks run in order and stop at the first problem, which is shown in the footer.
        if (string.IsNullOrWhiteSpace(__mainWindow.CurrentPasswordText) ||
            string.IsNullOrWhiteSpace(__mainWindow.NewPasswordText))
        {
            __mainWindow.FooterRight = "Current and new password are required.";
            __mainWindow.RefreshShell(true);
            return;
        }

        if (!string.Equals(__mainWindow.NewPasswordText, __mainWindow.ConfirmPasswordText, StringComparison.Ordinal))
        {
            __mainWindow.FooterRight = "New password confirmation does not match.";
            __mainWindow.RefreshShell(true);
            return;
        }

        // Length is counted on the untrimmed text, unlike the staff PIN fields, which are trimmed
        // first.
        if (__mainWindow.NewPasswordText.Length < 6)
        {
            __mainWindow.FooterRight = "Use at least 6 characters.";
            __mainWindow.RefreshShell(true);
            return;
        }

        await __mainWindow.WithBusyAsync("Updating password", async () =>
        {
            var result = await __mainWindow.api.ChangePasswordAsync(
                __mainWindow.CurrentPasswordText,
                __mainWindow.NewPasswordText,
                __mainWindow.lifetime.Token);
            // A failed change becomes an exception carrying the server message, for WithBusyAsync
            // to handle.
            if (!result.Ok)
                throw new InvalidOperationException(result.Message);
            // The change response carries the store preferences and location profile, and they are
            // applied here as after a sign-in.
            __mainWindow.ApplyStoreReceiptPreference(result.AutoPrintReceipt);
            __mainWindow.ApplyStoreWorkflowPreferences(result);
            __mainWindow.ApplyStoreStickerPreference(result.AutoPrintSticker);
            __mainWindow.ApplyLoginLocationProfile(result);
            // Cached with the new password, so a later offline login verifies against it and not
            // the old one. As at sign-in, the account is kept for automatic sign-in only with
            // RememberMe on.
            await __mainWindow.localStore.CacheLoginAsync(
                __mainWindow.settings.BaseUrl,
                __mainWindow.UsernameText,
                __mainWindow.NewPasswordText,
                __mainWindow.settings.RememberMe,
                result,
                __mainWindow.lifetime.Token);
            // Clears every password field, including the sign-in one, after the new password has
            // been cached.
            __mainWindow.PasswordText = "";
            __mainWindow.CurrentPasswordText = "";
            __mainWindow.NewPasswordText = "";
            __mainWindow.ConfirmPasswordText = "";
            __mainWindow.FooterRight = "Password updated and local verifier refreshed.";
        }, false, false, false);

        // Either the flag or the screen name marks a forced change; the flag is cleared so that a
        // later change made from settings goes back to settings.
        if (__mainWindow.completingRequiredPasswordChange || __mainWindow.currentScreen == "password-required")
        {
            __mainWindow.completingRequiredPasswordChange = false;
            // A pending required PIN change comes next, before any startup services are loaded.
            if (__mainWindow.requireStaffPinAfterPasswordChange)
            {
                __mainWindow.requireStaffPinAfterPasswordChange = false;
                __mainWindow.ShowStaffPinChange(true);
                return;
            }

            if (__mainWindow.requireStaffPinGateAfterCredentials)
            {
                // With the staff PIN gate on, services are loaded first, and then the staff switch
                // overlay is shown instead of continuing startup directly.
                await __mainWindow.WithBusyAsync("Loading SyviDex services...", async () =>
                {
                    await __mainWindow.PrepareAuthenticatedStartupServicesAsync();
                    __mainWindow.ShowStaffSwitchOverlay(true);
                }, false, false, true);
            }
            else
            {
                await __mainWindow.ContinueAuthenticatedStartupAsync();
            }
        }
        else
        {
            __mainWindow.ShowSettings();
        }
    }

    internal static async Task SaveStaffPinChangeAsync(this MainWindow __mainWindow)
    {
        // The password fields are reused for the PIN, and all three values are trimmed; the
        // current PIN is sent to the server without local checks.
        var current = __mainWindow.CurrentPasswordText.Trim();
        var next = __mainWindow.NewPasswordText.Trim();
        var confirm = __mainWindow.ConfirmPasswordText.Trim();
        // Example: "12a4" and "123" are rejected, while "0042" passes.
        if (next.Length != 4 || next.Any(ch => !char.IsDigit(ch)))
        {
            __mainWindow.FooterRight = "Staff PIN must be exactly 4 digits.";
            __mainWindow.RefreshShell(true);
            return;
        }

        if (!string.Equals(next, confirm, StringComparison.Ordinal))
        {
            __mainWindow.FooterRight = "Staff PIN confirmation does not match.";
            __mainWindow.RefreshShell(true);
            return;
        }

        await __mainWindow.WithBusyAsync("Saving staff PIN", async () =>
        {
            var result = await __mainWindow.api.ChangeStaffPinAsync(current, next, __mainWindow.lifetime.Token);
            if (!result.Ok)
                throw new InvalidOperationException(result.Message);
            __mainWindow.CurrentPasswordText = "";
            __mainWindow.NewPasswordText = "";
            __mainWindow.ConfirmPasswordText = "";
            // On success the footer shows the server's own message.
            __mainWindow.FooterRight = result.Message;
        }, false, false, false);

        // Same branching as after a password change, without the chained PIN step.
        if (__mainWindow.completingRequiredStaffPinChange || __mainWindow.currentScreen == "staff-pin-required")
        {
            __mainWindow.completingRequiredStaffPinChange = false;
            if (__mainWindow.requireStaffPinGateAfterCredentials)
            {
                await __mainWindow.WithBusyAsync("Loading SyviDex services...", async () =>
                {
                    await __mainWindow.PrepareAuthenticatedStartupServicesAsync();
                    __mainWindow.ShowStaffSwitchOverlay(true);
                }, false, false, true);
            }
            else
            {
                await __mainWindow.ContinueAuthenticatedStartupAsync();
            }
        }
        else
        {
            __mainWindow.ShowSettings();
        }
    }

    internal static void WarmVehicleIdentificationCache(this MainWindow __mainWindow)
    {
        // Nothing is warmed before an authenticated session exists.
        if (__mainWindow.api == null || !__mainWindow.api.IsAuthenticated)
            return;

        var now = DateTimeOffset.UtcNow;
        // At most one warm-up is queued per two minutes; a second call one minute later does
        // nothing.
        if (now - __mainWindow.lastVehicleIdentificationCacheWarmQueuedUtc < TimeSpan.FromMinutes(2))
            return;

        // The time is stamped before the task runs, so a warm-up that fails still blocks another
        // attempt for two minutes.
        __mainWindow.lastVehicleIdentificationCacheWarmQueuedUtc = now;
        // The prefetch client and token are captured now, so the task keeps using these values
        // even if the window fields change later.
        var clientPrefetch = __mainWindow.prefetch;
        var cancellationToken = __mainWindow.lifetime.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // Waits two seconds before warming; cancellation through the window lifetime ends
                // the task quietly.
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                clientPrefetch.WarmVehicleCatalogCache(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Other failures are logged as warnings and not rethrown, since nothing awaits
                // this task.
                FileLogger.Warning("Vehicle catalog warmup skipped after login. Reason=" + ex.Message);
            }
        }, cancellationToken);
    }
}
