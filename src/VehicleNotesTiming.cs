/*
 * Backs the vehicle-notes overlay, the active-order check-in timer, the closed-order time text and
 * the move of an open order to an offline shadow order on a MainWindow. Notes run in order: the
 * overlay builds a vehicle key and keeps it in notesVehicleKey, the template and saved-note cards
 * fill from it, and saving writes under that key and reloads the cards. Timing keeps an opened-at
 * timestamp tied to one order id, and every change to it ends in
 * UpdateActiveOrderElapsedTimerState, which refreshes the bindings and starts or stops the timer.
 * The offline path re-checks the active order after each await before it re-keys the window's
 * state to the new local order.
 */
using System.Globalization;

namespace MelreVo;

internal static class VehicleNotesTimingController
{
    internal static void CloseInvoiceCustomerInfo(this MainWindow window)
    {
        window.showCustomerInfoOverlay = false;
        ShellPresentationController.RefreshShell(window, refreshCommands: true);
    }
    /// <summary>
    /// Joins the base URL and the relative path with exactly one slash: a base of "X/" and a path
    /// of "/orders" give "X/orders". Any failure, such as a missing handler for the URL, shows its
    /// message in the footer and is not thrown.
    /// </summary>
    internal static void OpenWebTech(this MainWindow window, string relativeUrl)
    {
        try
        {
            var baseUrl = window.settings.BaseUrl.TrimEnd('/');
            var url = baseUrl + "/" + relativeUrl.TrimStart('/');
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            window.FooterRight = ex.Message;
        }
    }
    internal static void ShowCashDrawerSettingsDialog(this MainWindow window)
    {
        CashDrawerController.ShowCashDrawerSettingsDialog(window, "");
    }
    /// <summary>
    /// Picks the most specific identity available: a positive Id wins, then a non-blank VIN, then a
    /// non-blank plate, with both text forms passed through the same plate normalizer. An Id of 0
    /// with a blank VIN and a plate present gives "plate:" plus the normalized plate. An empty
    /// result means no usable vehicle.
    /// </summary>
    internal static string SelectedVehicleNoteKey(this MainWindow window)
    {
        if (window.selectedVehicle is null) return "";
        if (window.selectedVehicle.Id > 0) return $"vehicle:{window.selectedVehicle.Id}";
        if (!string.IsNullOrWhiteSpace(window.selectedVehicle.Vin)) return $"vin:{OrderInputPolicy.NormalizePlate(window.selectedVehicle.Vin)}";
        if (!string.IsNullOrWhiteSpace(window.selectedVehicle.Plate)) return $"plate:{OrderInputPolicy.NormalizePlate(window.selectedVehicle.Plate)}";
        return "";
    }
    internal static async Task ShowVehicleNotesOverlayAsync(this MainWindow window)
    {
        // The key is kept on the window so that the load and save calls made later in the overlay
        // use the same vehicle even if the selection changes meanwhile.
        window.notesVehicleKey = SelectedVehicleNoteKey(window);
        if (string.IsNullOrWhiteSpace(window.notesVehicleKey))
        {
            window.FooterRight = "Notes require a selected vehicle.";
            ShellPresentationController.RefreshShell(window);
            return;
        }

        window.NotesOverlayTitle = "Vehicle Notes";
        window.NotesOverlaySubtitle = ProductNavigationPolicy.CompactJoin(window.selectedVehicle?.DisplayName ?? "", window.selectedVehicle?.Plate ?? "", window.selectedVehicle?.Vin ?? "");
        window.NotesEntryText = "";
        window.NotesSelectedDetail = "";
        // The cards are filled before the overlay flag is set, so the overlay first appears
        // already populated.
        SeedNoteTemplateCards(window);
        await LoadVehicleNoteCardsAsync(window);
        window.showNotesOverlay = true;
        ShellPresentationController.RefreshShell(window, refreshCommands: true);
    }
    internal static async Task LoadVehicleNoteCardsAsync(this MainWindow window)
    {
        // Clearing first keeps repeated loads, such as the one after each save, from duplicating
        // cards.
        window.VehicleNoteCards.Clear();
        var notes = await window.localStore.LoadVehicleNotesAsync(window.notesVehicleKey, window.lifetime.Token);
        foreach (var note in notes)
        {
            // The whole note record goes in Payload, so opening a card can read the full text
            // while Subtitle holds only the preview.
            window.VehicleNoteCards.Add(new ActionCard
            {
                Id = "vehicle-note-existing",
                Title = note.CreatedUtc.ToLocalTime().ToString("MM/dd/yyyy h:mm tt", CultureInfo.CurrentCulture),
                Subtitle = MainWindow.NotePreview(note.Note),
                Meta = "Open",
                Icon = "\uE70B",
                Accent = window.blue,
                Payload = note
            });
        }
        // A single info card stands in when the store returns no notes, so the list is never
        // empty.
        if (window.VehicleNoteCards.Count == 0)
            window.VehicleNoteCards.Add(ProductPageController.InfoCard(window, "vehicle-note-empty", "No saved notes", "Add inspection notes for this vehicle.", "Notes", window.slate, "\uE70B"));
    }
    internal static void SeedNoteTemplateCards(this MainWindow window)
    {
        window.NoteTemplateCards.Clear();
        string[] templates =
        {
            "Customer declined recommended service.",
            "Oil leak visible before service.",
            "Air filter dirty. Recommend replacement.",
            "Cabin air filter dirty. Recommend replacement.",
            "Wipers streaking. Recommend replacement.",
            "Tires inspected. Pressure adjusted.",
            "Battery tested. Customer advised.",
            "Check engine light present at arrival.",
            "Vehicle has aftermarket or missing parts.",
            "Customer requested follow-up."
        };
        foreach (var template in templates)
        {
            window.NoteTemplateCards.Add(new ActionCard
            {
                Id = "vehicle-note-template",
                Title = template,
                Subtitle = "",
                Meta = "Add",
                Icon = "\uE70B",
                Accent = window.blue,
                Payload = template
            });
        }
    }
    /// <summary>
    /// Blank template text is ignored. Otherwise the text is trimmed and placed on a new line after
    /// the existing entry, whose trailing whitespace is dropped first: "Leak.  " plus " Battery
    /// tested." gives "Leak." and "Battery tested." on two lines.
    /// </summary>
    internal static void AppendNoteTemplate(this MainWindow window, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var value = text.Trim();
        window.NotesEntryText = string.IsNullOrWhiteSpace(window.NotesEntryText)
            ? value
            : window.NotesEntryText.TrimEnd() + Environment.NewLine + value;
    }
    internal static async Task SaveVehicleNoteAsync(this MainWindow window)
    {
        // A blank entry stops here without touching the store.
        if (string.IsNullOrWhiteSpace(window.NotesEntryText))
        {
            window.FooterRight = "Enter a note before saving.";
            ShellPresentationController.RefreshShell(window);
            return;
        }
        // The entry text is stored exactly as typed, with no trimming, under the key captured when
        // the overlay opened.
        await window.localStore.SaveVehicleNoteAsync(window.notesVehicleKey, window.NotesEntryText, window.lifetime.Token);
        window.FooterRight = "Vehicle note saved.";
        window.NotesEntryText = "";
        window.NotesSelectedDetail = "";
        await LoadVehicleNoteCardsAsync(window);
        ShellPresentationController.RefreshShell(window, refreshCommands: true);
    }
    internal static void CloseVehicleNotesOverlay(this MainWindow window)
    {
        window.showNotesOverlay = false;
        window.NotesEntryText = "";
        window.NotesSelectedDetail = "";
        ShellPresentationController.RefreshShell(window, refreshCommands: true);
    }

    /// <summary>
    /// Timing shows only for an open, non-quote invoice with a non-zero order id that matches the
    /// id the timestamp was recorded for. The id check stops a timestamp left over from another
    /// order from being shown.
    /// </summary>
    internal static bool ShouldShowActiveOrderTiming(this MainWindow window)
    {
        return window.showInvoice &&
            window.activeOrderId.HasValue &&
            window.activeOrderId.Value != 0 &&
            window.activeOrderId.Value == window.activeOrderOpenedAtOrderId &&
            window.activeOrderOpenedAt.HasValue &&
            !window.activeOrderClosed &&
            !window.activeOrderIsQuote;
    }

    /// <summary>
    /// A newly created order (overwrite, or applyToPresentedVehicle for the order shown in the
    /// preview) takes the current time when the server sent none. montrealAlreadyConverted marks a
    /// value already written in store time, which is then read in the store's zone.
    /// </summary>
    internal static void SetActiveOrderOpenedAt(this MainWindow window, int orderId, string? value, bool fallbackToCurrentTime = false, bool overwrite = false, bool applyToPresentedVehicle = false, bool montrealAlreadyConverted = false)
    {
        // Overwrite and applyToPresentedVehicle both switch on the current-time fallback.
        fallbackToCurrentTime |= overwrite || applyToPresentedVehicle;
        DateTimeOffset? openedAt = null;
        // The value is tried first with the invariant culture and then with the current culture.
        // AssumeLocal gives text with no offset the machine's local offset.
        if (!string.IsNullOrWhiteSpace(value) &&
            (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out var parsed) ||
             DateTimeOffset.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out parsed)))
        {
            openedAt = parsed;
            // The parsed clock reading is kept and given the store zone's offset at that reading
            // instead, so a text of 9:30 with no offset means 9:30 in the store's zone rather than
            // on this machine.
            if (montrealAlreadyConverted)
            {
                var storeZone = MainWindow.ResolveStoreTimeZone(window.currentLocationTimezone);
                openedAt = new DateTimeOffset(parsed.DateTime, storeZone.GetUtcOffset(parsed.DateTime));
            }
        }

        if (openedAt is null && fallbackToCurrentTime)
            openedAt = DateTimeOffset.UtcNow;

        // The order id is recorded only with a timestamp. A null timestamp leaves the id at 0,
        // which makes ShouldShowActiveOrderTiming false.
        window.activeOrderOpenedAtOrderId = openedAt is null ? 0 : orderId;
        window.activeOrderOpenedAt = openedAt;
        UpdateActiveOrderElapsedTimerState(window);
    }

    internal static void ClearActiveOrderOpenedAt(this MainWindow window)
    {
        window.activeOrderOpenedAtOrderId = 0;
        window.activeOrderOpenedAt = null;
        UpdateActiveOrderElapsedTimerState(window);
    }

    /// <summary>
    /// Without a stored timestamp the current moment is shown. Either way the value is converted
    /// into the store's time zone.
    /// </summary>
    internal static DateTimeOffset ActiveOrderOpenedAtForDisplay(this MainWindow window)
    {
        var openedAt = window.activeOrderOpenedAt ?? DateTimeOffset.UtcNow;
        return TimeZoneInfo.ConvertTime(openedAt, MainWindow.ResolveStoreTimeZone(window.currentLocationTimezone));
    }

    internal static void UpdateActiveOrderElapsedTimerState(this MainWindow window)
    {
        RefreshActiveOrderTimingBindings(window);
        // The timer also needs the window to be visible and active, so a hidden or inactive window
        // stops it even while the order is open.
        if (ShouldShowActiveOrderTiming(window) &&
            window.IsVisible &&
            window.IsActive)
        {
            window.activeOrderElapsedTimer.Start();
        }
        else
        {
            window.activeOrderElapsedTimer.Stop();
        }
    }

    internal static void RefreshActiveOrderTimingBindings(this MainWindow window)
    {
        // Stopping here as well covers callers that refresh the bindings without going through
        // UpdateActiveOrderElapsedTimerState.
        if (!ShouldShowActiveOrderTiming(window))
            window.activeOrderElapsedTimer.Stop();
        window.OnPropertyChanged(nameof(window.ActiveOpenOrderTimingVisibility));
        window.OnPropertyChanged(nameof(window.ActiveOrderCheckInTimeText));
        window.OnPropertyChanged(nameof(window.ActiveOrderCheckInDateText));
        window.OnPropertyChanged(nameof(window.ActiveOrderElapsedText));
    }

    /// <summary>
    /// Text that parses shows as its time only. Unparseable text is shown trimmed, and blank or
    /// null text shows "Not recorded".
    /// </summary>
    internal static string FormatClosedOrderTimePrimary(string? value)
    {
        if (TryParseDisplayDateTime(value, out var parsed))
            return parsed.ToString("h:mm tt", CultureInfo.CurrentCulture);
        return string.IsNullOrWhiteSpace(value) ? "Not recorded" : value.Trim();
    }

    /// <summary>
    /// Gives the date half of the parsed value, or an empty string when the text does not parse, so
    /// no raw text is repeated under the primary line.
    /// </summary>
    internal static string FormatClosedOrderTimeSecondary(string? value)
    {
        return TryParseDisplayDateTime(value, out var parsed)
            ? parsed.ToString("M/d/yyyy", CultureInfo.CurrentCulture)
            : "";
    }

    /// <summary>
    /// The current culture is tried before the invariant culture, so an ambiguous day-month string
    /// follows local order. A null value fails both parses.
    /// </summary>
    internal static bool TryParseDisplayDateTime(string? value, out DateTime parsed)
    {
        return DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out parsed) ||
               DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed);
    }
}

internal static class VehicleOfflineShadowController
{
    /// <summary>
    /// Returns false without creating anything unless originOrderId is positive and still the open
    /// active order, with a summary for that same id.
    /// </summary>
    internal static async Task<bool> PromoteOrderBeforeOfflineVehicleAsync(this MainWindow window, int originOrderId)
    {
        var summary = window.activeOrderSummary;
        if (originOrderId <= 0 || window.activeOrderId != originOrderId || window.activeOrderClosed || summary is null || summary.Id != originOrderId)
            return false;

        long? queueWatermark = null;
        // A missing watermark is only logged and sent as null. When the lifetime is cancelled the
        // exception is not caught and propagates.
        try { queueWatermark = await window.api.CaptureOrderOutboxWatermarkAsync(window.lifetime.Token); }
        catch (Exception ex) when (!window.lifetime.IsCancellationRequested) { FileLogger.Warning($"Order outbox watermark unavailable for {originOrderId}: {ex.Message}"); }
        // Cached totals are fetched only when no totals metadata has been applied yet, so the tax
        // rate below can be filled in.
        if (!window.hasInvoiceTotalsMetadata)
        {
            try
            {
                var cachedTotals = await window.api.GetCachedOrderTotalsAsync(originOrderId, window.lifetime.Token);
                if (cachedTotals is not null) PaymentInvoiceAuthorityController.ApplyOrderTotalsMetadata(window, cachedTotals);
            }
            catch (Exception ex) when (!window.lifetime.IsCancellationRequested) { FileLogger.Warning($"Order totals unavailable for {originOrderId}: {ex.Message}"); }
        }
        // The awaits above can let the user switch or close the order, so the captured summary is
        // compared again before any request is built.
        if (window.activeOrderId != originOrderId || window.activeOrderClosed || window.activeOrderSummary != summary)
            return false;

        // A positive VehicleId makes a "work_order", anything else a "quick" order. The window's
        // current customer and fleet selections take priority over the summary's values, and the
        // tax rate is sent only when totals metadata exists.
        var request = new OfflineOrderShadowRequest(
            originOrderId,
            window.activeOrderNumber,
            summary.VehicleId.HasValue && summary.VehicleId.Value > 0 ? "work_order" : "quick",
            summary.VehicleId,
            window.selectedCustomer?.Id ?? summary.Identity?.CustomerId,
            summary.Odometer,
            summary.Vehicle,
            window.selectedCustomer?.DisplayName ?? summary.Customer,
            window.isWalkInCustomer,
            summary.Plate,
            summary.Vin,
            window.selectedFleetAccount?.Id ?? summary.FleetAccountId,
            window.selectedFleetAccount?.ClientKey ?? "",
            window.selectedFleetAccount?.Name ?? summary.FleetAccountName,
            window.orderDiscountAmount,
            window.orderDiscountLabel,
            window.orderDiscountCouponCode,
            window.orderDiscountCouponMode,
            window.orderDiscountIntentType,
            window.orderDiscountIntentValue,
            window.orderFleetTaxExempt,
            window.hasInvoiceTotalsMetadata ? window.invoiceTaxRate : null,
            PaymentInvoiceAuthorityController.CaptureVisibleShadowLines(window),
            queueWatermark);
        var result = await window.api.CreateOfflineShadowOrderAsync(request, window.lifetime.Token);
        // The same check is repeated after the create call, so its result is dropped if the active
        // order changed while the call ran.
        if (window.activeOrderId != originOrderId || window.activeOrderClosed || window.activeOrderSummary != summary)
            return false;

        // Maps each client mutation id to its new local item id, so invoice lines are matched by
        // Key. ToDictionary throws if the result lists the same mutation id twice.
        var itemIds = result.Items.ToDictionary(item => item.ClientMutationId, item => item.LocalItemId, StringComparer.Ordinal);
        foreach (var line in window.InvoiceLines)
            if (itemIds.TryGetValue(line.Key, out var localItemId)) line.ServerItemId = localItemId;
        // The active order, the payment selection and the opened-at timing id all move from the
        // origin id to the local id, so lookups keyed by order id keep matching.
        window.activeOrderId = result.LocalOrderId;
        window.activeOrderSummary = summary with { Id = result.LocalOrderId, OrderNumber = result.OrderNumber };
        if (window.paymentSelectionOrderId == originOrderId) window.paymentSelectionOrderId = result.LocalOrderId;
        if (window.activeOrderOpenedAtOrderId == originOrderId)
            window.activeOrderOpenedAtOrderId = result.LocalOrderId;
        // Manual edits recorded under the origin id are dropped and the authoritative total is
        // cleared before the money bindings are refreshed.
        PaymentInvoiceAuthorityController.ForgetExplicitManualInvoiceEdits(window, originOrderId);
        window.authoritativeOrderTotal = null;
        InvoiceMutationsController.RefreshMoneyBindings(window);
        return true;
    }
}
