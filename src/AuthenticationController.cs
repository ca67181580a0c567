/*
 * Extension methods on MainWindow that handle sign-in, registering the PC with a store location,
 * and everything that follows a successful sign-in. LoginAsync checks the typed credentials and
 * calls the API inside a busy wrapper. It then sorts the result into a failure message, a
 * clock-check stop or a signed-in user, and a signed-in user may need a refreshed CARFAX consent
 * prompt. RegisterDeviceAsync keeps the typed credentials in the pendingRegistration fields so
 * that ContinueRegistrationOwnerSignInAsync can feed them back into LoginAsync.
 * ContinueAuthenticatedStartupAsync routes a signed-in user by role, first setup and shift state,
 * and LogoutAsync undoes the session unless a card payment is still pending.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

internal static class AuthenticationController
{
    /// <summary>
    /// When automatic is true, a signed-in user sees the saved-PIN offline messages. If CARFAX
    /// consent is still required, the workspace is not entered, but the consent dialog still opens.
    /// </summary>
    internal static async Task LoginAsync(this MainWindow __mainWindow, bool automatic = false)
    {
        // A second call while one is running returns at once. The flag is set only once the
        // credential checks pass and is cleared in the finally block, so it is cleared even when
        // the API call throws.
        if (__mainWindow.LoginInProgress)
        {
            return;
        }

        // These two locals are written inside the busy lambda and read after the branch that sorts
        // the result. With the defaults, a failed or clock-blocked sign-in neither enters the
        // workspace nor prompts for consent.
        var enterWorkspaceAfterSignIn = false;
        CarfaxConsentState? pendingCarfaxConsent = null;
        __mainWindow.LoginFeedbackIsNotice = false;

        // On the registration screen the sign-in action registers the PC instead. This happens
        // before LoginInProgress is set, so the nested LoginAsync reached through
        // ContinueRegistrationOwnerSignInAsync is not turned away by the guard above.
        if (__mainWindow.currentScreen == "device-registration")
        {
            await RegisterDeviceAsync(__mainWindow, locationId: 0);
            return;
        }

        // Whitespace-only fields count as empty. The message goes to both the login form and the
        // footer, and no API call is made.
        if (string.IsNullOrWhiteSpace(__mainWindow.UsernameText) || string.IsNullOrWhiteSpace(__mainWindow.PasswordText))
        {
            __mainWindow.LoginFeedbackMessage = "Enter both your username and password.";
            __mainWindow.FooterRight = __mainWindow.LoginFeedbackMessage;
            return;
        }

        __mainWindow.LoginFeedbackMessage = "";
        // These are reset on every attempt that reaches the API, including attempts that then
        // fail.
        __mainWindow.authenticatedStartupServicesPrepared = false;
        __mainWindow.preparedServiceSelectionCards = null;
        __mainWindow.LoginInProgress = true;
        try
        {
            FileLogger.Info($"Login requested. User={FileLogger.SafeIdentifier(__mainWindow.UsernameText)}; BaseUrl={__mainWindow.settings.BaseUrl}; ApiPath={__mainWindow.settings.ApiPath}");
            await LoginStartupController.WithBusyAsync(__mainWindow, "Signing in", async () =>
            {
                // A null result means no usable response and gets a generic message. A non-null
                // result with Success false is passed to LoginPresentation.ClassifyFailure
                // instead.
                var result = await __mainWindow.api.LoginAsync(__mainWindow.UsernameText, __mainWindow.PasswordText, __mainWindow.settings.RememberMe, __mainWindow.lifetime.Token);
                if (result == null)
                {
                    __mainWindow.LoginFeedbackMessage = "Login failed. Check the server address, username, and password.";
                    __mainWindow.FooterRight = __mainWindow.LoginFeedbackMessage;
                    return;
                }
                // The clock check runs only on a sign-in the server accepted, and, as in
                // LoginAttemptCoordinator, neither offline (a cached server time) nor in UI tests.
                // When it fails, neither branch below runs, and the workspace and consent dialog
                // stay closed.
                var workstationClockReady = !result.Success || __mainWindow.api.IsOfflineMode || App.IsUiAutomationTest
                    || await WorkstationClockGuard.EnsureValidAsync(result, __mainWindow, __mainWindow.lifetime.Token);

                // Trace: a failed sign-in sets the ready flag at once and is classified here. A
                // successful online sign-in whose clock check returns false matches neither
                // branch, so both locals keep their defaults.
                if (workstationClockReady && !result.Success)
                {
                    var outcome = LoginPresentation.ClassifyFailure(result);
                    __mainWindow.LoginFeedbackMessage = outcome.Message;
                    __mainWindow.LoginFeedbackIsNotice = outcome.ShowAsNotice;
                    __mainWindow.FooterRight = outcome.Message;
                }
                else if (workstationClockReady)
                {
                    // The signed-in user is applied before consent is looked at, so it is set
                    // whether or not the prompt follows.
                    SettingsWorkspaceController.ApplySignedInUser(__mainWindow, result);
                    // The second check below reads the refreshed state. If the login record says
                    // Required but the server says the store revision is already accepted, the
                    // else branch runs and the workspace is entered with no prompt.
                    if (result.CarfaxConsent?.Required == true)
                    {
                        result.CarfaxConsent = await RefreshCarfaxConsentBeforePromptAsync(__mainWindow, result.CarfaxConsent);
                    }

                    if (result.CarfaxConsent?.Required == true)
                    {
                        pendingCarfaxConsent = result.CarfaxConsent;
                        enterWorkspaceAfterSignIn = !automatic;
                        __mainWindow.LoginFeedbackMessage = automatic
                            ? "Saved PIN accepted. Reading from the local cache until authenticated workspace sync becomes available."
                            : "Signed in. CARFAX processing acknowledgement required before workspace sync.";
                        __mainWindow.FooterRight = automatic
                            ? "Saved PIN accepted in offline mode."
                            : "CARFAX processing acknowledgement required before workspace sync.";
                    }
                    else
                    {
                        enterWorkspaceAfterSignIn = true;
                        __mainWindow.LoginFeedbackMessage = automatic
                            ? "Saved PIN accepted. Reading from the local cache until authenticated workspace sync becomes available."
                            : "Signed in.";
                        __mainWindow.FooterRight = automatic ? "Saved PIN accepted in offline mode." : "Signed in.";
                    }
                }

                if (enterWorkspaceAfterSignIn)
                {
                    // Startup runs before the consent dialog opens. The modal terms window then
                    // appears over the workspace that is already loaded. A required PIN change
                    // comes first; saving the PIN continues startup.
                    if (result.MustChangePin) SettingsWorkspaceController.ShowStaffPinChange(__mainWindow, required: true);
                    else await ContinueAuthenticatedStartupAsync(__mainWindow);
                }
                // ShowDialog is modal, so the busy lambda, and with it LoginInProgress, stays
                // active until the terms window closes.
                if (pendingCarfaxConsent != null)
                {
                    ShowCarfaxTermsWindow(__mainWindow, pendingCarfaxConsent);
                }
            }, false, false, true);
        }
        finally
        {
            __mainWindow.LoginInProgress = false;
        }
    }




    /// <summary>
    /// A consent record remains valid only while its revision still matches the
    /// active store-wide CARFAX Terms. Refreshing before display prevents a stale
    /// cached login record from overriding an authoritative “already acknowledged”
    /// response during login, client migration, or subscription recovery.
    /// </summary>
    internal static async Task<CarfaxConsentState> RefreshCarfaxConsentBeforePromptAsync(
        this MainWindow __mainWindow,
        CarfaxConsentState loginConsent)
    {
        // Offline, the login record is returned unchanged, so a required consent is still
        // prompted.
        if (__mainWindow.api.IsOfflineMode)
        {
            return loginConsent;
        }

        try
        {
            // The server's answer replaces the login record whether or not it still requires
            // consent.
            var refreshed = await __mainWindow.api.GetCarfaxConsentAsync(__mainWindow.lifetime.Token);
            if (!refreshed.Required)
            {
                FileLogger.Info("CARFAX consent prompt skipped because the current store revision is already accepted.");
            }

            return refreshed;
        }
        catch (Exception exception)
        {
            // Any failure, including cancellation through the lifetime token, keeps the login
            // requirement, so the prompt is shown rather than skipped.
            FileLogger.Warning(
                "CARFAX consent could not be refreshed before display; retaining the login requirement. " +
                exception.Message);
            return loginConsent;
        }
    }

    /// <summary>
    /// Blocks until the terms window closes; the dialog result is not read here.
    /// </summary>
    internal static void ShowCarfaxTermsWindow(this MainWindow __mainWindow, CarfaxConsentState consent)
    {
        var dialog = new CarfaxTermsWindow(__mainWindow, __mainWindow.api, consent, __mainWindow.lifetime.Token);
        dialog.ShowDialog();
    }

    /// <summary>
    /// LoginAsync calls this with locationId 0. The server may answer that a location must be
    /// chosen, and the choice then comes from the location cards built below.
    /// </summary>
    internal static async Task RegisterDeviceAsync(this MainWindow __mainWindow, int locationId)
    {
        if (string.IsNullOrWhiteSpace(__mainWindow.UsernameText) || string.IsNullOrWhiteSpace(__mainWindow.PasswordText))
        {
            __mainWindow.FooterRight = "Owner/admin email or username and temporary password are required.";
            ShellPresentationController.RefreshShell(__mainWindow, true);
            return;
        }
        // The username is trimmed and the password is kept as typed. Both are stored so a later
        // registration call and the owner sign-in reuse them even after the form fields are
        // cleared or changed.
        __mainWindow.pendingRegistrationUsername = __mainWindow.UsernameText.Trim();
        __mainWindow.pendingRegistrationPassword = __mainWindow.PasswordText;
        await LoginStartupController.WithBusyAsync(__mainWindow, "Registering this PC", async () =>
        {
            var result = await __mainWindow.api.RegisterDeviceAsync(
                __mainWindow.pendingRegistrationUsername,
                __mainWindow.pendingRegistrationPassword,
                locationId,
                __mainWindow.lifetime.Token);
            // Each location returned becomes one card with Id register-location, carrying the
            // location record as its payload. The screen switches to device-registration-location,
            // and no further call is made until a card is picked.
            if (result.RequiresLocationSelection)
            {
                __mainWindow.currentScreen = "device-registration-location";
                __mainWindow.HeaderEyebrow = "Secure setup";
                __mainWindow.HeaderTitle = "Choose location";
                __mainWindow.ScreenTitle = "Where will this PC be used?";
                __mainWindow.ScreenSubtitle = "Team members remain limited to this location. The main owner can register and manage PCs across every business location.";
                __mainWindow.Cards.Clear();
                foreach (var location in result.Locations)
                {
                    __mainWindow.Cards.Add(new ActionCard
                    {
                        Id = "register-location",
                        Title = OrderInputPolicy.Uppercase(location.Name),
                        Subtitle = OrderInputPolicy.Uppercase(location.BusinessName),
                        Meta = "Bind this PC",
                        Accent = __mainWindow.blue,
                        Icon = "\uE80F",
                        Payload = location
                    });
                }
                ShellPresentationController.RefreshShell(__mainWindow, true);
                return;
            }
            if (!result.Registered)
            {
                // The server says this PC needs no registration, so sign-in goes ahead with the
                // saved credentials.
                if (result.RegistrationNotRequired)
                {
                    __mainWindow.FooterRight = result.Message;
                    await ContinueRegistrationOwnerSignInAsync(__mainWindow);
                    return;
                }
                // A refused registration clears only the password. The block overlay uses the
                // server's title and resolution text, or the fixed fallbacks when those are blank.
                __mainWindow.PasswordText = "";
                __mainWindow.FooterRight = result.Message;
                SettingsWorkspaceController.ShowLoginBlockOverlay(__mainWindow,
                    string.IsNullOrWhiteSpace(result.LoginBlockTitle) ? "Owner/admin sign-in required" : result.LoginBlockTitle,
                    result.Message,
                    string.IsNullOrWhiteSpace(result.LoginBlockResolution) ? "Ask the business owner or a store administrator to register this PC." : result.LoginBlockResolution);
                ShellPresentationController.RefreshShell(__mainWindow, true);
                return;
            }
            __mainWindow.FooterRight = result.Message;
            // The PC is now registered. If the registering account may also sign in, it goes
            // straight to LoginAsync; otherwise both fields are cleared and the overlay asks for
            // the owner or an administrator.
            if (result.RegistrationUserCanLogin)
            {
                await ContinueRegistrationOwnerSignInAsync(__mainWindow);
            }
            else
            {
                __mainWindow.UsernameText = "";
                __mainWindow.PasswordText = "";
                __mainWindow.FooterRight = "Device registered. Ask the business owner or store administrator to sign in.";
                SettingsWorkspaceController.ShowLoginBlockOverlay(__mainWindow, "Owner/admin sign-in required", __mainWindow.FooterRight, "The registering account cannot enter this store. Ask the business owner or a store administrator to complete sign-in.");
                ShellPresentationController.RefreshShell(__mainWindow, true);
            }
        });
    }


    internal static async Task ContinueRegistrationOwnerSignInAsync(this MainWindow __mainWindow)
    {
        // The screen must be switched away from device-registration first; otherwise LoginAsync
        // would take its registration branch and register the PC again.
        __mainWindow.currentScreen = "login";
        __mainWindow.UsernameText = __mainWindow.pendingRegistrationUsername;
        __mainWindow.PasswordText = __mainWindow.pendingRegistrationPassword;
        await LoginAsync(__mainWindow);
    }




    /// <summary>
    /// True on any screen whose name starts with first-setup-, or on the printer picker when it
    /// will return to such a screen. For example, settings-printers with return screen
    /// first-setup-x gives true, while settings-printers with return screen settings gives false.
    /// Comparisons are ordinal, so case matters.
    /// </summary>
    internal static bool IsFirstSetupScreen(this MainWindow __mainWindow) =>
        __mainWindow.currentScreen.StartsWith("first-setup-", StringComparison.Ordinal) ||
        (__mainWindow.currentScreen == "settings-printers" &&
         __mainWindow.printerSelectionReturnScreen.StartsWith("first-setup-", StringComparison.Ordinal));


    /// <summary>
    /// Narrower than IsFirstSetupScreen: only the printer-picker case is matched.
    /// </summary>
    internal static bool IsFirstSetupPrinterPicker(this MainWindow __mainWindow) =>
        __mainWindow.currentScreen == "settings-printers" &&
        __mainWindow.printerSelectionReturnScreen.StartsWith("first-setup-", StringComparison.Ordinal);


    internal static async Task LoadStickerOilMappingsOnceAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.stickerOilMappingsLoaded)
        {
            return;
        }

        // The flag is set before any await, so a second caller returns early even while the fetch
        // runs. An offline start or a failed fetch still counts as loaded, so the defaults stay
        // and nothing retries.
        __mainWindow.stickerOilMappingsLoaded = true;
        __mainWindow.stickerOilMappings = StickerOilMappingPolicy.Defaults;

        if (__mainWindow.api.IsOfflineMode)
        {
            FileLogger.Info("Sticker oil mappings are using built-in defaults because startup is offline.");
            return;
        }

        try
        {
            // The server list is passed through Normalize before it replaces the defaults.
            __mainWindow.stickerOilMappings = StickerOilMappingPolicy.Normalize(
                await __mainWindow.api.GetStickerOilMappingsAsync(__mainWindow.lifetime.Token));
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"Sticker oil mappings could not be loaded during startup; built-in defaults remain active. Reason={ex.Message}");
        }
    }


    /// <summary>
    /// Order matters here. A supervisor goes to the dashboard without startup services being
    /// prepared. Everyone else gets services prepared first. Only an admin is checked for pending
    /// first-device setup, and the shift check comes last before the workspace. Role names are
    /// compared without regard to case.
    /// </summary>
    internal static async Task ContinueAuthenticatedStartupAsync(this MainWindow __mainWindow)
    {
        if (string.Equals(__mainWindow.currentUserRole, "supervisor", StringComparison.OrdinalIgnoreCase))
        {
            await OpenSupervisorDashboardAsync(__mainWindow);
            return;
        }

        await LoginStartupController.PrepareAuthenticatedStartupServicesAsync(__mainWindow);

        var requiresSetup = string.Equals(__mainWindow.currentUserRole, "admin", StringComparison.OrdinalIgnoreCase)
            && await __mainWindow.localStore.IsFirstDeviceSetupPendingAsync(__mainWindow.lifetime.Token);
        if (requiresSetup)
        {
            FirstDeviceSetupController.ShowFirstSetupPrinters(__mainWindow);
            return;
        }

        // When the shift is not ready, startup stops here without entering the workspace.
        if (!await StoreShiftController.EnsureStoreShiftReadyAsync(__mainWindow))
        {
            return;
        }

        await AuthenticatedWorkspaceController.EnterAuthenticatedWorkspaceAsync(__mainWindow, true);
    }


    /// <summary>
    /// Runs synchronously and only returns a completed Task. Offline, the session is reset instead,
    /// so the supervisor lands back at sign-in with the message below.
    /// </summary>
    internal static Task OpenSupervisorDashboardAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.api.IsOfflineMode)
        {
            NavigationController.ResetSession(__mainWindow);
            __mainWindow.LoginFeedbackMessage = "The Supervisor command center requires an online connection so its live store figures remain authoritative.";
            __mainWindow.FooterRight = "The Supervisor command center requires an online connection so its live store figures remain authoritative.";
            return Task.CompletedTask;
        }

        FileLogger.Info($"Opening isolated Supervisor dashboard for {__mainWindow.currentUserName}.");
        var dashboard = new SupervisorDashboardWindow(__mainWindow.api, __mainWindow.currentUserName)
        {
            Owner = __mainWindow
        };
        // The main window is hidden while the modal dashboard runs, and the finally block shows it
        // again even if the dashboard throws.
        __mainWindow.Hide();
        try
        {
            dashboard.ShowDialog();
        }
        finally
        {
            // The Supervisor may intentionally close only the secondary desktop
            // to return to POS. Reveal the already-authenticated workspace while
            // retaining its in-memory session; no second login is required.
            __mainWindow.Show();
            NavigationController.ResetSession(__mainWindow);
            __mainWindow.Activate();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sign-out from the header. A card payment that is still being confirmed keeps the session,
    /// as a subscription lock does, so its terminal result is never lost. An open remote support
    /// session is ended and a recall draft is let go; ResetSession then stops the timers, logs out
    /// of the API and clears every order, payment and user field. The subscription and device
    /// registration checks are not touched and run again at the next sign-in.
    /// </summary>
    internal static async Task LogoutAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.showTerminalProcessingOverlay || __mainWindow.paymentCompletionInProgress)
        {
            __mainWindow.FooterRight = "A card payment is still being confirmed. Sign out after the terminal result is shown.";
            return;
        }

        // A positive request id marks an open support session. It is stopped and awaited before
        // ResetSession clears the user fields.
        if (__mainWindow.remoteSupportRequestId > 0)
        {
            await SupportController.StopRemoteSupportAsync(__mainWindow);
        }
        __mainWindow.activeOrderRecallSession = null;
        NavigationController.ResetSession(__mainWindow);
        __mainWindow.FooterRight = "Signed out.";
    }
}
