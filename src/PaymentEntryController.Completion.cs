namespace MelreVo;

internal static partial class PaymentEntryController
{
    /// <summary>
    /// Tender and close. The entered amount becomes one tender of the selected method (cash,
    /// check, manual or terminal card, fleet account, gift); while the tenders do not cover the
    /// amount due the screen stays open for the next one (split tender), and once they do the
    /// invoice closes with all of them, cash change included. A terminal card is added only after
    /// the terminal approved it. Pressed again with the tenders already covering the due, for
    /// example after a failed close, it closes with the retained tenders and charges nothing.
    /// </summary>
    internal static async Task CompletePaymentCoreAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.activeOrderIsQuote || __mainWindow.activeOrderClosed)
        {
            // ShowPayment refuses both and says why.
            __mainWindow.ShowPayment(false);
            return;
        }

        if (__mainWindow.terminalTenderSelectionRequired || string.IsNullOrWhiteSpace(__mainWindow.selectedPaymentMethodType))
        {
            __mainWindow.FooterRight = "Choose the payment method for this tender.";
            return;
        }

        // The invoice is prepared on the server before a tender is taken, so the amount due is
        // the server's. Once a card has been charged, the total it was charged against is kept.
        var retained = __mainWindow.PendingPaymentLines
            .Select(line => new PaymentLineRequest(line.PaymentMethodId, line.PaymentMethod, line.MethodType, line.Amount, line.Reference, line.TerminalId, line.IsOffline, TerminalAttemptId: line.TerminalAttemptId))
            .ToArray();
        if (__mainWindow.activeOrderId is > 0 &&
            !PaymentWorkflowPolicy.RequiresTerminalSafeClose(retained) &&
            !await __mainWindow.ConfirmInvoiceReadyForPaymentAsync(__mainWindow.activeOrderId.Value))
        {
            ScopedRefreshController.RefreshPaymentState(__mainWindow);
            return;
        }

        var snapshot = __mainWindow.CapturePaymentSnapshot();
        var problem = PaymentTenderPolicy.Validate(snapshot, __mainWindow.selectedPaymentMethodType, __mainWindow.paymentMethod);
        if (problem.Length > 0)
        {
            __mainWindow.FooterRight = problem;
            ScopedRefreshController.RefreshPaymentState(__mainWindow);
            return;
        }

        if (snapshot.Entry > 0m)
        {
            var tender = __mainWindow.IsCardPaymentSelected()
                ? await __mainWindow.TakeCardTenderAsync(snapshot)
                : __mainWindow.TakeTender(snapshot);
            if (tender is null)
            {
                return;
            }

            __mainWindow.PendingPaymentLines.Add(tender);
            __mainWindow.paymentEntry = "";
            ScopedRefreshController.RefreshPaymentState(__mainWindow);
            snapshot = __mainWindow.CapturePaymentSnapshot();
            if (!snapshot.IsComplete)
            {
                __mainWindow.ShowPayment(false);
                __mainWindow.FooterRight = $"{tender.Title} {tender.AppliedBaseAmount:C} added. {snapshot.Remaining:C} is still due; choose the next payment method.";
                return;
            }
        }

        var (totalTendered, change) = PaymentTenderPolicy.CloseTotals(__mainWindow.PendingPaymentLines);
        await __mainWindow.CloseVisibleInvoiceWithPendingPaymentsAsync(
            snapshot.Due,
            totalTendered,
            change,
            __mainWindow.ResolveFleetCheckoutContext(),
            __mainWindow.orderStaffWorkflow.Selection);
        // A subscription lock that arrived during the payment signs out once the invoice is
        // closed; a failed close keeps the payment screen and the lock keeps waiting.
        if (__mainWindow.subscriptionLogoutPending && __mainWindow.currentScreen != "payment-pos")
        {
            __mainWindow.EnforceSubscriptionLogout();
        }
    }

    /// <summary>
    /// A tender that needs no device: cash (which may include change), check, gift or another
    /// store method, or the fleet account the order is charged to.
    /// </summary>
    private static PaymentTenderLine? TakeTender(this MainWindow __mainWindow, PaymentCalculationSnapshot snapshot)
    {
        var reference = "";
        if (FleetCheckoutPolicy.IsFleetTender(__mainWindow.selectedPaymentMethodType))
        {
            if (__mainWindow.RestoreFleetCheckoutContext() is not { } fleet)
            {
                __mainWindow.FooterRight = "Choose the fleet account for this tender.";
                __mainWindow.ShowFleetSearchOverlay();
                return null;
            }
            reference = fleet.AccountName;
        }

        return new PaymentTenderLine(
            __mainWindow.selectedPaymentMethodId > 0 ? __mainWindow.selectedPaymentMethodId : null,
            __mainWindow.paymentMethod,
            __mainWindow.selectedPaymentMethodType,
            snapshot.Entry,
            reference,
            null,
            false,
            BaseAmount: PaymentTenderPolicy.AppliedAmount(snapshot));
    }

    /// <summary>
    /// A card tender: on the chosen terminal when there is one, otherwise entered by hand with its
    /// card type (a card run on a separate or offline terminal).
    /// </summary>
    private static async Task<PaymentTenderLine?> TakeCardTenderAsync(this MainWindow __mainWindow, PaymentCalculationSnapshot snapshot)
    {
        var terminal = __mainWindow.selectedPaymentTerminalId is int terminalId
            ? __mainWindow.storeValorTerminals.FirstOrDefault(row => row.Id == terminalId)
            : null;
        if (terminal is not null)
        {
            return await __mainWindow.ChargeTerminalAsync(terminal, snapshot);
        }

        if (!__mainWindow.manualCardBrandWorkflow.HasSelection)
        {
            __mainWindow.FooterRight = "Choose a card terminal or the card type first.";
            __mainWindow.EnsureCardTerminalChoice(true);
            return null;
        }

        return new PaymentTenderLine(
            __mainWindow.selectedPaymentMethodId > 0 ? __mainWindow.selectedPaymentMethodId : null,
            __mainWindow.paymentMethod,
            "card",
            snapshot.Entry,
            "",
            null,
            __mainWindow.selectedPaymentOfflineProcessing,
            CardBrand: __mainWindow.manualCardBrandWorkflow.SelectedBrand,
            BaseAmount: snapshot.Entry);
    }

    /// <summary>
    /// Charges the terminal under a protected request. A local (offline) invoice is handed over
    /// to the server first; the request is saved on this workstation before it is sent; and the
    /// wait keeps the processing overlay until the terminal gives a final answer or the payment
    /// window and the final status check end. An answer that still needs verification keeps its
    /// request key, so "Check Status" and the Complete Payment that follows an approval find the
    /// same request instead of starting a second charge.
    /// </summary>
    private static async Task<PaymentTenderLine?> ChargeTerminalAsync(this MainWindow __mainWindow, ValorTerminalSummary terminal, PaymentCalculationSnapshot snapshot)
    {
        if (__mainWindow.orderStaffWorkflow.Selection is not { } staff)
        {
            __mainWindow.FooterRight = "Choose the cashier and pit technician before the card payment.";
            return null;
        }

        var amountsBefore = __mainWindow.CaptureLocalCheckoutAmounts();
        var reattached = await __mainWindow.ReattachLocalInvoiceForTerminalAsync();
        if (!TerminalHandoffPolicy.CanSendAfterHandoff(reattached, __mainWindow.activeOrderId, snapshot, __mainWindow.CapturePaymentSnapshot()))
        {
            if (reattached)
            {
                __mainWindow.FooterRight = "The invoice changed while the card payment was being prepared. No card request was sent.";
            }
            ShellPresentationController.RefreshShell(__mainWindow, false);
            return null;
        }
        if (!__mainWindow.PreserveLocalCheckoutAmounts(amountsBefore))
        {
            return null;
        }

        var orderId = __mainWindow.activeOrderId!.Value;
        var amount = snapshot.Entry;
        var resumed = __mainWindow.terminalProcessingRequestKey.Length > 0 &&
            __mainWindow.terminalProcessingOrderId == orderId &&
            __mainWindow.terminalProcessingTerminalId == terminal.Id;
        var requestKey = resumed ? __mainWindow.terminalProcessingRequestKey : "wpf-terminal-" + Guid.NewGuid().ToString("N");
        var invoiceSnapshot = __mainWindow.CaptureInvoiceCloseSnapshot(orderId);
        if (!resumed && !await __mainWindow.TryStageTerminalPaymentEvidenceAsync(
                terminal,
                requestKey,
                amount,
                snapshot.Due,
                invoiceSnapshot,
                __mainWindow.ResolveFleetCheckoutContext(),
                staff))
        {
            return null;
        }

        __mainWindow.ShowTerminalProcessingOverlay(terminal.Name, orderId, terminal.Id, requestKey);
        ShellPresentationController.RefreshShell(__mainWindow, false);
        var waitCancellation = new CancellationTokenSource();
        __mainWindow.StartTerminalPaymentCountdown(waitCancellation);
        TerminalPaymentWaitResult wait;
        try
        {
            wait = await __mainWindow.terminalPaymentCoordinator.AwaitApprovalAsync(
                orderId,
                terminal,
                amount,
                requestKey,
                invoiceSnapshot,
                TimeSpan.FromSeconds(TerminalPaymentTimeoutPolicy.ToSeconds(__mainWindow.terminalProcessingTimeoutMinutes)),
                waitCancellation.Token,
                progress => __mainWindow.ShowTerminalPaymentProgress(progress),
                __mainWindow.PendingPaymentLines
                    .Where(line => line.TerminalAttemptId is > 0)
                    .Select(line => line.TerminalAttemptId!.Value)
                    .ToArray());
        }
        finally
        {
            __mainWindow.StopTerminalPaymentCountdown(waitCancellation);
            waitCancellation.Dispose();
        }

        var payment = wait.Payment;
        __mainWindow.terminalProcessingAttemptId = payment.AttemptId > 0 ? payment.AttemptId : __mainWindow.terminalProcessingAttemptId;
        await __mainWindow.TryRecordTerminalPaymentObservationAsync(requestKey, payment);
        var status = payment.Status.Trim().ToLowerInvariant();
        if (payment.Ok && status == "approved")
        {
            __mainWindow.terminalProcessingRequestKey = "";
            __mainWindow.CloseTerminalProcessingOverlay();
            return new PaymentTenderLine(
                __mainWindow.selectedPaymentMethodId > 0 ? __mainWindow.selectedPaymentMethodId : null,
                __mainWindow.paymentMethod,
                "card",
                payment.Amount,
                MainWindow.FirstNonBlank(payment.Reference, payment.AuthCode),
                terminal.Id,
                false,
                payment.AttemptId,
                payment.CardBrand,
                payment.BaseAmount,
                payment.SurchargeAmount,
                payment.TerminalPaymentType);
        }

        if (wait.TimedOut || wait.NeedsVerification || status is "approved" or "pending" or "not_found")
        {
            __mainWindow.ShowTerminalProcessingTimeout(payment);
            __mainWindow.FooterRight = "The card payment still needs verification. PitPro has not started another charge.";
            ShellPresentationController.RefreshShell(__mainWindow, false);
            return null;
        }

        // A final non-approval: nothing was charged, and the next attempt is a new request with a
        // tender chosen on purpose.
        __mainWindow.terminalProcessingRequestKey = "";
        __mainWindow.RequireExplicitTenderSelectionAfterTerminalResult();
        __mainWindow.ShowTerminalProcessingFailure(payment);
        __mainWindow.FooterRight = MainWindow.FirstNonBlank(payment.Message, "The card payment did not complete.");
        ShellPresentationController.RefreshShell(__mainWindow, false);
        return null;
    }
}
