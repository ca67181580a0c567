/*
 * The in-process back office answers the workstation's support, reporting and update calls without
 * leaving the process. Feedback threads live in one in-memory list of summary and message pairs.
 * Creating a thread adds an empty summary and then appends the first message through
 * AddFeedbackMessage, and replies go through the same helper, which rewrites the summary's
 * last-message fields. Statistics, dashboard and shift detail are worked out from the shared
 * orders and timecards at the moment of each call. Remote support, screenshot, log, audit and
 * update calls return fixed results.
 */
namespace MelreVo;

/// <summary>
/// Reports, support, updates and diagnostics of the in-process back office. No support agent,
/// broadcast sender or log collector sits behind it: feedback threads are kept here, remote
/// support is never accepted and no log or screenshot is ever asked for.
/// </summary>
public sealed partial class MockTechApiClient : ITechApiClient
{
    /// <summary>
    /// Each entry pairs a thread summary with its message list. The summary record is replaced
    /// whole whenever a message is added, while the list grows in place, so the pair is written
    /// back by index.
    /// </summary>
    private readonly List<(FeedbackThreadSummary Thread, List<FeedbackMessage> Messages)> feedbackThreads = [];

    /// <summary>
    /// Nothing is collected from the workstation's own telemetry here.
    /// </summary>
    public void ReportClientEvent(string eventType, string severity, string screen, string action, long elapsedMs, string message, Exception? exception = null)
    {
    }

    /// <summary>
    /// No log request is ever queued, so this list is always empty.
    /// </summary>
    public Task<IReadOnlyList<NativeLogRequest>> GetNativeLogRequestsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<NativeLogRequest>>([]);

    /// <summary>
    /// No log request is ever open, so an upload names no request and is not taken.
    /// </summary>
    public Task<NativeLogUploadResult> UploadNativeLogBundleAsync(int requestId, string fileName, string contentBase64, CancellationToken cancellationToken) =>
        Task.FromResult(new NativeLogUploadResult(false, requestId, ""));

    /// <summary>
    /// Nothing is waiting to be uploaded, so the count is always zero.
    /// </summary>
    public Task<int> UploadReadyFitmentAuditsAsync(CancellationToken cancellationToken) => Task.FromResult(0);

    /// <summary>
    /// The shift close always reports success; the business date is not checked.
    /// </summary>
    public Task<bool> FinalizeFitmentAuditShiftCloseAsync(string businessDate, CancellationToken cancellationToken) => Task.FromResult(true);

    /// <summary>
    /// The back office is part of this build, so it reports the build's own version.
    /// </summary>
    public Task<BackendVersionResult> GetBackendVersionAsync(CancellationToken cancellationToken)
    {
        var version = typeof(MockTechApiClient).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        return Task.FromResult(new BackendVersionResult(version, version, DateTimeOffset.UtcNow.ToString("O")));
    }

    /// <summary>
    /// The only cache key is "catalog", set to the current catalog revision written with the
    /// invariant culture so it compares the same in every locale. force has no effect here.
    /// </summary>
    public Task<CacheVersionsResult> GetCacheVersionsAsync(CancellationToken cancellationToken, bool force = false) =>
        Task.FromResult(new CacheVersionsResult(
            new Dictionary<string, string> { ["catalog"] = catalogRevision.ToString(System.Globalization.CultureInfo.InvariantCulture) },
            DateTimeOffset.UtcNow.ToString("O")));

    public Task RefreshCacheVersionsAsync(CancellationToken cancellationToken, bool force = false) => Task.CompletedTask;

    public Task RefreshLocalReferenceDataAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// A null broadcast means nothing is waiting after afterId, however often this is polled.
    /// </summary>
    public Task<StationBroadcastPollResult> GetNextBroadcastAsync(long afterId, CancellationToken cancellationToken) =>
        Task.FromResult(new StationBroadcastPollResult(null));

    /// <summary>
    /// No optional feature is switched on for the isolated store.
    /// </summary>
    public bool IsFeatureEnabled(string featureKey) => false;

    /// <summary>
    /// Every update event is accepted, and the event type and target version are echoed back
    /// unchanged.
    /// </summary>
    public Task<NativeUpdateActivityResult> ReportUpdateActivityAsync(string eventType, string targetVersion, CancellationToken cancellationToken) =>
        Task.FromResult(new NativeUpdateActivityResult(true, eventType, targetVersion));

    /// <summary>
    /// Prices are the same for every account here, so the fleet account changes nothing.
    /// </summary>
    public void SetPricingFleetAccount(int? fleetAccountId)
    {
    }

    /// <summary>
    /// The daily statistics are the shift summary of the range, with the store's labour cost
    /// setting.
    /// </summary>
    public Task<ShiftSummary> GetDailyStatisticsAsync(CancellationToken cancellationToken, string range = "today", DateTime? from = null, DateTime? to = null) =>
        Task.FromResult(Summary(range, from, to) with
        {
            LaborCostPerHour = reportCostSettings.LaborCostPerHour,
            LaborCostConfigured = reportCostSettings.Configured
        });

    /// <summary>
    /// Today's closed orders by hour, service and time, beside the day's shift summary.
    /// </summary>
    public async Task<SupervisorDashboardSnapshot> GetSupervisorDashboardAsync(int? locationId, CancellationToken cancellationToken)
    {
        // Only orders closed on today's local date count. Open orders and orders with no ClosedAt
        // are left out, so the later ClosedAt!.Value reads always find a value.
        var today = orders.Values.Where(order => order.Status == "closed" && order.ClosedAt?.Date == DateTime.Today).ToArray();
        // locationId is ignored: the snapshot always names location 1 of business 1, and the four
        // trailing lists are always empty. Hourly sales group by closing hour (0 to 23) in
        // ascending order. Service metrics group lines by name, summing quantity and line total,
        // with the largest sales first. Activity lists orders newest first with a 12-hour time
        // such as "3:05 PM".
        return new SupervisorDashboardSnapshot(
            Now(),
            1,
            1,
            TestLocationName,
            [new SupervisorLocation(1, 1, TestBusinessName, TestLocationName)],
            await GetShiftSummaryAsync(cancellationToken, "today"),
            today.GroupBy(order => order.ClosedAt!.Value.Hour)
                .Select(hour => new SupervisorHourlySales(hour.Key, hour.Count(), hour.Sum(order => Totals(order).Total)))
                .OrderBy(hour => hour.Hour)
                .ToArray(),
            today.SelectMany(order => order.Lines)
                .GroupBy(line => line.Name)
                .Select(service => new SupervisorServiceMetric(service.Key, service.Sum(line => line.Quantity), service.Sum(line => line.LineTotal)))
                .OrderByDescending(service => service.Sales)
                .ToArray(),
            today.OrderByDescending(order => order.ClosedAt)
                .Select(order => new SupervisorActivity(order.ClosedAt!.Value.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture), order.InvoiceNumber, order.Status, VehicleOf(order)?.DisplayName ?? "", Totals(order).Total))
                .ToArray(),
            [],
            [],
            [],
            []);
    }

    /// <summary>
    /// The detail of a timecard of the time clock, with the orders its employee cashiered.
    /// </summary>
    public Task<EmployeeShiftDetail> GetEmployeeShiftDetailAsync(long timeClockId, CancellationToken cancellationToken)
    {
        // The timecard is found by id through the Timecard projection. An unknown id throws
        // instead of returning an empty detail.
        var entry = timecards.Where(card => card.Id == timeClockId).Select(Timecard).FirstOrDefault()
            ?? throw new InvalidOperationException("The timecard was not found.");
        // Orders are tied to the employee only by the cashier name, compared ignoring case, so two
        // employees with the same name see the same closed orders.
        var cashiered = orders.Values
            .Where(order => order.Status == "closed" && string.Equals(order.CashierName, entry.UserName, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Each payment is paired with its order id so a tender's order count is of distinct
        // orders. An order paid with two card payments counts once under card, but both amounts
        // are added. Groups are keyed by method name and method type together.
        var tenders = cashiered.SelectMany(order => order.Payments.Select(payment => (order.Id, payment)))
            .GroupBy(row => (row.payment.PaymentMethod, row.payment.MethodType))
            .Select(method => new EmployeeShiftTenderTotal(method.Key.PaymentMethod, method.Key.MethodType, method.Select(row => row.Id).Distinct().Count(), method.Sum(row => row.payment.Amount)))
            .ToArray();
        // Gross is the sum tendered, not the order totals; net then subtracts the refunded totals
        // of the same orders.
        var gross = tenders.Sum(tender => tender.Total);
        var refunds = cashiered.Sum(order => order.RefundedTotal);
        // Whether the shift is still open rests only on the status text "Clocked In", compared
        // ignoring case.
        var open = string.Equals(entry.Status, "Clocked In", StringComparison.OrdinalIgnoreCase);
        // Minutes are hours times 60, rounded: 7.5 hours gives 450 and 1.26 hours gives 75.6,
        // rounded to 76. Cash is the sum of the tenders whose type is "cash", ignoring case.
        return Task.FromResult(new EmployeeShiftDetail(
            entry.Id,
            entry.UserId,
            entry.UserName,
            entry.Role,
            entry.ClockIn,
            entry.Date,
            entry.ClockOut,
            entry.ClockOutDate,
            open,
            (int)decimal.Round(entry.Hours * 60m),
            cashiered.Length,
            gross,
            refunds,
            gross - refunds,
            tenders.Where(tender => string.Equals(tender.MethodType, "cash", StringComparison.OrdinalIgnoreCase)).Sum(tender => tender.Total),
            "cashier",
            "Orders are counted by the cashier named at checkout.",
            tenders,
            false,
            false,
            entry.ClockInAt,
            entry.ClockOutAt));
    }

    /// <summary>
    /// FirstOrDefault on the tuple list yields a pair with a null Thread when no id matches, which
    /// is how a missing thread is detected. The messages are copied to an array, so a returned
    /// result does not change when later messages are added.
    /// </summary>
    private FeedbackThreadResult Thread(int feedbackId)
    {
        var (thread, messages) = feedbackThreads.FirstOrDefault(row => row.Thread.Id == feedbackId);
        return thread is null
            ? throw new InvalidOperationException("The feedback thread was not found.")
            : new FeedbackThreadResult(thread, messages.ToArray());
    }

    /// <summary>
    /// Requires an existing thread id: for an unknown id FindIndex returns -1 and the list indexer
    /// throws.
    /// </summary>
    private FeedbackMessage AddFeedbackMessage(int feedbackId, string message)
    {
        var index = feedbackThreads.FindIndex(row => row.Thread.Id == feedbackId);
        var (thread, messages) = feedbackThreads[index];
        // Every message is stored with the role "user" and the name "tech1". A null message
        // becomes empty text, and surrounding whitespace is trimmed.
        var added = new FeedbackMessage(NextId(), "user", "tech1", (message ?? "").Trim(), Now());
        messages.Add(added);
        // The last message, its time and the message count are refreshed together, so thread lists
        // show the newest message without reading the messages.
        feedbackThreads[index] = (thread with { LastMessage = added.Body, LastMessageAt = added.CreatedAt, MessageCount = messages.Count }, messages);
        return added;
    }

    /// <summary>
    /// Threads come back sorted by id, highest first, and the total is the unread counts of all
    /// threads added together.
    /// </summary>
    public Task<FeedbackThreadsResult> GetFeedbackThreadsAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new FeedbackThreadsResult(
            feedbackThreads.Select(row => row.Thread).OrderByDescending(thread => thread.Id).ToArray(),
            feedbackThreads.Sum(row => row.Thread.UnreadCount)));

    public Task<FeedbackThreadResult> GetFeedbackThreadAsync(int feedbackId, CancellationToken cancellationToken) =>
        Task.FromResult(Thread(feedbackId));

    public Task<FeedbackThreadResult> CreateFeedbackThreadAsync(string subject, string category, string message, string screen, string appVersion, string stationName, CancellationToken cancellationToken)
    {
        // A blank message is refused before anything is added, so no thread is left without a
        // message.
        if (string.IsNullOrWhiteSpace(message))
        {
            throw new InvalidOperationException("Enter a message.");
        }

        var id = NextId();
        // The thread starts open with an empty message list; the next call fills its last message
        // and count. Screen, app version and station name are not stored.
        feedbackThreads.Add((new FeedbackThreadSummary(id, FirstText(subject, "Feedback"), (category ?? "").Trim(), "open", "Open", "normal", TestLocationName, "", "", 0, 0), []));
        AddFeedbackMessage(id, message);
        return Task.FromResult(Thread(id));
    }

    public Task<FeedbackThreadResult> ReplyFeedbackThreadAsync(int feedbackId, string message, CancellationToken cancellationToken)
    {
        // This call's result is discarded; it runs so that an unknown id throws here, before
        // AddFeedbackMessage reaches an invalid index.
        Thread(feedbackId);
        AddFeedbackMessage(feedbackId, message);
        return Task.FromResult(Thread(feedbackId));
    }

    public async Task<FeedbackResult> SubmitFeedbackAsync(string message, string screen, string appVersion, string stationName, CancellationToken cancellationToken)
    {
        // The message becomes a new thread with subject "Feedback" and no category. A blank
        // message throws from there rather than returning a failed result.
        await CreateFeedbackThreadAsync("Feedback", "", message, screen, appVersion, stationName, cancellationToken);
        return new FeedbackResult(true, "Thank you. Your feedback was sent.");
    }

    /// <summary>
    /// Every remote support call gets this same unavailable status, echoing the request id and
    /// client token, with a null token sent back as empty text.
    /// </summary>
    private static RemoteSupportStatus NoRemoteSupport(int requestId, string clientToken) =>
        new(false, requestId, "unavailable", false, false, true, "Remote support is not available from the isolated test back office.", "", 0, "", clientToken ?? "", 0);

    public Task<RemoteSupportStatus> RequestRemoteSupportAsync(int? feedbackId, CancellationToken cancellationToken) =>
        Task.FromResult(NoRemoteSupport(0, ""));

    public Task<RemoteSupportStatus> WaitForRemoteSupportAsync(int requestId, string clientToken, CancellationToken cancellationToken) =>
        Task.FromResult(NoRemoteSupport(requestId, clientToken));

    public Task<RemoteSupportStatus> UploadRemoteSupportFrameAsync(int requestId, string clientToken, byte[] jpeg, CancellationToken cancellationToken) =>
        Task.FromResult(NoRemoteSupport(requestId, clientToken));

    public Task<RemoteSupportStatus> EndRemoteSupportAsync(int requestId, string clientToken, string reason, CancellationToken cancellationToken) =>
        Task.FromResult(NoRemoteSupport(requestId, clientToken));

    /// <summary>
    /// No support agent asks for a screenshot here; answering or uploading names no request.
    /// </summary>
    public Task<RemoteScreenshotStatus> PollRemoteScreenshotAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new RemoteScreenshotStatus(true, false, "none", 0));

    /// <summary>
    /// Any answer to, or upload of, a screenshot is reported as not found, since no request ever
    /// exists.
    /// </summary>
    public Task<RemoteScreenshotStatus> RespondRemoteScreenshotAsync(int requestId, bool approved, CancellationToken cancellationToken) =>
        Task.FromResult(new RemoteScreenshotStatus(false, false, "not_found", requestId, Message: "The screenshot request was not found."));

    public Task<RemoteScreenshotStatus> UploadRemoteScreenshotAsync(int requestId, byte[] jpeg, CancellationToken cancellationToken) =>
        Task.FromResult(new RemoteScreenshotStatus(false, false, "not_found", requestId, Message: "The screenshot request was not found."));
}
