namespace MelreVo;

/// <summary>
/// Order Recall: an isolated, editable revision of a closed invoice. The original invoice and its
/// payments stay unchanged; the revision is corrected (price and taxability only), authorized
/// with a manager PIN and reason, and its balance difference is then collected or returned. The
/// authorization, collection and refund submits themselves run in
/// InvoiceMutationsController.SubmitOrderAdjustmentAsync.
/// </summary>
internal static class OrderRecallController
{
    internal static async Task StartOrderRecallAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.orderRecallEnabled)
        {
            __mainWindow.FooterRight = "Order Recall is not enabled for this store.";
            return;
        }

        // The same checks as void and refund: a saved, closed order that is not voided.
        if (__mainWindow.activeOrderId is not > 0 || !__mainWindow.activeOrderClosed ||
            OrderHistoryPresentation.IsVoidedOrderStatus(__mainWindow.selectedReprintOrder?.Status))
        {
            __mainWindow.FooterRight = "Recall is only available for closed orders that are not voided.";
            return;
        }

        var orderId = __mainWindow.activeOrderId.Value;
        // Recorded before the recall screen replaces currentScreen, so leaving the recall goes
        // back to the order detail it was opened from.
        var returnScreen = __mainWindow.currentScreen;
        OrderRecallSession? session = null;
        await __mainWindow.WithBusyAsync("Opening Recall", async () =>
        {
            session = await __mainWindow.api.StartOrderRecallAsync(orderId, __mainWindow.lifetime.Token);
        });
        // A failed start leaves the order detail as it was; another order opened meanwhile wins.
        if (session is null || __mainWindow.activeOrderId != orderId)
        {
            return;
        }

        __mainWindow.orderRecallReturnScreen = returnScreen;
        if (!string.IsNullOrWhiteSpace(session.Message))
        {
            __mainWindow.FooterRight = session.Message;
        }
        __mainWindow.ShowOrderRecall(session);
    }

    /// <summary>
    /// Shows the revision: its lines replace the visible invoice and its revised tax and total
    /// replace the order totals. A draft offers line corrections and authorization; an authorized
    /// revision offers only its settlement, by the direction the server decided.
    /// </summary>
    internal static void ShowOrderRecall(this MainWindow __mainWindow, OrderRecallSession session)
    {
        __mainWindow.activeOrderRecallSession = session;
        var draft = string.Equals(session.Status, "draft", StringComparison.OrdinalIgnoreCase);
        // Quantities never change in a recall; prices are editable only while it is a draft.
        __mainWindow.ReplaceInvoiceLinesNewestFirst(session.Items
            .OrderBy(item => item.Sequence)
            .Select(item => new InvoiceLine
            {
                ServerItemId = checked((int)item.Id),
                Category = item.Category,
                Name = item.Name,
                ReceiptLabel = item.ReceiptLabel,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                Taxable = item.Taxable,
                QuantityLocked = true,
                PriceLocked = !draft
            })
            .ToArray());
        __mainWindow.orderDiscountAmount = 0m;
        __mainWindow.orderTaxAmount = session.RevisedTax;
        __mainWindow.authoritativeOrderTotal = session.RevisedTotal;
        __mainWindow.RefreshMoneyBindings();

        var difference = Math.Abs(session.BalanceDelta);
        __mainWindow.currentScreen = "order-recall";
        __mainWindow.HeaderTitle = "Order Recall";
        __mainWindow.ScreenTitle = session.OrderNumber;
        __mainWindow.ScreenSubtitle = draft
            ? "Correct price or taxability, then authorize the revision. The original invoice and payments stay unchanged."
            : "The revision is authorized. Settle the difference to commit the corrected invoice.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = true;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(__mainWindow.InfoCard(
            "order-recall-summary",
            $"Revised {session.RevisedTotal:C}",
            $"Original {session.OriginalTotal:C} · paid {session.OriginalNetPaid:C}",
            session.SettlementDirection switch
            {
                "collect" => $"Collect {difference:C}",
                "refund" => $"Return {difference:C}",
                _ => "No balance change"
            },
            __mainWindow.orange,
            "\uE70F"));

        if (draft)
        {
            foreach (var line in __mainWindow.InvoiceLines)
            {
                __mainWindow.Cards.Add(new ActionCard
                {
                    Id = "order-recall-line",
                    Title = line.Name,
                    Subtitle = $"{line.Quantity:0.#} x {line.UnitPrice:C}{(line.Taxable ? "" : " · not taxed")}",
                    Meta = "Correct price or tax",
                    Icon = "\uE70F",
                    Accent = __mainWindow.blue,
                    Payload = line
                });
            }
            __mainWindow.Cards.Add(__mainWindow.MenuCard(
                "order-recall-authorize",
                "Authorize Revision",
                "Manager PIN and reason required.",
                session.RevisedTotal.ToString("C"),
                __mainWindow.green,
                "\uE8FB"));
        }
        else if (string.Equals(session.Status, "authorized", StringComparison.OrdinalIgnoreCase))
        {
            if (session.SettlementDirection == "collect")
            {
                __mainWindow.Cards.Add(__mainWindow.MenuCard("order-recall-collect-cash", "Collect Cash", "Take the difference in cash.", difference.ToString("C"), __mainWindow.green, "\uE8C7"));
                __mainWindow.Cards.Add(__mainWindow.MenuCard("order-recall-collect-check", "Collect Check", "Take the difference by check.", difference.ToString("C"), __mainWindow.blue, "\uE8C7"));
            }
            else if (session.SettlementDirection == "refund")
            {
                __mainWindow.Cards.Add(__mainWindow.MenuCard("order-recall-refund", "Return Difference", "Refund to the original tender.", difference.ToString("C"), __mainWindow.purple, "\uE8C7"));
            }
        }

        __mainWindow.Cards.Add(__mainWindow.MenuCard("order-recall-cancel", "Discard Recall", "Cancel this revision. The original invoice stays as it is.", "Cancel", __mainWindow.red, "\uE711"));
        __mainWindow.Cards.Add(__mainWindow.MenuCard("order-recall-back", "Back to Order", "Leave the recall screen.", "Back", __mainWindow.slate, "\uE72B"));
        ShellPresentationController.RefreshShell(__mainWindow, true);
    }

    /// <summary>
    /// Saves the visible corrections into the server draft. The session version guards against a
    /// stale draft: whatever the server answers, or the last known session when the save fails,
    /// is shown again, so the screen never keeps an unsaved correction.
    /// </summary>
    internal static async Task SaveActiveOrderRecallDraftAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.activeOrderRecallSession is not { } recall)
        {
            return;
        }

        var items = recall.Items.Select(item =>
        {
            var line = __mainWindow.InvoiceLines.FirstOrDefault(row => row.ServerItemId == item.Id);
            return line is null
                ? item
                : item with
                {
                    UnitPrice = line.UnitPrice,
                    Taxable = line.Taxable,
                    LineTotal = decimal.Round(item.Quantity * line.UnitPrice, 2)
                };
        }).ToArray();
        await __mainWindow.WithBusyAsync("Saving Recall correction", async () =>
        {
            __mainWindow.activeOrderRecallSession = await __mainWindow.api.UpdateOrderRecallAsync(
                recall.SessionId,
                recall.Version,
                items,
                __mainWindow.lifetime.Token);
        });
        if (__mainWindow.activeOrderRecallSession is { } saved)
        {
            __mainWindow.ShowOrderRecall(saved);
        }
    }

    internal static void ShowOrderRecallAuthorization(this MainWindow __mainWindow)
    {
        if (__mainWindow.activeOrderRecallSession is not { Status: "draft" } recall)
        {
            __mainWindow.FooterRight = "Only a Recall draft can be authorized.";
            return;
        }

        __mainWindow.OpenOrderRecallAdjustment(
            "recall",
            "Authorize Recall",
            $"Revised total {recall.RevisedTotal:C} against the original {recall.OriginalTotal:C}. A manager PIN and a reason are required.",
            recall.SettlementDirection switch
            {
                "collect" => $"Then collect {Math.Abs(recall.BalanceDelta):C}",
                "refund" => $"Then return {Math.Abs(recall.BalanceDelta):C} to the original tender",
                _ => "No balance change"
            },
            $"Revised tax {recall.RevisedTax:C}.",
            "Authorize");
    }

    /// <summary>
    /// kind is "cash" or "check"; the submit collects by check only for "check".
    /// </summary>
    internal static void ShowOrderRecallSettlementConfirmation(this MainWindow __mainWindow, string kind)
    {
        if (__mainWindow.activeOrderRecallSession is not { Status: "authorized", SettlementDirection: "collect" } recall)
        {
            __mainWindow.FooterRight = "Authorized Recall collection is no longer active.";
            return;
        }

        var method = kind == "check" ? "Check" : "Cash";
        __mainWindow.OpenOrderRecallAdjustment(
            "recall-collect-" + kind,
            $"Collect {Math.Abs(recall.BalanceDelta):C}",
            $"The corrected invoice totals {recall.RevisedTotal:C}. Collect the difference to commit it.",
            method,
            $"Revised tax {recall.RevisedTax:C}.",
            "Record Collection");
    }

    internal static void ShowOrderRecallRefundConfirmation(this MainWindow __mainWindow)
    {
        if (__mainWindow.activeOrderRecallSession is not { Status: "authorized", SettlementDirection: "refund" } recall)
        {
            __mainWindow.FooterRight = "Authorized Recall refund is no longer active.";
            return;
        }

        __mainWindow.OpenOrderRecallAdjustment(
            "recall-refund",
            $"Return {Math.Abs(recall.BalanceDelta):C}",
            $"The corrected invoice totals {recall.RevisedTotal:C}. Return the difference to commit it.",
            "Original tender · " + __mainWindow.CurrentAdjustmentOriginalPayment(),
            $"Revised tax {recall.RevisedTax:C}.",
            "Record Refund");
    }

    /// <summary>
    /// Discards the revision on the server, then leaves the recall. A failed cancel is reported
    /// and the recall is left all the same; the original invoice was never changed.
    /// </summary>
    internal static async Task CancelActiveOrderRecallAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.activeOrderRecallSession is { } recall)
        {
            await __mainWindow.WithBusyAsync("Discarding Recall", async () =>
            {
                var result = await __mainWindow.api.CancelOrderRecallAsync(recall.SessionId, __mainWindow.lifetime.Token);
                __mainWindow.FooterRight = string.IsNullOrWhiteSpace(result.Message) ? "Recall discarded." : result.Message;
            });
        }

        await __mainWindow.ReturnFromOrderRecallAsync();
    }

    /// <summary>
    /// Leaves the recall and reloads the order it came from, so the visible invoice is the
    /// original again, or the corrected one once the revision was committed.
    /// </summary>
    internal static async Task ReturnFromOrderRecallAsync(this MainWindow __mainWindow)
    {
        var recall = __mainWindow.activeOrderRecallSession;
        __mainWindow.activeOrderRecallSession = null;
        __mainWindow.CloseOrderAdjustment();
        // The loaded order summary predates the commit; it is brought up to the committed revision
        // so the detail loads the corrected invoice without a new search.
        if (recall is { Status: "committed" } &&
            __mainWindow.selectedReprintOrder is { } committedOrder &&
            committedOrder.Id == recall.SourceOrderId)
        {
            __mainWindow.selectedReprintOrder = committedOrder with
            {
                RecallSessionId = recall.SessionId,
                RecallRevision = committedOrder.RecallRevision + 1,
                RecallBalanceDelta = recall.RevisedTotal - committedOrder.Total,
                RecallReason = recall.Reason
            };
        }

        if (__mainWindow.selectedReprintOrder is not { } order)
        {
            __mainWindow.ShowMenu();
            return;
        }

        if (__mainWindow.orderRecallReturnScreen == "customer-order-history-detail" &&
            __mainWindow.customerVehicleHistoryVehicle is not null)
        {
            await VehicleHistoryController.ShowCustomerVehicleOrderDetailAsync(__mainWindow, order);
            return;
        }

        await ReprintTransactionsController.ShowReprintOrderAsync(__mainWindow, order);
    }

    private static void OpenOrderRecallAdjustment(this MainWindow __mainWindow, string mode, string title, string subtitle, string paymentMethodText, string taxText, string submitText)
    {
        __mainWindow.selectedRefundLine = null;
        __mainWindow.orderAdjustmentMode = mode;
        __mainWindow.OrderAdjustmentTitle = title;
        __mainWindow.OrderAdjustmentSubtitle = subtitle;
        __mainWindow.OrderAdjustmentOriginalPaymentText = __mainWindow.CurrentAdjustmentOriginalPayment();
        __mainWindow.OrderAdjustmentPaymentMethodText = paymentMethodText;
        __mainWindow.OrderAdjustmentTaxText = taxText;
        __mainWindow.OrderAdjustmentAmountText = "";
        __mainWindow.OrderAdjustmentPinText = "";
        __mainWindow.OrderAdjustmentReasonText = "";
        __mainWindow.OrderAdjustmentSubmitText = submitText;
        __mainWindow.showOrderAdjustment = true;
        InvoiceMutationsController.RefreshOrderAdjustmentBindings(__mainWindow);
        __mainWindow.FocusOpenedOverlay(__mainWindow.OrderAdjustmentOverlayRoot);
    }
}
