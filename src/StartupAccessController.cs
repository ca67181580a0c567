/*
 * Chooses and builds the first screen of the main window: splash, sign-in or device registration.
 * ShowStartupAccessAsync sends demo and staging channels straight to sign-in. Otherwise a local
 * registration exemption, then the server's registration status, decide between sign-in with an
 * automatic login attempt and the registration page. If those checks throw, a valid local lease
 * still allows sign-in. Each screen method overwrites the same shell fields and then calls
 * RefreshShell.
 */
using System.Windows;

namespace MelreVo;

static class StartupAccessController
{
    /// <summary>
    /// Shows the workstation login screen.
    /// </summary>
    internal static void ShowLogin(this MainWindow __mainWindow)
    {
        // Each screen method assigns the same group of shell fields (splash flag, screen key,
        // header and titles, input and invoice flags, cards) so nothing from the previous screen
        // lingers; RefreshShell runs last so the shell draws the finished state.
        __mainWindow.showSplash = false;
        __mainWindow.currentScreen = "login";
        __mainWindow.HeaderEyebrow = "PitPro POS";
        __mainWindow.HeaderTitle = "Sign In";
        __mainWindow.ScreenTitle = "Login";
        __mainWindow.ScreenSubtitle = "Sign in to start service, open orders, and keep the station ready.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.Cards.Clear();

        // The LIVE check comes before the demo/staging check, so when both flags are set the
        // fields are cleared rather than prefilled, and the LIVE subtitle replaces the one
        // assigned above.
        if (App.IsProductionLivePreview)
        {
            // LIVE test is intentionally server-backed: every login, record change, and audit entry
            // changes the protected Production database. Credentials remain an empty operator field.
            __mainWindow.UsernameText = "";
            __mainWindow.PasswordText = "";
            __mainWindow.ScreenSubtitle = "LIVE Production test. Enter a real PitPro POS login; changes made here affect live data.";
        }
        else if (App.IsDemoChannel || App.IsDeploymentPreview)
        {
            __mainWindow.UsernameText = "tech1";
            __mainWindow.PasswordText = "tech1";
            // Staging and demo share the prefilled test account and differ only in this subtitle.
            __mainWindow.ScreenSubtitle = App.IsDeploymentPreview
                ? "Staging test credentials are ready. Select Sign In to review this isolated release."
                : "Demo credentials are ready. Select Sign In to explore the non-production workspace.";
        }

        ShellPresentationController.RefreshShell(__mainWindow, true);
    }

    /// <summary>
    /// Shows the one-time setup page required for the seven-day offline workstation grace.
    /// </summary>
    internal static void ShowDeviceRegistration(this MainWindow __mainWindow, string message = "Internet is required for the first registration.")
    {
        __mainWindow.showSplash = false;
        __mainWindow.currentScreen = "device-registration";
        __mainWindow.HeaderEyebrow = "Secure setup";
        __mainWindow.HeaderTitle = "Register this device";
        __mainWindow.ScreenTitle = "First-time PC registration";
        // The caller's message follows the fixed sentence after one space, so it should read as a
        // complete sentence of its own.
        __mainWindow.ScreenSubtitle = "This one-time step binds this Windows PC to one PitPro POS location. " + message;
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.Cards.Clear();
        ShellPresentationController.RefreshShell(__mainWindow, true);
    }

    internal static async System.Threading.Tasks.Task ShowStartupAccessAsync(this MainWindow __mainWindow)
    {
        try
        {
            // Demo and staging channels skip the exemption, registration and lease checks and
            // never attempt automatic login; the footer tests LIVE first, then staging, then demo.
            if (App.IsDemoChannel || App.IsDeploymentPreview)
            {
                ShowLogin(__mainWindow);
                __mainWindow.FooterRight = App.IsProductionLivePreview
                    ? "LIVE Production test ready"
                    : App.IsDeploymentPreview ? "Staging release review ready" : "Demo workspace ready";
                return;
            }

            if (await __mainWindow.localStore.HasRegistrationExemptionAsync(__mainWindow.lifetime.Token))
            {
                ShowLogin(__mainWindow);
                __mainWindow.FooterRight = "Unrestricted/demo business access";
                await TryAutomaticLoginAsync(__mainWindow);
                return;
            }

            var registration = await __mainWindow.api.GetDeviceRegistrationStatusAsync(__mainWindow.lifetime.Token);
            if (registration.Registered)
            {
                // Shows the registered location name in upper case followed by " / Registered".
                __mainWindow.StationStatus = OrderInputPolicy.Uppercase(registration.LocationName) + " / Registered";
                ShowLogin(__mainWindow);
                await TryAutomaticLoginAsync(__mainWindow);
            }
            else
            {
                // An unregistered device sees the server's message after the fixed registration
                // sentence.
                ShowDeviceRegistration(__mainWindow, registration.Message);
            }
        }
        catch (Exception ex)
        {
            // A failure of either the exemption lookup or the status call lands here; a stored
            // unexpired lease keeps the device usable offline, otherwise registration is shown
            // with the error text in the footer.
            if (await __mainWindow.localStore.HasValidDeviceLeaseAsync(__mainWindow.lifetime.Token))
            {
                FileLogger.Warning($"Device status could not be checked online; a valid local seven-day lease is available. {ex.Message}");
                ShowLogin(__mainWindow);
                await TryAutomaticLoginAsync(__mainWindow);
                return;
            }

            FileLogger.Warning($"Device registration requires an online connection. {ex.Message}");
            ShowDeviceRegistration(__mainWindow, "Connect to the internet, then enter the owner/admin credentials.");
            __mainWindow.FooterRight = ex.Message;
        }
    }

    internal static async System.Threading.Tasks.Task TryAutomaticLoginAsync(this MainWindow __mainWindow)
    {
        // Saved credentials are looked up per server base URL; nothing happens when none are
        // stored or a session is already authenticated, so repeated startup calls do not sign in
        // twice.
        var saved = await __mainWindow.localStore.TryGetSavedLoginCredentialsAsync(
            __mainWindow.settings.BaseUrl,
            __mainWindow.lifetime.Token);
        if (saved == null || __mainWindow.api.IsAuthenticated)
        {
            return;
        }

        __mainWindow.UsernameText = saved.Username;
        __mainWindow.PasswordText = saved.Password;
        // The notice and shell refresh happen before the await so the in-progress message is
        // visible while LoginAsync runs.
        __mainWindow.LoginFeedbackIsNotice = true;
        __mainWindow.LoginFeedbackMessage = "Signing in with the saved workstation account…";
        __mainWindow.FooterRight = "Secure automatic sign-in";
        ShellPresentationController.RefreshShell(__mainWindow, true);
        await AuthenticationController.LoginAsync(__mainWindow, true);
    }

    internal static void ShowSplash(this MainWindow __mainWindow)
    {
        // Unlike the other screen methods, this one turns the splash flag on.
        __mainWindow.showSplash = true;
        __mainWindow.currentScreen = "splash";
        __mainWindow.HeaderEyebrow = "PitPro POS";
        __mainWindow.HeaderTitle = "Fast-lane service system";
        __mainWindow.ScreenTitle = "PitPro POS";
        __mainWindow.ScreenSubtitle = "Loading secure technician workspace.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.Cards.Clear();
        ShellPresentationController.RefreshShell(__mainWindow, true);
    }
}
