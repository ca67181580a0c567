/*
 * Switches the main window among splash, login and device-registration screens and decides which
 * one startup lands on. Each Show method sets the window's screen fields and clears its Cards,
 * then calls RefreshShell last so the shell draws the finished state. ShowStartupAccessAsync sends
 * demo or preview channels, a stored registration exemption or an online-registered device to
 * login, and other devices to registration. If anything in that path throws, a valid local lease
 * still allows login. After login is shown on the exemption, registered or lease paths,
 * TryAutomaticLoginAsync tries saved credentials for the current server.
 */
using System;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Printing;
using System.Windows;
namespace MelreVo;
internal static class StartupAccessController
{
    internal static void ShowLogin(this MainWindow __mainWindow)
    {
        __mainWindow.showSplash = false;
        __mainWindow.currentScreen = "login";
        __mainWindow.HeaderEyebrow = "SyviDex POS";
        __mainWindow.HeaderTitle = "Sign In";
        __mainWindow.ScreenTitle = "Login";
        __mainWindow.ScreenSubtitle = "Sign in to start service, open orders, and keep the station ready.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.Cards.Clear();
        // The LIVE branch replaces the default subtitle set above and blanks both fields; on a
        // normal production start neither branch runs, so the username and password fields keep
        // whatever they already held.
        if (App.IsProductionLivePreview)
        {
            // Never seed credentials during a deliberate LIVE test.
            __mainWindow.UsernameText = "";
            __mainWindow.PasswordText = "";
            __mainWindow.ScreenSubtitle = "LIVE Production test. Enter a real SyviDex POS login; changes made here affect live data.";
        }
        else if (App.IsDemoChannel || App.IsDeploymentPreview)
        {
            __mainWindow.UsernameText = "tech1";
            __mainWindow.PasswordText = "tech1";
            __mainWindow.ScreenSubtitle = App.IsDeploymentPreview
                ? "Staging test credentials are ready. Select Sign In to review this isolated release."
                : "Demo credentials are ready. Select Sign In to explore the non-production workspace.";
        }
        ShellPresentationController.RefreshShell(__mainWindow, true);
    }

    internal static void ShowDeviceRegistration(this MainWindow __mainWindow, string message = "Internet is required for the first registration.")
    {
        __mainWindow.showSplash = false;
        __mainWindow.currentScreen = "device-registration";
        __mainWindow.HeaderEyebrow = "Secure setup";
        __mainWindow.HeaderTitle = "Register this device";
        __mainWindow.ScreenTitle = "First-time PC registration";
        // The caller's message follows the fixed sentence; ShowStartupAccessAsync passes either
        // the server's status message or its own offline instruction.
        __mainWindow.ScreenSubtitle = "This one-time step binds this Windows PC to one SyviDex POS location. " + message;
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.Cards.Clear();
        ShellPresentationController.RefreshShell(__mainWindow, true);
    }

    internal static async System.Threading.Tasks.Task ShowStartupAccessAsync(this MainWindow __mainWindow)
    {
        try
        {
            if (App.IsDemoChannel || App.IsDeploymentPreview)
            {
                // Non-production channels go straight to the seeded sign-in and never touch the device lease.
                ShowLogin(__mainWindow);
                // The footer takes the first true flag in the order LIVE test, deployment preview,
                // demo; this branch returns without attempting automatic sign-in.
                __mainWindow.FooterRight = App.IsProductionLivePreview
                    ? "LIVE Production test ready"
                    : App.IsDeploymentPreview
                        ? "Staging release review ready"
                        : "Demo workspace ready";
                return;
            }
            // The exemption comes from the local store, so it is checked before any network call;
            // when present, the online status is never requested.
            if (await __mainWindow.localStore.HasRegistrationExemptionAsync(__mainWindow.lifetime.Token))
            {
                // Never trap a technician on first-run registration when the station has no internet.
                ShowLogin(__mainWindow);
                __mainWindow.FooterRight = "Unrestricted/demo business access";
                await TryAutomaticLoginAsync(__mainWindow);
                return;
            }
            // A throw from this request, or from any other await in this try including automatic
            // sign-in, drops to the catch below.
            DeviceRegistrationStatus status = await __mainWindow.api.GetDeviceRegistrationStatusAsync(__mainWindow.lifetime.Token);
            if (status.Registered)
            {
                // Station status is set before ShowLogin refreshes the shell, so the location
                // name, passed through OrderInputPolicy.Uppercase, is drawn with it.
                __mainWindow.StationStatus = OrderInputPolicy.Uppercase(status.LocationName) + " / Registered";
                ShowLogin(__mainWindow);
                await TryAutomaticLoginAsync(__mainWindow);
            }
            else
            {
                // An unregistered device shows the server's message, and no sign-in is attempted.
                ShowDeviceRegistration(__mainWindow, status.Message);
            }
        }
        catch (Exception ex)
        {
            if (await __mainWindow.localStore.HasValidDeviceLeaseAsync(__mainWindow.lifetime.Token))
            {
                // A previously verified one-week lease permits service during a legitimate lack of internet.
                FileLogger.Warning("Device status could not be checked online; a valid local seven-day lease is available. " + ex.Message);
                ShowLogin(__mainWindow);
                __mainWindow.FooterRight = "Offline registration lease active";
                await TryAutomaticLoginAsync(__mainWindow);
                return;
            }
            // With no valid lease the window stays on registration, with a fixed instruction in
            // the subtitle and the raw exception text in the footer.
            FileLogger.Warning("Device registration requires an online connection. " + ex.Message);
            ShowDeviceRegistration(__mainWindow, "Connect to the internet, then enter the owner/admin credentials.");
            __mainWindow.FooterRight = ex.Message;
        }
    }

    internal static async System.Threading.Tasks.Task TryAutomaticLoginAsync(this MainWindow __mainWindow)
    {
        // Never override an active session or use saved credentials for another store/session host.
        SavedLoginCredentials? saved = await __mainWindow.localStore.TryGetSavedLoginCredentialsAsync(__mainWindow.settings.BaseUrl, __mainWindow.lifetime.Token);
        // Nothing on the window changes when no credentials are saved for this BaseUrl or the API
        // client is already authenticated.
        if (saved is null || __mainWindow.api.IsAuthenticated)
        {
            return;
        }
        __mainWindow.UsernameText = saved.Username;
        __mainWindow.PasswordText = saved.Password;
        __mainWindow.LoginFeedbackIsNotice = true;
        __mainWindow.LoginFeedbackMessage = "Signing in with the saved workstation account…";
        __mainWindow.FooterRight = "Secure automatic sign-in";
        // Refreshing before the await lets the notice and footer show while LoginAsync runs; the
        // flag tells LoginAsync the values came from the saved workstation account.
        ShellPresentationController.RefreshShell(__mainWindow, true);
        await AuthenticationController.LoginAsync(__mainWindow, fromSavedWorkstationCredentials: true);
    }

    internal static void ShowSplash(this MainWindow __mainWindow)
    {
        // Splash is the only screen here that sets showSplash true; the login and registration
        // screens set it false so the splash goes away when they take over.
        __mainWindow.showSplash = true;
        __mainWindow.currentScreen = "splash";
        __mainWindow.HeaderEyebrow = "SyviDex POS";
        __mainWindow.HeaderTitle = "Fast-lane service system";
        __mainWindow.ScreenTitle = "SyviDex POS";
        __mainWindow.ScreenSubtitle = "Loading secure technician workspace.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.Cards.Clear();
        ShellPresentationController.RefreshShell(__mainWindow, true);
    }
}
