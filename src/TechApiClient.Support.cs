/*
 * Wraps the backend's support and maintenance calls, most of them thin forwards to
 * FetchUncachedPayloadAsync or PostAsync with an anonymous body. The feature flags are shared
 * state: GetCacheVersionsAsync replaces them and IsFeatureEnabled reads them.
 * RefreshCacheVersionsAsync uses the same fetch, throttled by the time of its last check. It
 * compares the server's versions with those in localStore, drops cached answers for changed areas,
 * saves the new versions and raises the change event, in that order. Fitment audits go up in
 * batches from localStore, and each batch ends either acknowledged or marked failed.
 */
namespace MelreVo;

/// <summary>
/// Backend version, cache versions and feature flags, station broadcasts, updates, log and
/// fitment-audit uploads, feedback and remote support.
/// </summary>
public sealed partial class TechApiClient : ITechApiClient
{
    /// <summary>
    /// Replaced as a whole on each cache-versions fetch that carries flags, never edited in place.
    /// Keys compare case-insensitively, so "Scan" and "scan" are the same flag.
    /// </summary>
    private IReadOnlyDictionary<string, bool> featureFlags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starting at MinValue makes now minus this value larger than any interval, so the first
    /// unforced refresh always runs.
    /// </summary>
    private DateTimeOffset lastCacheVersionCheckUtc = DateTimeOffset.MinValue;

    public Task<BackendVersionResult> GetBackendVersionAsync(CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<BackendVersionResult>("version", cancellationToken);

    public async Task<CacheVersionsResult> GetCacheVersionsAsync(CancellationToken cancellationToken, bool force = false)
    {
        // The force flag goes to the server as a parameter of the cache_versions action as well as
        // deciding the local throttle.
        var result = await FetchUncachedPayloadAsync<CacheVersionsResult>(Action("cache_versions", ("force", force)), cancellationToken);
        // A response without flags keeps the previous set. A non-null but empty set clears every
        // flag, so IsFeatureEnabled then returns false for all keys.
        if (result.FeatureFlags is not null)
        {
            // The copy gets a case-insensitive comparer whatever comparer the deserialized
            // dictionary had.
            featureFlags = new Dictionary<string, bool>(result.FeatureFlags, StringComparer.OrdinalIgnoreCase);
        }

        return result;
    }

    /// <summary>
    /// Compares the server's cache versions with the ones stored locally. Cached answers of every
    /// changed area are dropped, and the screens are told which areas changed. Without force it
    /// runs at most once per check interval.
    /// </summary>
    public async Task RefreshCacheVersionsAsync(CancellationToken cancellationToken, bool force = false)
    {
        var now = DateTimeOffset.UtcNow;
        // Without a local store there is nothing to compare, so no request is made. Unforced calls
        // inside CacheVersionCheckInterval of the last check also return at once.
        if (localStore is null || (!force && now - lastCacheVersionCheckUtc < CacheVersionCheckInterval))
        {
            return;
        }

        // The check time is stamped before the request, so a fetch that throws still counts as an
        // attempt and blocks unforced retries until the interval has passed.
        lastCacheVersionCheckUtc = now;
        var server = await GetCacheVersionsAsync(cancellationToken, force);
        var scope = SnapshotScopeKey();
        var local = await localStore.LoadCacheVersionsAsync(scope, cancellationToken);
        // An area counts as changed when the local copy lacks its key or holds a different ordinal
        // string. With local {parts:"3"} and server {parts:"4", labor:"1"}, both parts and labor
        // are changed. Keys held only locally are never reported.
        var changed = server.Versions
            .Where(pair => !local.TryGetValue(pair.Key, out var version) || !string.Equals(version, pair.Value, StringComparison.Ordinal))
            .Select(pair => pair.Key)
            .ToArray();
        // When nothing differs, the stored versions are not rewritten and no event is raised.
        if (changed.Length == 0)
        {
            return;
        }

        // Clearing comes before saving the new versions. If the save then fails, the next run
        // still sees a mismatch and clears again, rather than leaving old answers filed under new
        // versions.
        var deleted = await localStore.ClearCachedResponsesByAreasAsync(scope, changed, cancellationToken);
        await localStore.SaveCacheVersionsAsync(scope, server.Versions, cancellationToken);
        // Listeners get both the changed area names and the count returned by the clear.
        RaiseCacheAreasChanged(changed, deleted);
    }

    /// <summary>
    /// Reloads the reference lists the sync manages into the local cache, one by one; a failed
    /// list keeps its previous copy.
    /// </summary>
    public async Task RefreshLocalReferenceDataAsync(CancellationToken cancellationToken)
    {
        foreach (var action in SyncManagedReferenceActions)
        {
            // Each list gets its own try, so one failure is logged and the loop goes on. Only a
            // cancellation of this call's own token escapes and stops the remaining lists. An
            // OperationCanceledException raised while the token is not cancelled counts as an
            // ordinary failure.
            try
            {
                // JsonElement is used as the element type, so the lists are refreshed without
                // being bound to their row types.
                await RefreshListAsync<System.Text.Json.JsonElement>(action, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                FileLogger.Warning($"Reference data {action} kept its previous copy. Reason={ex.Message}");
            }
        }
    }

    /// <summary>
    /// Flags come with the cache versions; a flag the server never sent is off.
    /// </summary>
    public bool IsFeatureEnabled(string featureKey) =>
        featureFlags.TryGetValue(featureKey, out var enabled) && enabled;

    public Task<StationBroadcastPollResult> GetNextBroadcastAsync(long afterId, CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<StationBroadcastPollResult>(Action("station_broadcast", ("after_id", afterId)), cancellationToken);

    /// <summary>
    /// currentVersion comes from this assembly's version and is empty text when the assembly has
    /// none. The station and machine names let the server tell reporting devices apart.
    /// </summary>
    public Task<NativeUpdateActivityResult> ReportUpdateActivityAsync(string eventType, string targetVersion, CancellationToken cancellationToken) =>
        PostAsync<NativeUpdateActivityResult>("update_activity", new
        {
            eventType,
            targetVersion,
            currentVersion = typeof(TechApiClient).Assembly.GetName().Version?.ToString() ?? "",
            stationName = settings.StationName,
            machineName = Environment.MachineName
        }, cancellationToken);

    public Task<IReadOnlyList<NativeLogRequest>> GetNativeLogRequestsAsync(CancellationToken cancellationToken) =>
        GetUncachedListAsync<NativeLogRequest>("native_log_requests", cancellationToken);

    /// <summary>
    /// The bundle arrives already Base64-encoded, so it is passed through as a string field.
    /// </summary>
    public Task<NativeLogUploadResult> UploadNativeLogBundleAsync(int requestId, string fileName, string contentBase64, CancellationToken cancellationToken) =>
        PostAsync<NativeLogUploadResult>("upload_native_log_bundle", new { requestId, fileName, contentBase64 }, cancellationToken);

    /// <summary>
    /// Uploads the fitment audits that are ready and acknowledges the ones the server accepted.
    /// A failed upload marks the batch failed and propagates.
    /// </summary>
    public async Task<int> UploadReadyFitmentAuditsAsync(CancellationToken cancellationToken)
    {
        // Without a local store there are no queued audits, so the call reports zero and sends
        // nothing.
        if (localStore is null)
        {
            return 0;
        }

        // At most 50 audits go per call, so a larger backlog takes repeated calls to drain.
        var ready = await localStore.GetReadyFitmentAuditsAsync(50, cancellationToken);
        if (ready.Count == 0)
        {
            return 0;
        }

        // The ids are taken before the request so that any failure marks exactly the batch that
        // was sent.
        var eventIds = ready.Select(audit => audit.EventId).ToArray();
        FitmentAuditUploadResult result;
        try
        {
            result = await PostAsync<FitmentAuditUploadResult>("upload_fitment_audits", new { audits = ready.Select(audit => audit.Snapshot).ToArray() }, cancellationToken);
            // A refusal with Ok false is turned into an exception so it takes the same
            // mark-failed-and-rethrow path as a transport error. A blank server message is
            // replaced with a fixed text.
            if (!result.Ok)
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.Message) ? "The fitment audit upload was refused." : result.Message);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Not reached when the caller's token was cancelled, because the filter lets that
            // cancellation pass. The mark uses CancellationToken.None so the bookkeeping is not
            // cut short.
            await localStore.MarkFitmentAuditUploadFailedAsync(eventIds, ex.Message, CancellationToken.None);
            throw;
        }

        // Only the ids the server lists as accepted are acknowledged. Ready audits missing from
        // that list are neither acknowledged nor marked failed here. The return value counts the
        // accepted ids, not the number sent.
        await localStore.AcknowledgeFitmentAuditsAsync(result.AcceptedEventIds, CancellationToken.None);
        return result.AcceptedEventIds.Count;
    }

    /// <summary>
    /// Releases the business day's audits for upload and asks the server to close that day's
    /// audit report. True once the report exists or was already queued.
    /// </summary>
    public async Task<bool> FinalizeFitmentAuditShiftCloseAsync(string businessDate, CancellationToken cancellationToken)
    {
        // The local release only happens when businessDate matches yyyy-MM-dd exactly. A value
        // with a single-digit month or day skips it, yet the server is still asked to close that
        // day.
        if (localStore is not null &&
            DateOnly.TryParseExact(businessDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
        {
            await localStore.ReleaseFitmentAuditsThroughDateAsync(date, cancellationToken);
        }

        var result = await PostAsync<FitmentAuditShiftCloseResult>("finalize_fitment_audit_shift_close", new { businessDate }, cancellationToken);
        // A positive ReportId means the report exists, and AlreadyQueued covers a repeated close.
        // Anything else yields false without throwing.
        return result.ReportId > 0 || result.AlreadyQueued;
    }

    public Task<FeedbackThreadsResult> GetFeedbackThreadsAsync(CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<FeedbackThreadsResult>("feedback_threads", cancellationToken);

    public Task<FeedbackThreadResult> GetFeedbackThreadAsync(int feedbackId, CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<FeedbackThreadResult>(Action("feedback_thread", ("feedback_id", feedbackId)), cancellationToken);

    public Task<FeedbackThreadResult> CreateFeedbackThreadAsync(string subject, string category, string message, string screen, string appVersion, string stationName, CancellationToken cancellationToken) =>
        PostAsync<FeedbackThreadResult>("create_feedback_thread", new { subject, category, message, screen, appVersion, stationName }, cancellationToken);

    public Task<FeedbackThreadResult> ReplyFeedbackThreadAsync(int feedbackId, string message, CancellationToken cancellationToken) =>
        PostAsync<FeedbackThreadResult>("reply_feedback_thread", new { feedbackId, message }, cancellationToken);

    public Task<FeedbackResult> SubmitFeedbackAsync(string message, string screen, string appVersion, string stationName, CancellationToken cancellationToken) =>
        PostAsync<FeedbackResult>("submit_feedback", new { message, screen, appVersion, stationName }, cancellationToken);

    /// <summary>
    /// feedbackId may be null to request support that is not tied to a feedback thread.
    /// </summary>
    public Task<RemoteSupportStatus> RequestRemoteSupportAsync(int? feedbackId, CancellationToken cancellationToken) =>
        PostAsync<RemoteSupportStatus>("request_remote_support", new { feedbackId, stationName = settings.StationName, machineName = Environment.MachineName }, cancellationToken);

    /// <summary>
    /// Every later call for the session, including frame uploads and the end call, sends this
    /// requestId and clientToken pair.
    /// </summary>
    public Task<RemoteSupportStatus> WaitForRemoteSupportAsync(int requestId, string clientToken, CancellationToken cancellationToken) =>
        PostAsync<RemoteSupportStatus>("remote_support_status", new { requestId, clientToken }, cancellationToken);

    /// <summary>
    /// The JPEG bytes travel as Base64 text in the JSON body.
    /// </summary>
    public Task<RemoteSupportStatus> UploadRemoteSupportFrameAsync(int requestId, string clientToken, byte[] jpeg, CancellationToken cancellationToken) =>
        PostAsync<RemoteSupportStatus>("upload_remote_support_frame", new { requestId, clientToken, jpeg }, cancellationToken);

    public Task<RemoteSupportStatus> EndRemoteSupportAsync(int requestId, string clientToken, string reason, CancellationToken cancellationToken) =>
        PostAsync<RemoteSupportStatus>("end_remote_support", new { requestId, clientToken, reason }, cancellationToken);

    public Task<RemoteScreenshotStatus> PollRemoteScreenshotAsync(CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<RemoteScreenshotStatus>("remote_screenshot_request", cancellationToken);

    public Task<RemoteScreenshotStatus> RespondRemoteScreenshotAsync(int requestId, bool approved, CancellationToken cancellationToken) =>
        PostAsync<RemoteScreenshotStatus>("respond_remote_screenshot", new { requestId, approved }, cancellationToken);

    public Task<RemoteScreenshotStatus> UploadRemoteScreenshotAsync(int requestId, byte[] jpeg, CancellationToken cancellationToken) =>
        PostAsync<RemoteScreenshotStatus>("upload_remote_screenshot", new { requestId, jpeg }, cancellationToken);
}
