/*
 * Drives one card payment on a terminal from dispatch to either a settled outcome or an explicitly
 * unverified one. AwaitApprovalAsync dispatches through StartWithBoundedResponseAsync, which caps
 * the wait for an acknowledgement and falls back to a lookup by request key. It then polls status,
 * by attempt id once one is known and otherwise by request key, until a final status appears or
 * the maximum wait passes, and re-dispatches the same request key at most once when the key is
 * reported "not_found". On the deadline, on wait cancellation or on an unexpected error,
 * TryFinalStatusAsync runs one last check under its own budget; a non-final outcome comes back
 * marked TimedOut and NeedsVerification. The constructor's application token ends everything,
 * while each call's wait token only ends observation.
 */
using System.Diagnostics;

namespace MelreVo;

/// <summary>
/// Encapsulates the one-attempt-at-a-time lifecycle for an embedded Dejavoo
/// terminal. The lower-level <see cref="OrderFinancialCoordinator"/> routes are
/// individually idempotent; this coordinator makes the operator flow
/// conservative. The request is protected before it is dispatched, a found
/// attempt is the only thing the UI and PitPay may poll, a same-request retry
/// is never started while a terminal may already be active, and the modal is
/// released only after either a final status check or continuity verification.
/// </summary>
public sealed class TerminalPaymentCoordinator(OrderFinancialCoordinator financial, CancellationToken applicationCancellationToken)
{
    // Long enough for the local terminal service to acknowledge delivery when
    // healthy. A slow/opaque service must not strand the cashier with a
    // permanent spinner; the same request key is then resolved by lookup.
    private static readonly TimeSpan InitialDispatchResponseWait = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan FastRecoveryPollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ExtendedRecoveryPollInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ExtendedPollingThreshold = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan FinalVerificationWait = TimeSpan.FromSeconds(25);

    public async Task<TerminalPaymentWaitResult> AwaitApprovalAsync(
        int orderId,
        ValorTerminalSummary terminal,
        decimal amount,
        string requestKey,
        IReadOnlyList<InvoiceCloseItemSnapshot> invoiceSnapshot,
        TimeSpan maximumWait,
        CancellationToken waitCancellationToken,
        Action<TerminalPaymentProgress>? reportProgress = null)
    {
        // Started before dispatch, so maximumWait counts the dispatch and first lookup as well as
        // the polling.
        var elapsed = Stopwatch.StartNew();
        // Seeded with a pending placeholder so the timeout, cancellation and error paths below
        // always have a last-known result, even if dispatch never returns.
        var payment = PendingResult(amount, terminal, "Connecting to the payment terminal.");
        // Limits this call to a single re-dispatch of the same request key, however many times
        // "not_found" is seen later.
        var dispatchRetried = false;
        reportProgress?.Invoke(new TerminalPaymentProgress(
            TerminalPaymentProgressStage.Connecting,
            terminal.Name,
            "PitPro is creating a protected payment request."));

        try
        {
            try
            {
                payment = await StartWithBoundedResponseAsync(orderId, terminal, amount, requestKey, invoiceSnapshot, waitCancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Passed to the outer handlers, which decide between a final status check and
                // propagation based on which token was cancelled.
                throw;
            }
            catch (Exception ex)
            {
                FileLogger.Warning($"Dejavoo dispatch acknowledgement and first recovery lookup were unavailable; the guarded wait will continue. Order={orderId}; Terminal={terminal.Id}; Request={FileLogger.SafeIdentifier(requestKey)}; Reason={ex.Message}");
                // The attempt id stays zero here, so the loop's first poll goes by request key.
                payment = PendingResult(amount, terminal, "PitPro is confirming whether the protected payment request reached Dejavoo.");
            }

            // The deadline is checked only here, so the last round can run past maximumWait by one
            // poll interval plus the status call. A final result from dispatch skips the loop
            // entirely.
            while (!IsFinal(payment) && elapsed.Elapsed < maximumWait)
            {
                // A positive attempt id means the request reached the terminal, so the progress
                // stage moves from confirming to waiting for the customer.
                if (payment.AttemptId > 0)
                {
                    reportProgress?.Invoke(new TerminalPaymentProgress(
                        TerminalPaymentProgressStage.WaitingForCustomer,
                        terminal.Name,
                        "The terminal window remains active while PitPro confirms this exact payment."));
                }
                else
                {
                    reportProgress?.Invoke(new TerminalPaymentProgress(
                        TerminalPaymentProgressStage.ConfirmingStatus,
                        terminal.Name,
                        "PitPro is confirming whether the protected request reached the terminal."));
                }

                // The delay is 2 seconds during the first minute and 5 seconds after that: at 45
                // seconds elapsed the next poll comes 2 seconds later, at 70 seconds it comes 5
                // seconds later. Cancelling the wait token throws here and reaches the handler
                // that runs the final check.
                await Task.Delay(RecoveryPollInterval(elapsed.Elapsed), waitCancellationToken);

                try
                {
                    // Polling by attempt id is used once one is known. The request-key lookup is
                    // used until then.
                    payment = payment.AttemptId > 0
                        ? await financial.GetTerminalPaymentStatusAsync(orderId, payment.AttemptId, waitCancellationToken)
                        : await financial.GetTerminalPaymentStatusByRequestAsync(orderId, terminal.Id, requestKey, fillOpenBalance: true, waitCancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    FileLogger.Warning($"Dejavoo status observation failed without changing the protected attempt. Order={orderId}; Terminal={terminal.Id}; Request={FileLogger.SafeIdentifier(requestKey)}; Reason={ex.Message}");
                    // Only status and message are replaced, so a known attempt id is kept for the
                    // next poll. Forcing "pending" also stops a failed poll from counting as
                    // "not_found" and triggering a re-dispatch.
                    payment = payment with { Status = "pending", Message = "PitPro could not reach payment status yet. The original request remains protected." };
                }

                // The comparison is exact and case-sensitive. Only a lookup that reports the
                // request key as unknown re-dispatches, and only once.
                if (!dispatchRetried && payment.Status == "not_found")
                {
                    dispatchRetried = true;
                    reportProgress?.Invoke(new TerminalPaymentProgress(
                        TerminalPaymentProgressStage.Connecting,
                        terminal.Name,
                        "The first connection was not acknowledged. PitPro is safely retrying the same payment request."));
                    try
                    {
                        // The candidate may itself be a lookup result if the dispatch timed out,
                        // or "terminal_assignment_changed", which is final and ends the loop.
                        var candidate = await StartWithBoundedResponseAsync(orderId, terminal, amount, requestKey, invoiceSnapshot, waitCancellationToken);
                        // If dispatch fails but PitPro can still find the same
                        // request, keep observing the exact attempt rather than
                        // making a second terminal attempt.
                        payment = candidate;
                    }
                    catch (OperationCanceledException) when (!waitCancellationToken.IsCancellationRequested)
                    {
                        // Resets to a pending placeholder with attempt id zero, so the next poll
                        // goes back to looking up the request key.
                        payment = PendingResult(amount, terminal, "PitPro is locating the protected payment request.");
                    }
                    catch (Exception ex)
                    {
                        FileLogger.Warning($"Dejavoo exact-request redispatch did not return an acknowledgement. Order={orderId}; Terminal={terminal.Id}; Request={FileLogger.SafeIdentifier(requestKey)}; Reason={ex.Message}");
                        payment = PendingResult(amount, terminal, "PitPro is locating the protected payment request.");
                    }
                }
            }

            if (IsFinal(payment))
                return new TerminalPaymentWaitResult(payment, TimedOut: false);

            // The deadline passed without a final status. The outcome is left to the final check
            // instead of being reported as a failure.
            return await FinalizeTimedOutAttemptAsync(orderId, terminal, amount, requestKey, payment, reportProgress);
        }
        catch (OperationCanceledException) when (waitCancellationToken.IsCancellationRequested && !applicationCancellationToken.IsCancellationRequested)
        {
            // A cancelled wait that is not an application shutdown still gets the final status
            // check before the screen is released.
            return await FinalizeTimedOutAttemptAsync(orderId, terminal, amount, requestKey, payment, reportProgress);
        }
        catch (OperationCanceledException) when (applicationCancellationToken.IsCancellationRequested)
        {
            // On application shutdown the exception propagates without any final check.
            throw;
        }
        catch (Exception ex)
        {
            FileLogger.Error("Dejavoo terminal payment lifecycle failed; final status recovery will run before showing a result.", ex);
            // Recovery starts from the last payment observed, so a known attempt id is checked
            // directly.
            var fallback = await TryFinalStatusAsync(orderId, terminal, requestKey, payment);
            if (fallback is not null && IsFinal(fallback))
                return new TerminalPaymentWaitResult(fallback, TimedOut: false);

            return new TerminalPaymentWaitResult(
                fallback ?? PendingResult(amount, terminal, "Payment status could not be confirmed."),
                TimedOut: true,
                NeedsVerification: true);
        }
    }

    /// <summary>
    /// Starts the payment under a token that ends on the wait token, on the application token or
    /// after 12 seconds. An assignment rejection becomes a final "terminal_assignment_changed"
    /// result. A timed-out acknowledgement or any other error while neither caller token is
    /// cancelled falls back to a request-key lookup. Caller cancellation and lookup errors
    /// propagate.
    /// </summary>
    private async Task<TerminalPaymentResult> StartWithBoundedResponseAsync(
        int orderId,
        ValorTerminalSummary terminal,
        decimal amount,
        string requestKey,
        IReadOnlyList<InvoiceCloseItemSnapshot> invoiceSnapshot,
        CancellationToken waitCancellationToken)
    {
        using var dispatchCancellation = CancellationTokenSource.CreateLinkedTokenSource(waitCancellationToken, applicationCancellationToken);
        dispatchCancellation.CancelAfter(InitialDispatchResponseWait);

        try
        {
            return await financial.StartTerminalPaymentAsync(
                orderId,
                terminal.Id,
                amount,
                requestKey,
                invoiceSnapshot,
                dispatchCancellation.Token);
        }
        catch (TerminalAssignmentChangedException mismatch)
        {
            FileLogger.Warning($"The selected Dejavoo terminal assignment changed while PitPro was open. Order={orderId}; Terminal={terminal.Id}; Request={FileLogger.SafeIdentifier(requestKey)}");
            // The status is one of IsFinal's values, so the wait loop stops and no re-dispatch is
            // tried against a terminal that no longer belongs to the store.
            return new TerminalPaymentResult(
                false,
                0,
                "terminal_assignment_changed",
                amount,
                mismatch.Message,
                "",
                "",
                terminal.Id,
                terminal.Name,
                "",
                "",
                "Credit",
                0,
                0,
                0);
        }
        catch (OperationCanceledException) when (dispatchCancellation.IsCancellationRequested &&
                                                 !waitCancellationToken.IsCancellationRequested &&
                                                 !applicationCancellationToken.IsCancellationRequested)
        {
            // The filter separates the 12-second cap from caller cancellation, which fails both
            // filters and propagates.
            FileLogger.Warning($"Dejavoo start response exceeded the acknowledgement window; recovering by request key. Order={orderId}; Terminal={terminal.Id}; Request={FileLogger.SafeIdentifier(requestKey)}");
            return await LookupByRequestKeyAsync(orderId, terminal, requestKey, waitCancellationToken);
        }
        catch (Exception ex) when (!waitCancellationToken.IsCancellationRequested && !applicationCancellationToken.IsCancellationRequested)
        {
            FileLogger.Warning($"Dejavoo start response was lost; checking the durable request key before any retry. Order={orderId}; Terminal={terminal.Id}; Request={FileLogger.SafeIdentifier(requestKey)}; Reason={ex.Message}");
            // The lookup is bounded only by the wait token, not by the 12-second dispatch cap.
            return await LookupByRequestKeyAsync(orderId, terminal, requestKey, waitCancellationToken);
        }
    }

    /// <summary>
    /// Requests a status lookup by order, terminal and request key with fillOpenBalance set to
    /// true. It is shared by dispatch recovery and the final check.
    /// </summary>
    private Task<TerminalPaymentResult> LookupByRequestKeyAsync(
        int orderId,
        ValorTerminalSummary terminal,
        string requestKey,
        CancellationToken cancellationToken) =>
        financial.GetTerminalPaymentStatusByRequestAsync(
            orderId,
            terminal.Id,
            requestKey,
            fillOpenBalance: true,
            cancellationToken);

    /// <summary>
    /// Logs and reports the final check, then returns TimedOut false for a final status. Otherwise
    /// it returns the last result or a pending placeholder with both TimedOut and NeedsVerification
    /// set.
    /// </summary>
    private async Task<TerminalPaymentWaitResult> FinalizeTimedOutAttemptAsync(
        int orderId,
        ValorTerminalSummary terminal,
        decimal amount,
        string requestKey,
        TerminalPaymentResult lastKnown,
        Action<TerminalPaymentProgress>? reportProgress)
    {
        FileLogger.Warning($"Dejavoo terminal payment reached the operator deadline; running one final authoritative status check. Order={orderId}; Terminal={terminal.Id}; Request={FileLogger.SafeIdentifier(requestKey)}; Attempt={lastKnown.AttemptId}");
        reportProgress?.Invoke(new TerminalPaymentProgress(
            TerminalPaymentProgressStage.ConfirmingStatus,
            terminal.Name,
            "The payment window ended. PitPro is running the final status check before releasing this screen."));

        var finalStatus = await TryFinalStatusAsync(orderId, terminal, requestKey, lastKnown);
        if (finalStatus is not null && IsFinal(finalStatus))
            return new TerminalPaymentWaitResult(finalStatus, TimedOut: false);

        return new TerminalPaymentWaitResult(
            finalStatus ?? PendingResult(amount, terminal, "The terminal outcome is still unknown."),
            TimedOut: true,
            NeedsVerification: true);
    }

    private async Task<TerminalPaymentResult?> TryFinalStatusAsync(
        int orderId,
        ValorTerminalSummary terminal,
        string requestKey,
        TerminalPaymentResult lastKnown)
    {
        // Linked only to the application token, so this check still runs after the caller's wait
        // token is cancelled. It has its own 25-second limit.
        using var finalCancellation = CancellationTokenSource.CreateLinkedTokenSource(applicationCancellationToken);
        finalCancellation.CancelAfter(FinalVerificationWait);

        try
        {
            // Reuses a known attempt. Without one it makes a single lookup by request key.
            var payment = lastKnown.AttemptId > 0
                ? lastKnown
                : await LookupByRequestKeyAsync(orderId, terminal, requestKey, finalCancellation.Token);

            // No attempt was found, so the result stays pending with a message saying delivery is
            // unconfirmed.
            if (payment.AttemptId <= 0)
                return payment with { Status = "pending", Message = "PitPro could not confirm whether the protected payment request reached Dejavoo." };

            // Fetches a fresh status even when lastKnown already carried the attempt id.
            return await financial.GetTerminalPaymentStatusAsync(orderId, payment.AttemptId, finalCancellation.Token);
        }
        catch (OperationCanceledException) when (!applicationCancellationToken.IsCancellationRequested)
        {
            // The 25-second limit expired. The last-known result is returned as pending, while an
            // application shutdown still propagates.
            return lastKnown with { Status = "pending", Message = "The final Dejavoo status check did not return in time." };
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"Dejavoo final status check remained unavailable. Order={orderId}; Terminal={terminal.Id}; Request={FileLogger.SafeIdentifier(requestKey)}; Reason={ex.Message}");
            return lastKnown with { Status = "pending", Message = "The final Dejavoo status check is unavailable." };
        }
    }

    private static bool IsFinal(TerminalPaymentResult payment)
    {
        // Trimmed and lower-cased, so " Approved" counts as final. "pending" and "not_found" do
        // not.
        var status = payment.Status.Trim().ToLowerInvariant();
        return status is "approved" or "declined" or "failed" or "cancelled" or "canceled" or "terminal_assignment_changed";
    }

    private static TimeSpan RecoveryPollInterval(TimeSpan elapsed) =>
        elapsed < ExtendedPollingThreshold ? FastRecoveryPollInterval : ExtendedRecoveryPollInterval;

    /// <summary>
    /// Builds a non-final placeholder that carries the requested amount and terminal identity, with
    /// "Credit", blank strings and zeros in the remaining positions.
    /// </summary>
    private static TerminalPaymentResult PendingResult(decimal amount, ValorTerminalSummary terminal, string message) =>
        new(
            false,
            0,
            "pending",
            amount,
            message,
            "",
            "",
            terminal.Id,
            terminal.Name,
            "",
            "",
            "Credit",
            0,
            0,
            0);
}
