/*
 * Reads and changes the store shift, records cash movements, replays both kinds of offline work
 * and fetches reports. Shift reads mirror each server answer into the local shift journal under
 * the current end-of-day scope. When the server cannot be reached, the journal answers instead,
 * marked with IsLocalJournal. Offline opens, closes and cash movements are saved locally and later
 * sent by ReplayLocalShiftEventsAsync and ReplayLocalCashMovementsAsync; both stop on connectivity
 * or authentication failures and skip entries the server refuses. Terminal sales are staged and
 * confirmed in the local end-of-day ledger.
 */
using System.Globalization;

namespace MelreVo;

/// <summary>
/// The store shift, cash movements and the reports. Shift opens and closes fall back to the
/// encrypted local shift journal when the server cannot be reached; the replay sends them later.
/// </summary>
public sealed partial class TechApiClient : ITechApiClient
{
    public Task<StoreShiftStatus> GetStoreShiftStatusAsync(CancellationToken cancellationToken) =>
        LoadStoreShiftStatusAsync("store_shift_status", cancellationToken);

    /// <summary>
    /// Both shift reads share one path and differ only in the server action.
    /// </summary>
    public Task<StoreShiftStatus> GetPaymentShiftStatusAsync(CancellationToken cancellationToken) =>
        LoadStoreShiftStatusAsync("payment_shift_status", cancellationToken);

    /// <summary>
    /// A server answer is also recorded as shift evidence in the local journal, and an open shift
    /// opened elsewhere is adopted there, so an outage later still knows the drawer. Offline, the
    /// journal's latest shift answers.
    /// </summary>
    private async Task<StoreShiftStatus> LoadStoreShiftStatusAsync(string action, CancellationToken cancellationToken)
    {
        // The scope is taken before the request, because both the journal writes and the offline
        // fallback need it.
        var scope = CurrentEodScopeOrNull();
        try
        {
            var status = await FetchUncachedPayloadAsync<StoreShiftStatus>(action, cancellationToken);
            if (localStore is not null && scope is not null)
            {
                try
                {
                    // One observation time is used for both the evidence and the adoption, so they
                    // record the same moment.
                    var observed = DateTimeOffset.Now;
                    await localStore.CaptureServerShiftEvidenceAsync(scope, status, observed, cancellationToken);
                    // Only an open server shift is adopted; a closed one is recorded as evidence
                    // only.
                    if (status.IsOpen)
                    {
                        await localStore.AdoptOpenServerShiftAsync(scope, status, observed, cancellationToken);
                    }
                }
                catch (Exception journalEx) when (journalEx is not OperationCanceledException)
                {
                    // A journal failure is logged and the server status is still returned. A
                    // cancellation of any origin propagates instead.
                    FileLogger.Error("The server shift was read, but the local shift journal could not record it.", journalEx);
                }
            }

            return status;
        }
        catch (Exception ex) when (localStore is not null && scope is not null && !cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            // Offline, only the journal's entry for this scope can answer; with none, the original
            // server failure is rethrown.
            var entry = await localStore.GetLocalStoreShiftAsync(scope, cancellationToken);
            if (entry is null)
            {
                throw;
            }

            FileLogger.Warning($"Using the local shift journal for {action}. Reason={ex.Message}");
            // The copy is marked IsLocalJournal so callers can tell that the journal answered.
            return entry.Status with { IsLocalJournal = true };
        }
    }

    /// <summary>
    /// Reads the journal only and never asks the server. With no store, scope or entry, the answer
    /// is null.
    /// </summary>
    public async Task<StoreShiftStatus> GetLocalShiftStatusAsync(CancellationToken cancellationToken)
    {
        var scope = CurrentEodScopeOrNull();
        if (localStore is null || scope is null)
        {
            return null!;
        }

        var entry = await localStore.GetLocalStoreShiftAsync(scope, cancellationToken);
        return entry is null ? null! : entry.Status with { IsLocalJournal = true };
    }

    public async Task<StoreShiftStatus> OpenStoreShiftAsync(decimal openingCash, CancellationToken cancellationToken)
    {
        var scope = CurrentEodScopeOrNull();
        try
        {
            // Online, the server's status is returned unchanged, and nothing is written to the
            // journal here.
            return await PostAsync<StoreShiftStatus>("open_store_shift", new { openingCash }, cancellationToken);
        }
        catch (Exception ex) when (localStore is not null && scope is not null && !cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            // The offline open records the signed-in user's id, display name and location with the
            // opening cash and the current local time.
            var session = currentSessionResult!;
            var entry = await localStore.OpenLocalStoreShiftAsync(
                scope,
                openingCash,
                session.UserId,
                session.DisplayName,
                session.LocationName,
                DateTimeOffset.Now,
                cancellationToken);
            FileLogger.Warning("Store shift opened in the local journal; it syncs when the server is back. Reason=" + ex.Message);
            return entry.Status with { IsLocalJournal = true };
        }
    }

    public Task<StoreShiftStatus> CloseStoreShiftAsync(decimal closingCash, CancellationToken cancellationToken) =>
        CloseStoreShiftCoreAsync(closingCash, false, cancellationToken);

    public Task<StoreShiftStatus> CloseStoreShiftWithOpenOrdersAsync(decimal closingCash, CancellationToken cancellationToken) =>
        CloseStoreShiftCoreAsync(closingCash, true, cancellationToken);

    /// <summary>
    /// Open orders can only be force-closed by the server, so that close has no offline path.
    /// </summary>
    private async Task<StoreShiftStatus> CloseStoreShiftCoreAsync(decimal closingCash, bool closeOpenOrders, CancellationToken cancellationToken)
    {
        var scope = CurrentEodScopeOrNull();
        try
        {
            return await PostAsync<StoreShiftStatus>("close_store_shift", new { closingCash, closeOpenOrders }, cancellationToken);
        }
        catch (Exception ex) when (!closeOpenOrders && localStore is not null && scope is not null && !cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            // Only a plain close, with closeOpenOrders false, takes this path; the journal close
            // records the user, the closing cash and the current time.
            var session = currentSessionResult!;
            var entry = await localStore.CloseLocalStoreShiftAsync(
                scope,
                closingCash,
                session.UserId,
                session.DisplayName,
                DateTimeOffset.Now,
                cancellationToken);
            FileLogger.Warning("Store shift closed in the local journal; it syncs when the server is back. Reason=" + ex.Message);
            return entry.Status with { IsLocalJournal = true };
        }
    }

    /// <summary>
    /// Sends the shift opens and closes of the local journal that the server has not confirmed,
    /// oldest first. Each event is reserved before it is sent, so two replays never send it twice.
    /// </summary>
    private async Task ReplayLocalShiftEventsAsync(CancellationToken cancellationToken)
    {
        var scope = CurrentEodScopeOrNull();
        // Nothing is sent while the client is in offline mode, or when there is no store or scope.
        if (localStore is null || scope is null || isOfflineMode)
        {
            return;
        }

        foreach (var entry in await localStore.LoadPendingLocalShiftEventsAsync(scope, cancellationToken))
        {
            // The reservation is taken before sending. Any state other than "reserved" means the
            // event is skipped this round.
            var reservation = await localStore.ReserveLocalShiftRetryAsync(scope, entry, DateTimeOffset.UtcNow, cancellationToken);
            if (reservation.State != "reserved")
            {
                continue;
            }

            try
            {
                var ack = await PostAsync<LocalShiftEventAck>("local_shift_event", new
                {
                    shiftKey = entry.LocalKey,
                    revision = entry.Revision,
                    status = entry.Status,
                    openActorId = entry.OpenActorId,
                    closeActorId = entry.CloseActorId,
                    originServerShiftId = entry.OriginServerShiftId,
                    openedUtc = entry.OpenedUtc,
                    closedUtc = entry.ClosedUtc
                }, cancellationToken);
                // A saved ack clears the event. The server shift id is stored only when the ack
                // says the event was projected; otherwise null is passed.
                if (ack.Saved)
                {
                    await localStore.AcknowledgeLocalShiftEventAsync(scope, entry, cancellationToken, ack.Projected ? ack.ServerShiftId : null);
                }
                else
                {
                    // A not-saved ack counts as a failed attempt with the reservation's attempt
                    // count, and the event stays pending.
                    await localStore.FinishLocalShiftRetryFailureAsync(scope, entry, reservation.Attempts, DateTimeOffset.UtcNow, CancellationToken.None);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Reached for any failure except a cancellation the caller requested. The failure
                // is recorded with CancellationToken.None so the bookkeeping is not cut short. A
                // connectivity or authentication failure then ends the whole replay, while any
                // other refusal is logged and the loop moves on.
                await localStore.FinishLocalShiftRetryFailureAsync(scope, entry, reservation.Attempts, DateTimeOffset.UtcNow, CancellationToken.None);
                if (IsConnectivityFailure(ex) || IsNativeAuthFailure(ex))
                {
                    throw;
                }

                FileLogger.Warning("Local shift event was refused and stays pending. Reason=" + ex.Message);
            }
            catch (OperationCanceledException)
            {
                // A requested cancellation releases the reservation as unsent rather than as a
                // failed attempt, then ends the replay.
                await localStore.CancelUnsentLocalShiftRetryAsync(scope, entry, reservation.Attempts, CancellationToken.None);
                throw;
            }
        }
    }

    /// <summary>
    /// Offline, the movement is saved in the local end-of-day ledger and answered locally; a
    /// later replay confirms it with the server.
    /// </summary>
    public async Task<CashResult> RecordCashAsync(string type, decimal amount, string category, string reference, string notes, CancellationToken cancellationToken)
    {
        var scope = CurrentEodScopeOrNull();
        try
        {
            return await PostAsync<CashResult>("record_cash", new { type, amount, category, reference, notes }, cancellationToken);
        }
        catch (Exception ex) when (localStore is not null && scope is not null && !cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            // Offline, the movement goes into the local end-of-day ledger with the signed-in
            // user's id, or 0 when no session is set.
            var saved = await localStore.SaveLocalCashMovementAsync(
                scope,
                type,
                amount,
                category,
                reference,
                notes,
                currentSessionResult?.UserId ?? 0,
                cancellationToken);
            FileLogger.Warning("Cash movement saved locally; it syncs when the server is back. Reason=" + ex.Message);
            // Transaction id 0 marks the result as local. Its LocalKey is the key the replay later
            // sends as clientRequestKey.
            return new CashResult(true, "Saved on this workstation. It syncs when the server is back.", 0, saved.LocalKey);
        }
    }

    /// <summary>
    /// Sends the pay ins and pay outs saved offline, oldest first, and records the server's
    /// transaction id on each; one the server refuses stays unconfirmed for the next sync.
    /// </summary>
    private async Task ReplayLocalCashMovementsAsync(CancellationToken cancellationToken)
    {
        var scope = CurrentEodScopeOrNull();
        if (localStore is null || scope is null || isOfflineMode)
        {
            return;
        }

        // Only pay ins and pay outs that still lack a server id are sent. For example, an entry
        // with ServerId 0 goes out, while one already confirmed with a server transaction id is
        // skipped.
        foreach (var movement in (await localStore.LoadEodAdjustmentsAsync(scope, cancellationToken)).Where(entry => entry.Kind is "pay_in" or "pay_out" && entry.ServerId == 0))
        {
            try
            {
                var result = await PostAsync<CashResult>("record_cash", new
                {
                    type = movement.Kind,
                    amount = movement.Amount,
                    category = movement.Category,
                    reference = movement.Reference,
                    notes = movement.Note,
                    clientRequestKey = movement.LocalKey
                }, cancellationToken);
                // A result that is not Ok, or a confirmation the ledger rejects, is turned into an
                // exception, so the catch below logs it and leaves the entry unconfirmed.
                if (!result.Ok || !await localStore.ConfirmLocalCashMovementAsync(scope, movement, result.TransactionId, cancellationToken))
                {
                    throw new InvalidOperationException(result.Message);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException && !IsConnectivityFailure(ex) && !IsNativeAuthFailure(ex))
            {
                // Cancellation, connectivity and authentication failures are not caught here, so
                // they end the replay; other failures only skip this movement.
                FileLogger.Warning("Local cash movement was refused and stays pending. Reason=" + ex.Message);
            }
        }
    }

    public Task<ShiftSummary> GetShiftSummaryAsync(CancellationToken cancellationToken, string range = "today") =>
        LoadShiftSummaryAsync(Action("shift_summary", ("range", range)), cancellationToken);

    /// <summary>
    /// Both summaries share LoadShiftSummaryAsync and differ only in the action and its parameters.
    /// </summary>
    public Task<ShiftSummary> GetDailyStatisticsAsync(CancellationToken cancellationToken, string range = "today", DateTime? from = null, DateTime? to = null) =>
        LoadShiftSummaryAsync(Action("daily_statistics", ("range", range), ("from", from), ("to", to)), cancellationToken);

    /// <summary>
    /// The workstation's own end-of-day figures come from its encrypted local sales ledger.
    /// </summary>
    public Task<ShiftSummary> GetWorkstationEndOfDaySummaryAsync(CancellationToken cancellationToken) =>
        LoadLocalEodSummaryAsync(cancellationToken);

    public Task<SupervisorDashboardSnapshot> GetSupervisorDashboardAsync(int? locationId, CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<SupervisorDashboardSnapshot>(Action("supervisor_dashboard", ("location_id", locationId)), cancellationToken);

    public Task<EmployeeShiftDetail> GetEmployeeShiftDetailAsync(long timeClockId, CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<EmployeeShiftDetail>(Action("employee_shift_detail", ("time_clock_id", timeClockId)), cancellationToken);

    public Task<ReportCostSettings> SaveReportCostSettingsAsync(decimal laborCostPerHour, bool configured, CancellationToken cancellationToken) =>
        PostAsync<ReportCostSettings>("save_report_cost_settings", new { laborCostPerHour, configured }, cancellationToken);

    public Task<TransactionPeriodSummary> GetTransactionPeriodSummaryAsync(string period, CancellationToken cancellationToken) =>
        FetchPayloadAsync<TransactionPeriodSummary>(Action("transaction_period_summary", ("period", period)), cancellationToken);

    /// <summary>
    /// The server's short-lived viewer link of a products-sold web report.
    /// </summary>
    public Task<StockReportViewResult> CreateStockReportViewAsync(string reportType, CancellationToken cancellationToken) =>
        PostAsync<StockReportViewResult>("create_stock_report_view", new { reportType }, cancellationToken);

    /// <summary>
    /// Without a store or a scope, the sale is not staged and the task simply completes.
    /// </summary>
    public Task StageTerminalEodSaleAsync(LocalEodTerminalIntent intent, CancellationToken cancellationToken) =>
        localStore is not null && CurrentEodScopeOrNull() is { } scope
            ? localStore.StageTerminalEodSaleAsync(scope, intent, cancellationToken)
            : Task.CompletedTask;

    /// <summary>
    /// Returns false without a store or scope. The &amp;&amp; short-circuits, so the store is not
    /// called in that case.
    /// </summary>
    public async Task<bool> ConfirmTerminalEodSaleAsync(int serverOrderId, PaymentResult result, CancellationToken cancellationToken) =>
        localStore is not null && CurrentEodScopeOrNull() is { } scope &&
        await localStore.ConfirmTerminalEodSaleAsync(serverOrderId, result, scope, cancellationToken);
}
