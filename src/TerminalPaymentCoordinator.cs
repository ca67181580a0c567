/*
 * Waits for a card-terminal payment on an order within a caller-supplied deadline. It first
 * dispatches the request under a short acknowledgement window, then polls status by attempt
 * identifier when one is known, or by request key otherwise. A "not_found" lookup causes one
 * redispatch of the same request key, and a decline of a recovered earlier attempt causes one
 * fresh dispatch. When polling ends without a final status, a single time-limited final check
 * decides the result. Cancellation of the application token is rethrown; other failures become
 * pending results flagged for later verification.
 */
using System.Diagnostics;
using System.Threading;

namespace MelreVo;

// Owns the retryable terminal wait state machine. Closing the terminal window
// cancels only this wait; persisted Dejavoo reconciliation and the explicit
// verification workflow remain independent of UI lifetime.
public sealed class TerminalPaymentCoordinator
{
    /// <summary>
    /// Performs every dispatch, attempt-status query and request-key lookup.
    /// </summary>
    private readonly OrderFinancialCoordinator financial;
    /// <summary>
    /// Linked into the dispatch and final-check tokens; when it is cancelled, the wait is rethrown
    /// rather than turned into a pending result.
    /// </summary>
    private readonly CancellationToken applicationCancellationToken;
    /// <summary>
    /// Acknowledgement window for each dispatch; once it passes, StartWithBoundedResponseAsync
    /// switches to a lookup by request key instead of failing.
    /// </summary>
    private static readonly TimeSpan InitialDispatchResponseWait = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Polls every 2 seconds during the first minute of the wait and every 5 seconds after that.
    /// </summary>
    private static readonly TimeSpan FastRecoveryPollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ExtendedRecoveryPollInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ExtendedPollingThreshold = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Limit for the final check; it is linked only to the application token, so it can still run
    /// after the operator's wait token was cancelled.
    /// </summary>
    private static readonly TimeSpan FinalVerificationWait = TimeSpan.FromSeconds(25);

    public TerminalPaymentCoordinator(OrderFinancialCoordinator financial, CancellationToken applicationCancellationToken)
    {
        this.financial = financial;
        this.applicationCancellationToken = applicationCancellationToken;
    }

    /// <summary>
    /// Returns the payment together with two flags: a final status gives false plus
    /// NeedsVerification, and an outcome that stays unconfirmed gives true, true. The stopwatch
    /// bounds the whole call, redispatches included, by maximumWait.
    /// </summary>
    public async Task<TerminalPaymentWaitResult> AwaitApprovalAsync(
        int orderId,
        ValorTerminalSummary terminal,
        decimal amount,
        string requestKey,
        IReadOnlyList<InvoiceCloseItemSnapshot> invoiceSnapshot,
        TimeSpan maximumWait,
        CancellationToken waitCancellationToken,
        Action<TerminalPaymentProgress>? reportProgress = null,
        IReadOnlyList<int>? acknowledgedAttemptIds = null,
        Func<bool>? operatorContinued = null)
    {
        var elapsed = Stopwatch.StartNew();
        // Starts as a pending result with attempt 0, so the catch handlers below always have a
        // last-known payment even if the first dispatch never returns.
        var payment = PendingResult(amount, terminal, "Connecting to the payment terminal.");
        // Limits the "not_found" redispatch to one per call.
        var dispatchRetried = false;
        reportProgress?.Invoke(new TerminalPaymentProgress(
            TerminalPaymentProgressStage.Connecting,
            terminal.Name,
            "PitPro is creating a protected payment request."));

        try
        {
            try
            {
                payment = await StartWithBoundedResponseAsync(
                    orderId, terminal, amount, requestKey, invoiceSnapshot, waitCancellationToken, acknowledgedAttemptIds);
            }
            catch (OperationCanceledException)
            {
                // Cancellation goes to the outer handlers, which tell an operator close apart from
                // application shutdown.
                throw;
            }
            catch (Exception exception)
            {
                FileLogger.Warning($"Dejavoo dispatch acknowledgement and first recovery lookup were unavailable; the guarded wait will continue. Order={orderId}; Terminal={terminal.Id}; Request={FileLogger.SafeIdentifier(requestKey)}; Reason={exception.Message}");
                // Attempt 0 makes the poll loop look the request up by request key.
                payment = PendingResult(amount, terminal, $"PitPro is confirming whether the payment request reached {terminal.ProcessorName}.");
            }
            // Set when the dispatch returned an attempt that already existed for this request key.
            var recoveredPriorAttempt = payment.RecoveredPriorAttempt;

            var retriedAfterPriorDecline = false;
            // Runs at most twice: the second pass only follows a decline of a recovered earlier
            // attempt.
            while (true)
            {
                while (!IsFinal(payment) && elapsed.Elapsed < maximumWait)
                {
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

                    // Throws when the wait token is cancelled, which hands control to the
                    // operator-cancel handler. For example, the interval is 2 s when 30 s have
                    // elapsed and 5 s when 75 s have elapsed.
                    await Task.Delay(RecoveryPollInterval(elapsed.Elapsed), waitCancellationToken);
                    try
                    {
                        payment = payment.AttemptId > 0
                            ? await financial.GetTerminalPaymentStatusAsync(orderId, payment.AttemptId, waitCancellationToken)
                            : await financial.GetTerminalPaymentStatusByRequestAsync(
                                orderId, terminal.Id, requestKey, lookupOnly: false, waitCancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        FileLogger.Warning($"Dejavoo status observation failed without changing the protected attempt. Order={orderId}; Terminal={terminal.Id}; Request={FileLogger.SafeIdentifier(requestKey)}; Reason={exception.Message}");
                        // Keeps the attempt identifier and only marks the status pending, so the
                        // next poll queries the same attempt. The deadline still ends the loop.
                        payment = payment with
                        {
                            Status = "pending",
                            Message = "PitPro could not reach payment status yet. The original request remains protected."
                        };
                        continue;
                    }

                    // The request key was not found, so the same key is dispatched once more;
                    // dispatchRetried stops a second redispatch.
                    if (payment.Status == "not_found" && !dispatchRetried)
                    {
                        dispatchRetried = true;
                        reportProgress?.Invoke(new TerminalPaymentProgress(
                            TerminalPaymentProgressStage.Connecting,
                            terminal.Name,
                            "The first connection was not acknowledged. PitPro is safely retrying the same payment request."));
                        try
                        {
                            payment = await StartWithBoundedResponseAsync(
                                orderId, terminal, amount, requestKey, invoiceSnapshot, waitCancellationToken, acknowledgedAttemptIds);
                            // OR-assignment keeps an earlier recovery flag even when the
                            // redispatch does not report one.
                            recoveredPriorAttempt |= payment.RecoveredPriorAttempt;
                        }
                        catch (OperationCanceledException) when (!waitCancellationToken.IsCancellationRequested)
                        {
                            payment = PendingResult(amount, terminal, "PitPro is locating the protected payment request.");
                        }
                        catch (Exception exception)
                        {
                            FileLogger.Warning($"Dejavoo exact-request redispatch did not return an acknowledgement. Order={orderId}; Terminal={terminal.Id}; Request={FileLogger.SafeIdentifier(requestKey)}; Reason={exception.Message}");
                            payment = PendingResult(amount, terminal, "PitPro is locating the protected payment request.");
                        }
                    }
                }

                // Stops unless the recovered attempt was declined, no retry has happened yet, and
                // time remains. For example, a recovered attempt that reports "Declined" at 40 s
                // of a 180 s wait gets one fresh dispatch.
                if (!recoveredPriorAttempt
                    || retriedAfterPriorDecline
                    || !string.Equals(payment.Status, "declined", StringComparison.OrdinalIgnoreCase)
                    || elapsed.Elapsed >= maximumWait)
                    break;

                retriedAfterPriorDecline = true;
                // Cleared so that a decline of the new attempt ends the loop at this check.
                recoveredPriorAttempt = false;
                reportProgress?.Invoke(new TerminalPaymentProgress(
                    TerminalPaymentProgressStage.Connecting,
                    terminal.Name,
                    "The previous request was declined. PitPro is starting this payment."));
                try
                {
                    payment = await StartWithBoundedResponseAsync(
                        orderId, terminal, amount, requestKey, invoiceSnapshot, waitCancellationToken, acknowledgedAttemptIds);
                }
                catch (OperationCanceledException) when (!waitCancellationToken.IsCancellationRequested)
                {
                    payment = PendingResult(amount, terminal, "PitPro is locating the protected payment request.");
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    FileLogger.Warning($"Dejavoo dispatch after a prior decline did not return an acknowledgement: {exception.Message}");
                    payment = PendingResult(amount, terminal, "PitPro is locating the protected payment request.");
                }
            }

            // A non-final status here means the deadline passed.
            if (IsFinal(payment))
                return new TerminalPaymentWaitResult(payment, false, NeedsVerification(payment));

            return await FinalizeTimedOutAttemptAsync(
                orderId, terminal, amount, requestKey, payment, reportProgress);
        }
        catch (OperationCanceledException) when (waitCancellationToken.IsCancellationRequested && !applicationCancellationToken.IsCancellationRequested)
        {
            // When the operator chose to continue, the method returns at once without a final
            // status check, and an unconfirmed payment is flagged for verification. Otherwise the
            // final check runs as on a deadline.
            if (operatorContinued?.Invoke() == true)
            {
                // The watcher detached without acknowledging an exact attempt.
                // The persisted protected request remains recoverable/queued;
                // there is no authoritative attempt identifier to query later.
                return IsFinal(payment)
                    ? new TerminalPaymentWaitResult(payment, false, NeedsVerification(payment))
                    : new TerminalPaymentWaitResult(
                        payment with
                        {
                            Status = "pending",
                            Message = "The card result is unconfirmed. The original request remains saved for reconciliation."
                        },
                        true,
                        true);
            }

            return await FinalizeTimedOutAttemptAsync(
                orderId, terminal, amount, requestKey, payment, reportProgress);
        }
        catch (OperationCanceledException) when (applicationCancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            FileLogger.Error("Dejavoo terminal payment lifecycle failed; final status recovery will run before showing a result.", exception);
            var finalPayment = await TryFinalStatusAsync(orderId, terminal, requestKey, payment);
            if (finalPayment is not null && IsFinal(finalPayment))
                return new TerminalPaymentWaitResult(finalPayment, false, NeedsVerification(finalPayment));
            return new TerminalPaymentWaitResult(
                finalPayment ?? PendingResult(amount, terminal, "Payment status could not be confirmed."),
                true,
                true);
        }
    }

    /// <summary>
    /// Dispatches under a token that is cancelled by the wait token, the application token or the
    /// 12-second window. A lost or slow acknowledgement becomes a lookup by request key. When
    /// either outer token is cancelled, the exception propagates.
    /// </summary>
    private async Task<TerminalPaymentResult> StartWithBoundedResponseAsync(
        int orderId,
        ValorTerminalSummary terminal,
        decimal amount,
        string requestKey,
        IReadOnlyList<InvoiceCloseItemSnapshot> invoiceSnapshot,
        CancellationToken waitCancellationToken,
        IReadOnlyList<int>? acknowledgedAttemptIds)
    {
        using var dispatchCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            waitCancellationToken,
            applicationCancellationToken);
        dispatchCancellation.CancelAfter(InitialDispatchResponseWait);
        try
        {
            return await financial.StartTerminalPaymentAsync(
                orderId,
                terminal.Id,
                amount,
                requestKey,
                invoiceSnapshot,
                dispatchCancellation.Token,
                acknowledgedAttemptIds);
        }
        catch (TerminalAssignmentChangedException exception)
        {
            FileLogger.Warning($"The selected Dejavoo terminal assignment changed while PitPro was open. Order={orderId}; Terminal={terminal.Id}; Request={FileLogger.SafeIdentifier(requestKey)}");
            // The status "terminal_assignment_changed" counts as final in IsFinal, so the caller
            // stops polling and returns this result.
            return new TerminalPaymentResult(
                false, 0, "terminal_assignment_changed", amount, exception.Message,
                "", "", terminal.Id, terminal.Name, "", "",
                "Credit", 0m, 0m, 0m, false);
        }
        catch (OperationCanceledException) when (
            dispatchCancellation.IsCancellationRequested
            && !waitCancellationToken.IsCancellationRequested
            && !applicationCancellationToken.IsCancellationRequested)
        {
            // A guarded wait must not report a stuck purchase merely because
            // the acknowledgement endpoint is slow. Use the durable exact
            // lookup endpoint.
            FileLogger.Warning($"Dejavoo start response exceeded the acknowledgement window; recovering by request key. Order={orderId}; Terminal={terminal.Id}; Request={FileLogger.SafeIdentifier(requestKey)}");
            // The lookup runs on the wait token alone, without the 12-second limit.
            return await LookupByRequestKeyAsync(orderId, terminal, requestKey, waitCancellationToken);
        }
        catch (Exception exception) when (!waitCancellationToken.IsCancellationRequested && !applicationCancellationToken.IsCancellationRequested)
        {
            FileLogger.Warning($"Dejavoo start response was lost; checking the durable request key before any retry. Order={orderId}; Terminal={terminal.Id}; Request={FileLogger.SafeIdentifier(requestKey)}; Reason={exception.Message}");
            return await LookupByRequestKeyAsync(orderId, terminal, requestKey, waitCancellationToken);
        }
    }

    /// <summary>
    /// Shared by both dispatch fallbacks and by the final check when no attempt identifier is known
    /// yet.
    /// </summary>
    private Task<TerminalPaymentResult> LookupByRequestKeyAsync(
        int orderId,
        ValorTerminalSummary terminal,
        string requestKey,
        CancellationToken cancellationToken)
    {
        return financial.GetTerminalPaymentStatusByRequestAsync(
            orderId,
            terminal.Id,
            requestKey,
            lookupOnly: false,
            cancellationToken);
    }

    /// <summary>
    /// Reports the confirming stage, then runs one final check. A final status returns with its
    /// verification flag; anything else returns flagged as unconfirmed.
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

        var finalPayment = await TryFinalStatusAsync(orderId, terminal, requestKey, lastKnown);
        if (finalPayment is not null && IsFinal(finalPayment))
            return new TerminalPaymentWaitResult(finalPayment, false, NeedsVerification(finalPayment));
        return new TerminalPaymentWaitResult(
            finalPayment ?? PendingResult(amount, terminal, "The terminal outcome is still unknown."),
            true,
            true);
    }

    /// <summary>
    /// Works within 25 seconds on a token that only the application can cancel otherwise. A known
    /// attempt skips the request-key lookup. If the lookup yields no attempt, a pending result is
    /// returned without querying status. Timeouts and errors give the last-known payment marked
    /// pending, while application cancellation propagates.
    /// </summary>
    private async Task<TerminalPaymentResult?> TryFinalStatusAsync(
        int orderId,
        ValorTerminalSummary terminal,
        string requestKey,
        TerminalPaymentResult lastKnown)
    {
        using var finalCancellation = CancellationTokenSource.CreateLinkedTokenSource(applicationCancellationToken);
        finalCancellation.CancelAfter(FinalVerificationWait);
        try
        {
            var payment = lastKnown.AttemptId > 0
                ? lastKnown
                : await LookupByRequestKeyAsync(orderId, terminal, requestKey, finalCancellation.Token);
            if (payment.AttemptId <= 0)
            {
                // With no attempt identifier, there is nothing to query for an authoritative
                // status.
                return payment with
                {
                    Status = "pending",
                    Message = $"PitPro could not confirm whether the payment request reached {terminal.ProcessorName}."
                };
            }

            return await financial.GetTerminalPaymentStatusAsync(orderId, payment.AttemptId, finalCancellation.Token);
        }
        catch (OperationCanceledException) when (!applicationCancellationToken.IsCancellationRequested)
        {
            return lastKnown with
            {
                Status = "pending",
                Message = $"The final {terminal.ProcessorName} status check did not return in time."
            };
        }
        catch (Exception exception)
        {
            FileLogger.Warning($"Dejavoo final status check remained unavailable. Order={orderId}; Terminal={terminal.Id}; Request={FileLogger.SafeIdentifier(requestKey)}; Reason={exception.Message}");
            return lastKnown with
            {
                Status = "pending",
                Message = $"The final {terminal.ProcessorName} status check is unavailable."
            };
        }
    }

    private static bool IsFinal(TerminalPaymentResult payment)
    {
        // Trimmed and lower-cased, so " Approved " counts as final, while "pending" and
        // "not_found" do not.
        var normalized = payment.Status.Trim().ToLowerInvariant();
        return normalized is "approved" or "declined" or "failed" or "cancelled" or "canceled" or "terminal_assignment_changed";
    }

    /// <summary>
    /// Only a "failed" status with a known attempt needs verification; "failed" with attempt 0 does
    /// not.
    /// </summary>
    internal static bool NeedsVerification(TerminalPaymentResult payment)
        => payment.AttemptId > 0
            && string.Equals(payment.Status.Trim(), "failed", StringComparison.OrdinalIgnoreCase);

    private static TimeSpan RecoveryPollInterval(TimeSpan elapsed)
        => elapsed < ExtendedPollingThreshold ? FastRecoveryPollInterval : ExtendedRecoveryPollInterval;

    /// <summary>
    /// Attempt 0 and status "pending"; the remaining fields are empty apart from the terminal
    /// identity.
    /// </summary>
    private static TerminalPaymentResult PendingResult(decimal amount, ValorTerminalSummary terminal, string message)
        => new(false, 0, "pending", amount, message, "", "", terminal.Id, terminal.Name);
}
