/*
 * Polls for station broadcast messages on a timer, holds one pending message, renders it in a
 * locked-down WebView2 overlay and records closed messages so they do not return. The poll asks
 * for the next message after the higher of the stored per-scope checkpoint and the in-session
 * closed id. A new message becomes pendingStationBroadcast and blocks further fetches until
 * CloseStationBroadcastAsync clears it and saves its id under the scope key captured at close
 * time. ResetStationBroadcast stops both timers and clears the pending state.
 */
using System.Windows;
using Microsoft.Web.WebView2.Wpf;

namespace MelreVo;

static partial class StationBroadcastController
{
    /// <summary>
    /// Configures the per-machine broadcast poll timer and the short deferred display timer.
    /// </summary>
    internal static void ConfigureStationBroadcastTimers(this MainWindow window)
    {
        // The poll interval is derived from the machine name, so workstations can poll on
        // different schedules; the deferred timer retries showing an already fetched message every
        // two seconds.
        window.stationBroadcastTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = BackgroundWorkPolicy.BroadcastInterval(Environment.MachineName)
        };
        window.stationBroadcastTimer.Tick += async (_, _) => await window.PollStationBroadcastAsync();
        window.stationBroadcastDeferredTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        window.stationBroadcastDeferredTimer.Tick += (_, _) => window.TryShowPendingStationBroadcast();
    }

    internal static string ScopeKey(this MainWindow window)
    {
        // The base URL without trailing slashes and the business, location, machine and station
        // names are joined with "|" and upper-cased, so checkpoints are kept per workspace and
        // changing any part gives a new key.
        return string.Join("|",
            window.settings.BaseUrl.Trim().TrimEnd('/'),
            window.currentBusinessName.Trim(),
            window.currentLocationName.Trim(),
            Environment.MachineName,
            window.settings.StationName.Trim()).ToUpperInvariant();
    }

    internal static async Task PollStationBroadcastAsync(this MainWindow window)
    {
        // The pending message is offered for display on every tick before the guard, so it can
        // still appear while new fetches are blocked.
        window.TryShowPendingStationBroadcast();
        // Skips when a poll is still in flight, a message is still waiting to be closed, or the
        // session is missing, signed out, offline or shutting down.
        if (window.stationBroadcastPollRunning ||
            window.pendingStationBroadcast != null ||
            window.api == null ||
            !window.api.IsAuthenticated ||
            window.api.IsOfflineMode ||
            window.lifetime.IsCancellationRequested)
        {
            return;
        }

        window.stationBroadcastPollRunning = true;
        var scope = window.ScopeKey();
        try
        {
            var savedLastId = await window.localStore.LoadLastBroadcastIdAsync(scope, window.lifetime.Token);

            // The persisted checkpoint is the durable source. Never regress below an in-session
            // close, or a closed message can return.
            var afterId = Math.Max(savedLastId, window.stationBroadcastSessionLastSeenId);

            // Hard five-second bound for an unavailable server.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(window.lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            // Example: a saved checkpoint of 12 with an in-session close of 15 asks for messages
            // after 15, and any returned Id of 15 or lower is dropped below.
            var broadcast = await window.api.GetNextBroadcastAsync(afterId, timeout.Token);
            var message = broadcast.Message;

            // A response arriving after sign-out or a workspace change is ignored.
            if (message == null || message.Id <= afterId || message.Id <= 0 ||
                !window.api.IsAuthenticated || window.ScopeKey() != scope)
            {
                return;
            }

            window.pendingStationBroadcast = message;
            window.TryShowPendingStationBroadcast();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The optional announcement channel must never interrupt a valid POS session.
            FileLogger.Warning($"Optional station broadcast check skipped. Reason={ex.Message}");
        }
        finally
        {
            // Cleared in finally so a failed or timed-out poll does not block later ticks;
            // timeouts and shutdown cancellation end the poll without logging.
            window.stationBroadcastPollRunning = false;
        }
    }

    internal static async Task CloseStationBroadcastAsync(this MainWindow window)
    {
        var message = window.pendingStationBroadcast;
        if (message == null)
        {
            return;
        }

        // Capture the originating session before any saves; if that session changes while the
        // checkpoint is being written, the old user's dismissal must not move the new account.
        var scope = window.ScopeKey();

        // The overlay is hidden and the in-session id raised before the save, so even if the save
        // fails the message stays suppressed until ResetStationBroadcast sets the id back to 0.
        window.showStationBroadcastOverlay = false;
        window.OnPropertyChanged(nameof(MainWindow.StationBroadcastOverlayVisibility));
        window.stationBroadcastSessionLastSeenId = Math.Max(window.stationBroadcastSessionLastSeenId, message.Id);
        window.pendingStationBroadcast = null;

        // Advance only the local read checkpoint.
        try
        {
            // CancellationToken.None lets the checkpoint write finish even after the window
            // lifetime token is cancelled.
            await window.localStore.SaveLastBroadcastIdAsync(scope, message.Id, CancellationToken.None);
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"Broadcast dismissal could not be saved locally. Reason={ex.Message}");
        }
    }

    internal static void ResetStationBroadcast(this MainWindow window)
    {
        // Timers are only stopped here; nothing in this method starts them again.
        window.stationBroadcastTimer.Stop();
        window.stationBroadcastDeferredTimer.Stop();
        window.pendingStationBroadcast = null;
        // Login/sign-out is the deliberate reset boundary for the in-session suppression.
        window.stationBroadcastSessionLastSeenId = 0;
        window.showStationBroadcastOverlay = false;
        window.OnPropertyChanged(nameof(MainWindow.StationBroadcastOverlayVisibility));
    }

    private static async Task RenderStationBroadcastHtmlAsync(this MainWindow window, StationBroadcastMessage message)
    {
        try
        {
            // The browser is created once and reused; script, dev tools, context menus and web
            // messages are switched off before any content is loaded.
            if (window.stationBroadcastBrowser == null)
            {
                var browser = new WebView2();
                // On a failed navigation, or if the overlay closed meanwhile, the browser is
                // hidden; on success the plain-text fallback is hidden instead.
                browser.NavigationCompleted += (_, result) =>
                {
                    if (!result.IsSuccess || !window.showStationBroadcastOverlay)
                    {
                        browser.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        window.StationBroadcastFallbackText.Visibility = Visibility.Collapsed;
                    }
                };
                window.stationBroadcastBrowser = browser;
                window.StationBroadcastHtmlHost.Children.Add(browser);
                await browser.EnsureCoreWebView2Async();
                browser.CoreWebView2.Settings.IsScriptEnabled = false;
                browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                browser.CoreWebView2.Settings.IsWebMessageEnabled = false;
                // Only about:blank and data: navigations not started by the user proceed; clicked
                // links and every other URI are cancelled, and new-window requests are marked
                // handled so no popup opens.
                browser.CoreWebView2.NavigationStarting += (_, navigation) =>
                {
                    // Server HTML is already sanitized. Never follow a link or allow script-
                    // driven navigation; this preserves only the static text/basic styling.
                    if (!navigation.Uri.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase) &&
                        !(!navigation.IsUserInitiated &&
                          navigation.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)))
                    {
                        navigation.Cancel = true;
                    }
                };
                browser.CoreWebView2.NewWindowRequested += (_, popup) => popup.Handled = true;
            }

            // Checked again after the await because the overlay may have closed, or a different
            // message become pending, while WebView2 was starting.
            if (!window.showStationBroadcastOverlay || window.pendingStationBroadcast?.Id != message.Id)
            {
                return;
            }

            window.stationBroadcastBrowser.Visibility = Visibility.Visible;
            // The theme's action colour styles headings and its border colour styles blockquotes;
            // the policy allows inline styles only and blocks other loads, form targets and base
            // URLs.
            var appearance = StationBroadcastAppearance.Resolve(message.Theme);
            const string contentSecurityPolicy =
                "default-src 'none'; style-src 'unsafe-inline'; form-action 'none'; base-uri 'none'";
            var document = "<!doctype html><html><head><meta charset=\"utf-8\">\n" +
                $"<meta http-equiv=\"Content-Security-Policy\" content=\"{contentSecurityPolicy}\">\n" +
                $"<style>body{{font:17px/1.5 'Segoe UI',sans-serif;color:#24334b;margin:0;padding:4px 6px}}" +
                $"h1,h2,h3{{color:{appearance.ActionColor};margin:.35em 0}}p{{margin:.45em 0 1em}}" +
                $"blockquote{{border-left:4px solid {appearance.BorderColor};padding-left:14px}}" +
                "table{border-collapse:collapse}td,th{border:1px solid #cbd5e1;padding:6px}</style>\n" +
                "</head><body>" + message.Html + "</body></html>";
            window.stationBroadcastBrowser.NavigateToString(document);
        }
        catch (Exception ex)
        {
            // If WebView2 cannot start or navigate, the browser is hidden and the fallback text
            // element is shown.
            if (window.stationBroadcastBrowser != null)
            {
                window.stationBroadcastBrowser.Visibility = Visibility.Collapsed;
            }
            window.StationBroadcastFallbackText.Visibility = Visibility.Visible;
            FileLogger.Warning($"Broadcast HTML view unavailable; readable text shown. Reason={ex.Message}");
        }
    }

    private static string PlainText(string html)
    {
        // The server sanitized the HTML. This client-side conversion deliberately removes tags
        // instead of trusting or executing the markup when WebView2 is unavailable. Decode once
        // so source entities such as &lt;i&gt; are displayed as literal text, not reformatted.
        var stripped = System.Text.RegularExpressions.Regex.Replace(html ?? "", "<[^>]*>", " ");
        // Each tag becomes a space before decoding, so "<p>Hi</p>" gives "Hi" after trimming; text
        // longer than 4000 characters is cut to 4000 before the trim.
        var text = System.Net.WebUtility.HtmlDecode(stripped);
        return text.Length > 4000 ? text[..4000].Trim() : text.Trim();
    }
}
