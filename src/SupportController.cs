/*
 * Runs three support features for the main window, keeping their state in fields on MainWindow:
 * the feedback chat, a view-only remote support session, and one-off remote screenshots. Each
 * async entry point guards itself with an in-flight flag or a cancellation source, so overlapping
 * timer ticks or clicks do nothing. Remote support runs in order: RequestRemoteSupportAsync stores
 * the request and starts RunRemoteSupportSessionAsync, which first polls until an agent accepts
 * and then uploads frames until the server reports the session over. ClearRemoteSupport resets
 * every session field. Screenshots are polled, shown as a consent prompt, and only captured by
 * CaptureWindowJpeg after an approval.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MelreVo;

/// <summary>
/// The support chat (feedback threads shared by the store's users), view-only remote support and
/// one-off remote screenshots. Both screen captures leave the workstation only after the store
/// asked for them (remote support) or approved them (screenshot).
/// </summary>
internal static class SupportController
{
    /// <summary>
    /// Delay before each poll while a request waits for an agent.
    /// </summary>
    private static readonly TimeSpan RemoteSupportStatusInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Pause after each frame upload, so the real frame period is the upload time plus one second.
    /// </summary>
    private static readonly TimeSpan RemoteSupportFrameInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Upper bound on the best-effort end call, which uses its own token instead of the window
    /// lifetime.
    /// </summary>
    private static readonly TimeSpan RemoteSupportEndTimeout = TimeSpan.FromSeconds(5);

    internal static async Task OpenFeedbackAsync(this MainWindow __mainWindow)
    {
        // showFeedback is a field; the visibility property built on it changes only through the
        // notification that follows.
        __mainWindow.showFeedback = true;
        __mainWindow.FeedbackStatusMessage = "";
        __mainWindow.OnPropertyChanged(nameof(MainWindow.FeedbackVisibility));
        // The timer refreshes the conversations only while the chat is open; closing it or any
        // overlay reset stops the timer again.
        __mainWindow.feedbackRefreshTimer.Start();
        // Forced so that a failure on opening is shown to the operator, not only logged.
        await __mainWindow.RefreshFeedbackThreadsAsync(force: true);
    }

    internal static void CloseFeedback(this MainWindow __mainWindow)
    {
        __mainWindow.showFeedback = false;
        __mainWindow.feedbackRefreshTimer.Stop();
        __mainWindow.OnPropertyChanged(nameof(MainWindow.FeedbackVisibility));
    }

    /// <summary>
    /// Reloads the conversation list and the unread count, and the open conversation's messages.
    /// A forced refresh is the operator's own and reports a failure; the timer's refresh only logs
    /// it. Overlapping refreshes are skipped.
    /// </summary>
    internal static async Task RefreshFeedbackThreadsAsync(this MainWindow __mainWindow, bool force = false)
    {
        // Returns silently when a refresh is already running or nobody is signed in, so timer
        // ticks during either case do nothing.
        if (__mainWindow.feedbackRefreshInFlight || __mainWindow.api is not { IsAuthenticated: true } api)
        {
            return;
        }

        __mainWindow.feedbackRefreshInFlight = true;
        try
        {
            // Runs under the window lifetime token, so closing the window cancels the request and
            // the catch below ignores it.
            var result = await api.GetFeedbackThreadsAsync(__mainWindow.lifetime.Token);
            // Read before the list is cleared, because clearing the collection drops the
            // selection.
            var selectedId = __mainWindow.SelectedFeedbackThread?.Id;
            __mainWindow.FeedbackThreads.Clear();
            foreach (var thread in result.Threads)
            {
                __mainWindow.FeedbackThreads.Add(thread);
            }
            // A negative unread count from the server is shown as zero.
            __mainWindow.FeedbackUnreadCount = Math.Max(0, result.UnreadCount);
            // Refilling the list drops its selection; the open conversation is picked again and
            // its messages reloaded.
            if (selectedId is int threadId && result.Threads.FirstOrDefault(thread => thread.Id == threadId) is { } selected)
            {
                __mainWindow.SelectedFeedbackThread = selected;
                // A failure loading the messages lands in the same catch as a list failure and is
                // reported only when forced.
                await __mainWindow.LoadFeedbackThreadAsync(selected.Id);
            }
        }
        catch (OperationCanceledException) when (__mainWindow.lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            FileLogger.Warning("Support conversations could not be refreshed: " + exception.Message);
            if (force)
            {
                __mainWindow.FeedbackStatusMessage = "Support conversations could not be loaded: " + exception.Message;
            }
        }
        finally
        {
            // Cleared in finally, so a failed refresh never blocks every later one.
            __mainWindow.feedbackRefreshInFlight = false;
        }
    }

    internal static async Task SelectFeedbackThreadAsync(this MainWindow __mainWindow, FeedbackThreadSummary thread)
    {
        // New-conversation mode is switched off first, so SubmitFeedbackAsync treats the next send
        // as a reply to this thread.
        __mainWindow.SetFeedbackNewConversation(false);
        // Set before loading, because LoadFeedbackThreadAsync only shows the result while this id
        // is still selected.
        __mainWindow.SelectedFeedbackThread = thread;
        try
        {
            await __mainWindow.LoadFeedbackThreadAsync(thread.Id);
        }
        catch (Exception exception) when (!__mainWindow.lifetime.IsCancellationRequested)
        {
            // Errors raised while the window is closing are not reported; any other failure is
            // logged and shown.
            FileLogger.Warning($"Support conversation {thread.Id} could not be loaded: {exception.Message}");
            __mainWindow.FeedbackStatusMessage = "This conversation could not be loaded: " + exception.Message;
        }
    }

    internal static void StartNewFeedbackThread(this MainWindow __mainWindow)
    {
        __mainWindow.SetFeedbackNewConversation(true);
        // With no selection, SubmitFeedbackAsync always starts a new conversation.
        __mainWindow.SelectedFeedbackThread = null;
        __mainWindow.FeedbackMessages.Clear();
        __mainWindow.FeedbackSubject = "";
        __mainWindow.FeedbackText = "";
        // Resets to the first category, so FeedbackCategories must hold at least one entry here.
        __mainWindow.FeedbackCategory = __mainWindow.FeedbackCategories[0];
        __mainWindow.FeedbackStatusMessage = "";
    }

    /// <summary>
    /// Starts a conversation, or replies in the selected one. The message is kept in the box when
    /// sending fails, so nothing typed is lost.
    /// </summary>
    internal static async Task SubmitFeedbackAsync(this MainWindow __mainWindow)
    {
        // Stops a second send while the first is still on its way.
        if (__mainWindow.feedbackSubmitInFlight)
        {
            return;
        }

        var message = (__mainWindow.FeedbackText ?? "").Trim();
        var thread = __mainWindow.SelectedFeedbackThread;
        // New-conversation mode wins even when an older thread is still selected.
        var newConversation = thread is null || __mainWindow.FeedbackNewConversationVisibility == Visibility.Visible;
        var subject = (__mainWindow.FeedbackSubject ?? "").Trim();
        // Validation runs before the in-flight flag is set, so an empty message or subject never
        // disables the send button.
        if (message.Length == 0)
        {
            __mainWindow.FeedbackStatusMessage = "Type a message first.";
            return;
        }
        if (newConversation && subject.Length == 0)
        {
            __mainWindow.FeedbackStatusMessage = "Enter a subject for the new conversation.";
            return;
        }

        __mainWindow.feedbackSubmitInFlight = true;
        // Announced so the send button disables for the duration of the request.
        __mainWindow.OnPropertyChanged(nameof(MainWindow.FeedbackCanSend));
        try
        {
            // Creates a thread when newConversation is true, otherwise replies to the selected
            // one; for example a category " Oil Change " is sent as "oil_change".
            var result = newConversation
                ? await __mainWindow.api.CreateFeedbackThreadAsync(
                    subject,
                    // The server keys categories in lower case with underscores; the list shows
                    // them title-cased.
                    (__mainWindow.FeedbackCategory ?? "").Trim().ToLowerInvariant().Replace(' ', '_'),
                    message,
                    __mainWindow.currentScreen,
                    BootstrapController.FormatAppVersion(),
                    __mainWindow.settings.StationName,
                    __mainWindow.lifetime.Token)
                : await __mainWindow.api.ReplyFeedbackThreadAsync(thread!.Id, message, __mainWindow.lifetime.Token);
            // ShowFeedbackThread selects the thread the server returned, so a new conversation
            // becomes the open one and the next send is a reply.
            __mainWindow.SetFeedbackNewConversation(false);
            __mainWindow.ShowFeedbackThread(result);
            __mainWindow.FeedbackText = "";
            __mainWindow.FeedbackSubject = "";
            __mainWindow.FeedbackStatusMessage = newConversation ? "Conversation started. Support will reply here." : "Reply sent.";
        }
        catch (Exception exception) when (!__mainWindow.lifetime.IsCancellationRequested)
        {
            FileLogger.Warning("Support message could not be sent: " + exception.Message);
            __mainWindow.FeedbackStatusMessage = "The message was not sent: " + exception.Message;
            // Returning here skips the list refresh below, but the finally block still clears the
            // in-flight flag.
            return;
        }
        finally
        {
            __mainWindow.feedbackSubmitInFlight = false;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.FeedbackCanSend));
        }

        // Runs after the finally block so the send flag is already cleared; not forced, so a
        // failure here is only logged.
        await __mainWindow.RefreshFeedbackThreadsAsync();
    }

    private static async Task LoadFeedbackThreadAsync(this MainWindow __mainWindow, int feedbackId)
    {
        // Exceptions are not caught here; each caller decides whether to log or show them.
        var result = await __mainWindow.api.GetFeedbackThreadAsync(feedbackId, __mainWindow.lifetime.Token);
        // Another conversation picked meanwhile keeps its own messages.
        if (__mainWindow.SelectedFeedbackThread?.Id == feedbackId)
        {
            __mainWindow.ShowFeedbackThread(result);
        }
    }

    private static void ShowFeedbackThread(this MainWindow __mainWindow, FeedbackThreadResult result)
    {
        // The selection is replaced with the server's copy of the thread from the result.
        __mainWindow.SelectedFeedbackThread = result.Thread;
        __mainWindow.FeedbackMessages.Clear();
        foreach (var message in result.Messages)
        {
            __mainWindow.FeedbackMessages.Add(message);
        }
        // Scrolled after layout, so the newest message is the one in view.
        __mainWindow.Dispatcher.BeginInvoke(
            new Action(() => __mainWindow.FeedbackMessageScrollViewer.ScrollToEnd()),
            DispatcherPriority.Background);
    }

    /// <summary>
    /// Asks support to view this screen, tied to the open conversation when there is one. The
    /// request waits for an agent while the countdown runs; once accepted, frames of this window
    /// are sent until either side ends the session.
    /// </summary>
    internal static async Task RequestRemoteSupportAsync(this MainWindow __mainWindow)
    {
        // Ignored when the window's RemoteSupportCanRequest is false or no one is signed in.
        if (!__mainWindow.RemoteSupportCanRequest || __mainWindow.api is not { IsAuthenticated: true } api)
        {
            return;
        }

        // Cancelling an earlier request ends its session loop through that loop's cancellation
        // catch.
        __mainWindow.remoteSupportCancellation?.Cancel();
        // Linked to the window lifetime, so closing the window also cancels this session.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(__mainWindow.lifetime.Token);
        __mainWindow.remoteSupportCancellation = cancellation;
        // In new-conversation mode no thread id is sent, even if an older thread is still
        // selected.
        var feedbackId = __mainWindow.FeedbackNewConversationVisibility == Visibility.Visible ? null : __mainWindow.SelectedFeedbackThread?.Id;
        RemoteSupportStatus status;
        try
        {
            status = await api.RequestRemoteSupportAsync(feedbackId, cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Cancelled by a newer request or a stop, which take care of the state themselves.
            return;
        }
        catch (Exception exception)
        {
            FileLogger.Warning("Remote support could not be requested: " + exception.Message);
            __mainWindow.SetRemoteSupportStatus("Remote Support", "Remote support could not be requested: " + exception.Message);
            return;
        }

        // A refused request, a missing id or an already finished status starts no session; the
        // server's message or a default is shown.
        if (!status.Ok || status.RequestId <= 0 || status.Terminal)
        {
            __mainWindow.SetRemoteSupportStatus("Remote Support", MainWindow.FirstNonBlank(status.Message, "Remote support is not available right now."));
            return;
        }

        __mainWindow.remoteSupportRequestId = status.RequestId;
        // Stores the client token used by every later status poll, frame upload and end call; a
        // blank agent name keeps the current one.
        __mainWindow.SetRemoteSupportSession(status.ClientToken, MainWindow.FirstNonBlank(status.SupportAgentName, __mainWindow.RemoteSupportAgentName));
        __mainWindow.remoteSupportWaiting = true;
        __mainWindow.remoteSupportSharing = false;
        // A negative expiry from the server starts the countdown at zero.
        __mainWindow.remoteSupportSecondsRemaining = Math.Max(0, status.ExpiresInSeconds);
        __mainWindow.remoteSupportCountdownTimer.Start();
        __mainWindow.SetRemoteSupportStatus("Waiting for support", MainWindow.FirstNonBlank(status.Message, "A support agent will accept the request shortly."));
        // Awaits the whole session, so this call finishes only when waiting and sharing are both
        // over.
        await __mainWindow.RunRemoteSupportSessionAsync(status, cancellation.Token);
    }

    /// <summary>
    /// The store ends the session. The local state is cleared first; telling the server is best
    /// effort.
    /// </summary>
    internal static async Task StopRemoteSupportAsync(this MainWindow __mainWindow)
    {
        // Read before ClearRemoteSupport resets them to zero and empty.
        var requestId = __mainWindow.remoteSupportRequestId;
        var clientToken = __mainWindow.RemoteSupportClientToken;
        // Cancelled before clearing, so the session loop stops uploading and its cancellation
        // catch leaves the state alone.
        __mainWindow.remoteSupportCancellation?.Cancel();
        __mainWindow.ClearRemoteSupport("Remote support ended.");
        // The server is only told when a request had been created and a client token received.
        if (requestId > 0 && !string.IsNullOrWhiteSpace(clientToken))
        {
            await __mainWindow.EndRemoteSupportBestEffortAsync(requestId, clientToken, "Ended by the store.");
        }
    }

    /// <summary>
    /// Never throws and never uses the window lifetime, so it also runs while the window closes.
    /// </summary>
    internal static async Task EndRemoteSupportBestEffortAsync(this MainWindow __mainWindow, int requestId, string clientToken, string reason)
    {
        // Without an API client there is no server to tell, so nothing happens.
        if (__mainWindow.api is not { } api)
        {
            return;
        }

        try
        {
            // A fresh timeout token, so the call still runs after the window lifetime is
            // cancelled.
            using var timeout = new CancellationTokenSource(RemoteSupportEndTimeout);
            await api.EndRemoteSupportAsync(requestId, clientToken, reason, timeout.Token);
        }
        catch (Exception exception)
        {
            FileLogger.Warning($"Remote support session {requestId} could not be ended on the server: {exception.Message}");
        }
    }

    private static async Task RunRemoteSupportSessionAsync(this MainWindow __mainWindow, RemoteSupportStatus status, CancellationToken cancellationToken)
    {
        var requestId = status.RequestId;
        // Read from the window, where RequestRemoteSupportAsync stored it before starting this
        // session.
        var clientToken = __mainWindow.RemoteSupportClientToken;
        try
        {
            // The first poll comes only after a full delay; the loop ends on acceptance, active
            // sharing or a finished session.
            while (!status.Terminal && !status.Accepted && !status.Sharing)
            {
                await Task.Delay(RemoteSupportStatusInterval, cancellationToken);
                status = await __mainWindow.api.WaitForRemoteSupportAsync(requestId, clientToken, cancellationToken);
            }

            // A session that ended while waiting skips sharing and goes straight to clearing
            // below.
            if (!status.Terminal)
            {
                __mainWindow.remoteSupportCountdownTimer.Stop();
                __mainWindow.remoteSupportWaiting = false;
                __mainWindow.remoteSupportSharing = true;
                __mainWindow.SetRemoteSupportSession(clientToken, MainWindow.FirstNonBlank(status.SupportAgentName, __mainWindow.RemoteSupportAgentName));
                __mainWindow.SetRemoteSupportStatus("Screen sharing active", MainWindow.FirstNonBlank(status.Message, $"{__mainWindow.RemoteSupportAgentName} can see this screen. Support cannot control it."));
            }

            // Sharing lasts until the server reports the session over (agent ended, expired) or
            // the store stops it.
            while (!status.Terminal)
            {
                // Each upload returns the next status, which is how an agent's end or an expiry
                // reaches the loop; a window with no size sends an empty byte array.
                status = await __mainWindow.api.UploadRemoteSupportFrameAsync(requestId, clientToken, CaptureWindowJpeg(__mainWindow), cancellationToken);
                await Task.Delay(RemoteSupportFrameInterval, cancellationToken);
            }

            // The server already reported the session over, so it is only cleared locally, not
            // ended again.
            __mainWindow.ClearRemoteSupport(MainWindow.FirstNonBlank(status.Message, "Remote support ended."));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Stopped by the store or by the window closing; both end the session themselves.
        }
        catch (Exception exception)
        {
            // Any other failure clears the local state and then tells the server, so an agent is
            // not left on a dead session.
            FileLogger.Warning($"Remote support session {requestId} stopped: {exception.Message}");
            __mainWindow.ClearRemoteSupport("Remote support stopped: " + exception.Message);
            await __mainWindow.EndRemoteSupportBestEffortAsync(requestId, clientToken, "Connection lost.");
        }
    }

    /// <summary>
    /// Resets every remote support field and shows the message; the agent name is kept while the
    /// client token is emptied.
    /// </summary>
    private static void ClearRemoteSupport(this MainWindow __mainWindow, string message)
    {
        __mainWindow.remoteSupportCountdownTimer.Stop();
        __mainWindow.remoteSupportRequestId = 0;
        __mainWindow.remoteSupportSecondsRemaining = 0;
        __mainWindow.remoteSupportWaiting = false;
        __mainWindow.remoteSupportSharing = false;
        __mainWindow.SetRemoteSupportSession("", __mainWindow.RemoteSupportAgentName);
        __mainWindow.SetRemoteSupportStatus("Remote Support", message);
    }

    /// <summary>
    /// Answers the pending screenshot request. An approval hides the consent prompt first, so the
    /// screenshot shows the screen as it was, not the prompt. A failed answer keeps the prompt
    /// open for another try.
    /// </summary>
    internal static async Task RespondToRemoteScreenshotAsync(this MainWindow __mainWindow, bool approved)
    {
        // Read before the guard, so the request answered is the one pending when the click
        // happened.
        var requestId = __mainWindow.remoteScreenshotRequestId;
        // Skipped when no prompt is open, an answer is already being sent, or no request id is
        // known.
        if (!__mainWindow.showRemoteScreenshotConsent || __mainWindow.remoteScreenshotResponseInFlight || requestId <= 0)
        {
            return;
        }

        __mainWindow.remoteScreenshotResponseInFlight = true;
        // Announced so the approve and deny commands re-check whether they can run while the
        // answer is in flight.
        __mainWindow.NotifyRemoteScreenshotChanged();
        try
        {
            var status = await __mainWindow.api.RespondRemoteScreenshotAsync(requestId, approved, __mainWindow.lifetime.Token);
            // The prompt is hidden only after the server accepted the answer; a thrown error
            // leaves it showing.
            __mainWindow.showRemoteScreenshotConsent = false;
            __mainWindow.remoteScreenshotRequestId = 0;
            __mainWindow.NotifyRemoteScreenshotChanged();
            // A decline, or an answer the server refused, is not followed by a capture.
            if (approved && status.Ok)
            {
                // The empty callback at ApplicationIdle priority returns only after
                // higher-priority dispatcher work, such as layout and rendering after hiding the
                // prompt, has run.
                await __mainWindow.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                status = await __mainWindow.api.UploadRemoteScreenshotAsync(requestId, CaptureWindowJpeg(__mainWindow), __mainWindow.lifetime.Token);
            }
            // Shows the server's message from the last call when it has one, otherwise a default
            // for approve or decline.
            __mainWindow.FooterRight = MainWindow.FirstNonBlank(status.Message, approved ? "Screenshot shared with support." : "Screenshot request declined.");
        }
        catch (OperationCanceledException) when (__mainWindow.lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            FileLogger.Warning($"Remote screenshot request {requestId} could not be answered: {exception.Message}");
            __mainWindow.FooterRight = "The screenshot answer could not be sent: " + exception.Message;
        }
        finally
        {
            // Cleared in finally, so a failed answer does not lock the prompt's buttons for good.
            __mainWindow.remoteScreenshotResponseInFlight = false;
            __mainWindow.NotifyRemoteScreenshotChanged();
        }
    }

    /// <summary>
    /// Asks whether support wants a screenshot of this station. A pending request opens the consent
    /// prompt with who asked; nothing is captured until the operator approves.
    /// </summary>
    internal static async Task PollRemoteScreenshotRequestAsync(this MainWindow __mainWindow)
    {
        // Skipped while a poll is running, while a prompt is already open, without a signed-in
        // client, or in offline mode.
        if (__mainWindow.remoteScreenshotPollInFlight || __mainWindow.showRemoteScreenshotConsent
            || __mainWindow.api == null || !__mainWindow.api.IsAuthenticated || __mainWindow.api.IsOfflineMode)
        {
            return;
        }

        __mainWindow.remoteScreenshotPollInFlight = true;
        try
        {
            var status = await __mainWindow.api.PollRemoteScreenshotAsync(__mainWindow.lifetime.Token);
            // Nothing is pending, so no prompt opens.
            if (!status.Ok || !status.Pending || status.RequestId <= 0)
            {
                return;
            }

            __mainWindow.remoteScreenshotRequestId = status.RequestId;
            // A blank requester, device or station name keeps the value stored from an earlier
            // request.
            __mainWindow.remoteScreenshotRequesterName = MainWindow.FirstNonBlank(status.RequesterName, __mainWindow.remoteScreenshotRequesterName);
            __mainWindow.remoteScreenshotDeviceName = MainWindow.FirstNonBlank(status.DeviceName, __mainWindow.remoteScreenshotDeviceName);
            __mainWindow.remoteScreenshotStationName = MainWindow.FirstNonBlank(status.StationName, __mainWindow.remoteScreenshotStationName);
            // The message is taken as sent, even when blank.
            __mainWindow.remoteScreenshotMessage = status.Message;
            __mainWindow.showRemoteScreenshotConsent = true;
            __mainWindow.NotifyRemoteScreenshotChanged();
        }
        catch (Exception exception) when (!__mainWindow.lifetime.IsCancellationRequested)
        {
            // Poll failures are only logged and never shown to the operator; errors while the
            // window closes are not logged at all.
            FileLogger.Warning("Remote screenshot request check skipped. Reason=" + exception.Message);
        }
        finally
        {
            // Cleared in finally, so a failed poll does not stop later polls.
            __mainWindow.remoteScreenshotPollInFlight = false;
        }
    }

    internal static void NotifyRemoteScreenshotChanged(this MainWindow __mainWindow)
    {
        // Every property the consent prompt binds to is announced together, because the fields
        // behind them change in groups.
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RemoteScreenshotConsentVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RemoteScreenshotRequesterName));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RemoteScreenshotDeviceName));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RemoteScreenshotStationName));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RemoteScreenshotMessage));
        (__mainWindow.RemoteScreenshotApproveCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (__mainWindow.RemoteScreenshotDenyCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The window's content as it is drawn now, at screen resolution.
    /// </summary>
    private static byte[] CaptureWindowJpeg(MainWindow window)
    {
        // Content that is not a FrameworkElement, or has not been laid out yet, gives an empty
        // array instead of an image.
        if (window.Content is not FrameworkElement root || root.ActualWidth < 1 || root.ActualHeight < 1)
        {
            return [];
        }

        // Scales device-independent size to pixels; for example 1280 by 800 at 150 percent gives a
        // 1920 by 1200 bitmap at 144 pixels per inch.
        var dpi = VisualTreeHelper.GetDpi(root);
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(root.ActualWidth * dpi.DpiScaleX),
            (int)Math.Ceiling(root.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX,
            dpi.PixelsPerInchY,
            PixelFormats.Pbgra32);
        bitmap.Render(root);
        // JPEG at quality 70 keeps each frame small for the upload.
        var encoder = new JpegBitmapEncoder { QualityLevel = 70 };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
