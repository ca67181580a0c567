/*
 * A modal WPF window shows enrollment terms from consent.TermsUrl in an embedded WebView2 and
 * sends the store's acceptance through the API client. The constructor calls BuildContent, which
 * checks the terms address once. It passes that result to BuildFooter and uses it to choose
 * between BuildBrowser and a fallback message. The decisionMade flag links the Closing handler to
 * the footer buttons: the window cannot close until "Accept later" is clicked or acceptance
 * succeeds. Acceptance needs a ticked checkbox, an online client and a valid HTTPS terms address.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

/// <summary>Modern in-application CARFAX enrollment terms acceptance screen.</summary>
public sealed class CarfaxTermsWindow : Window
{
    private readonly ITechApiClient api;
    private readonly CarfaxConsentState consent;
    private readonly CancellationToken cancellationToken;
    /// <summary>
    /// Only the "Accept later" click and a successful acceptance set this to true; while it is
    /// false, the Closing handler cancels every close attempt.
    /// </summary>
    private bool decisionMade;

    public CarfaxTermsWindow(Window owner, ITechApiClient api, CarfaxConsentState consent, CancellationToken cancellationToken)
    {
        this.api = api;
        this.consent = consent;
        this.cancellationToken = cancellationToken;
        Owner = owner;
        Title = "CARFAX enrollment terms";
        Width = 960;
        Height = 740;
        MinWidth = 640;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // This also catches Close() calls made from code, which is why both button handlers set
        // decisionMade before calling Close. Without that order, their own close would be
        // cancelled.
        Closing += (_, args) =>
        {
            if (!decisionMade)
            {
                args.Cancel = true;
            }
        };
        Content = BuildContent();
    }

    private UIElement BuildContent()
    {
        // Only absolute https addresses count. A null value, a relative path or an http address
        // gives false. That disables the external button, keeps Accept disabled and replaces the
        // browser with a message.
        var hasTermsUri = Uri.TryCreate(consent.TermsUrl, UriKind.Absolute, out var termsUri)
            && termsUri.Scheme == Uri.UriSchemeHttps;
        var root = new DockPanel { Margin = new Thickness(18) };

        // Only enabled feature names are joined. With both flags set this reads "QuickVIN and
        // mileage reporting", with only mileage it reads "mileage reporting", and with neither the
        // sentence ends after "for ".
        var header = new TextBlock
        {
            Text = $"CARFAX · {consent.PartnerLocationId}\nReview and accept terms for {string.Join(" and ", new[] { consent.QuickvinEnabled ? "QuickVIN" : "", consent.MileageEnabled ? "mileage reporting" : "" }.Where(value => value.Length > 0))}",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 12),
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var browserHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var openExternal = new Button
        {
            Content = "Open terms in browser",
            Padding = new Thickness(14, 7, 14, 7),
            IsEnabled = hasTermsUri
        };
        openExternal.Click += (_, _) =>
        {
            if (hasTermsUri)
            {
                // termsUri is non-null here because hasTermsUri requires TryCreate to have
                // succeeded. UseShellExecute hands the address to the system's default handler.
                Process.Start(new ProcessStartInfo(termsUri!.AbsoluteUri) { UseShellExecute = true });
            }
        };
        DockPanel.SetDock(openExternal, Dock.Right);
        browserHeader.Children.Add(openExternal);
        browserHeader.Children.Add(new TextBlock
        {
            Text = "Review the official CARFAX terms below. If the embedded page is unavailable, open it in your browser.",
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 12, 0)
        });
        DockPanel.SetDock(browserHeader, Dock.Top);
        root.Children.Add(browserHeader);

        // The footer is docked before the content is added, so the undocked last child fills the
        // remaining space, since DockPanel fills its last child by default.
        var footer = BuildFooter(hasTermsUri);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        root.Children.Add(hasTermsUri ? BuildBrowser(termsUri!) : new TextBlock
        {
            Text = "The approved enrollment terms link has not been configured. Contact your manager.",
            TextWrapping = TextWrapping.Wrap
        });
        return root;
    }

    private UIElement BuildFooter(bool hasTermsUri)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        var representative = new CheckBox
        {
            Content = "I have reviewed the terms and am authorized to accept for this store.",
            Margin = new Thickness(0, 0, 0, 12)
        };
        var status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var later = new Button
        {
            Content = "Accept later",
            Padding = new Thickness(20, 10, 20, 10),
            Margin = new Thickness(0, 0, 12, 0)
        };
        var accept = new Button
        {
            Content = "Accept now",
            Padding = new Thickness(20, 10, 20, 10),
            IsEnabled = false
        };
        // Offline mode is read when the box is ticked, not when the window is built. Checking the
        // box never enables Accept without a valid terms address.
        representative.Checked += (_, _) => accept.IsEnabled = !api.IsOfflineMode && hasTermsUri;
        representative.Unchecked += (_, _) => accept.IsEnabled = false;
        later.Click += (_, _) =>
        {
            decisionMade = true;
            Close();
        };
        // All three controls are disabled for the whole await, so a second acceptance or a
        // deferral cannot start while the save is in progress.
        accept.Click += async (_, _) =>
        {
            accept.IsEnabled = false;
            later.IsEnabled = false;
            representative.IsEnabled = false;
            status.Text = "Saving acceptance…";
            try
            {
                var result = await api.AcceptCarfaxTermsAsync(consent, cancellationToken);
                if (!result.Ok)
                {
                    // Turning a failed result into an exception sends it through the same logging
                    // and re-enable path as transport errors and cancellation.
                    throw new InvalidOperationException(result.Message);
                }
                decisionMade = true;
                Close();
            }
            catch (Exception ex)
            {
                FileLogger.Error("CARFAX terms acceptance failed", ex);
                status.Text = "Terms could not be saved. Check your connection or ask your manager to review the store configuration.";
                later.IsEnabled = true;
                representative.IsEnabled = true;
                // hasTermsUri needs no recheck, because this handler only runs if Accept was
                // enabled, which required it. Offline mode and the checkbox are read again.
                accept.IsEnabled = !api.IsOfflineMode && representative.IsChecked == true;
            }
        };
        buttons.Children.Add(later);
        buttons.Children.Add(accept);
        panel.Children.Add(representative);
        panel.Children.Add(status);
        panel.Children.Add(buttons);
        // This message is set only once at build time. While offline, ticking the checkbox still
        // leaves Accept disabled.
        if (api.IsOfflineMode)
        {
            status.Text = "You are offline. Acceptance requires an internet connection. CARFAX services remain unavailable until accepted.";
        }
        return panel;
    }

    private static UIElement BuildBrowser(Uri termsUri)
    {
        // The status text is added to the Grid after the browser, so it draws on top of it until a
        // navigation succeeds and hides it.
        var host = new Grid();
        var status = new TextBlock
        {
            Text = "Loading the official CARFAX terms…",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(24)
        };
        try
        {
            // Setting Source starts WebView2 initialization in the background. Runtime failures
            // arrive through InitializationCompleted, while errors thrown during construction land
            // in the catch below.
            var browser = new WebView2 { Source = termsUri };
            browser.CoreWebView2InitializationCompleted += (_, result) =>
            {
                if (result.IsSuccess && browser.CoreWebView2 is not null)
                {
                    browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    return;
                }
                // Collapsing the browser uncovers the status text beneath it, which then points
                // the user to the external button.
                browser.Visibility = Visibility.Collapsed;
                status.Text = "The embedded browser is unavailable. Select Open terms in browser to review the official page.";
            };
            browser.NavigationCompleted += (_, result) =>
            {
                if (result.IsSuccess)
                {
                    status.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // A failed navigation collapses the browser but leaves the status visible with
                    // new text. A success hides only the status.
                    browser.Visibility = Visibility.Collapsed;
                    status.Text = "The CARFAX terms page could not be displayed here. Select Open terms in browser to review it.";
                }
            };
            host.Children.Add(browser);
        }
        catch (Exception ex)
        {
            // The browser is never added on this path, so the Grid holds only the status message.
            FileLogger.Error("Modern CARFAX terms browser could not initialize", ex);
            status.Text = "The embedded browser is unavailable. Select Open terms in browser to review the official page.";
        }
        host.Children.Add(status);
        return host;
    }
}
