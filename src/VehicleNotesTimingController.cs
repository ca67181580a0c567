/*
 * Extension methods on MainWindow run the vehicle notes overlay and the check-in timing of the
 * open order, plus a few small shell actions; a separate policy decides whether loaded oil-spec
 * data can be reused. Notes go through one key, built from the selected vehicle and kept in
 * notesVehicleKey, which both loading and saving in localStore use. The opened-at time is stored
 * with the id of the order it belongs to. ShouldShowActiveOrderTiming gates both the elapsed timer
 * and the bound timing properties, so changes to those fields should be followed by
 * UpdateActiveOrderElapsedTimerState.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace MelreVo;

internal static class VehicleNotesTimingController
{
    internal static void CloseInvoiceCustomerInfo(this MainWindow window)
    {
        window.showCustomerInfoOverlay = false;
        ShellPresentationController.RefreshShell(window, true);
    }

    internal static void OpenWebTech(this MainWindow window, string relativeUrl)
    {
        try
        {
            // Trimming both sides leaves exactly one slash at the join, so a base of "x/" and a
            // relative path of "/jobs" become "x/jobs". UseShellExecute hands the address to the
            // operating system's default handler.
            Process.Start(new ProcessStartInfo(window.settings.BaseUrl.TrimEnd('/') + "/" + relativeUrl.TrimStart('/'))
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            // A failure to launch is shown in the footer instead of being thrown to the caller.
            window.FooterRight = ex.Message;
        }
    }

    internal static void ShowCashDrawerSettingsDialog(this MainWindow window)
    {
        CashDrawerController.ShowCashDrawerSettingsDialog(window, "");
    }

    /// <summary>
    /// Keys are chosen in priority order: a positive Id, then the VIN, then the plate. The prefix
    /// keeps the three kinds apart. With no selection, or none of the three present, the key is
    /// empty.
    /// </summary>
    internal static string SelectedVehicleNoteKey(this MainWindow window)
    {
        if (window.selectedVehicle is null)
        {
            return "";
        }

        if (window.selectedVehicle.Id > 0)
        {
            return $"vehicle:{window.selectedVehicle.Id}";
        }

        if (!string.IsNullOrWhiteSpace(window.selectedVehicle.Vin))
        {
            // The VIN goes through the same normalizer as plates.
            return "vin:" + OrderInputPolicy.NormalizePlate(window.selectedVehicle.Vin);
        }

        if (!string.IsNullOrWhiteSpace(window.selectedVehicle.Plate))
        {
            return "plate:" + OrderInputPolicy.NormalizePlate(window.selectedVehicle.Plate);
        }

        return "";
    }

    internal static async Task ShowVehicleNotesOverlayAsync(this MainWindow window)
    {
        // The key is captured once here and reused by later loads and saves, so the notes stay
        // tied to the vehicle that was selected when the overlay opened.
        window.notesVehicleKey = SelectedVehicleNoteKey(window);
        if (string.IsNullOrWhiteSpace(window.notesVehicleKey))
        {
            window.FooterRight = "Notes require a selected vehicle.";
            ShellPresentationController.RefreshShell(window, false);
            return;
        }

        window.NotesOverlayTitle = "Vehicle Notes";
        window.NotesOverlaySubtitle = ProductNavigationPolicy.CompactJoin(new[]
        {
            window.selectedVehicle?.DisplayName ?? "",
            window.selectedVehicle?.Plate ?? "",
            window.selectedVehicle?.Vin ?? "",
        });
        window.NotesEntryText = "";
        window.NotesSelectedDetail = "";
        SeedNoteTemplateCards(window);
        // ConfigureAwait(true) resumes on the captured UI context, so the property changes and
        // RefreshShell below run on the UI thread. The overlay becomes visible only after the
        // cards have loaded.
        await LoadVehicleNoteCardsAsync(window).ConfigureAwait(true);
        window.showNotesOverlay = true;
        ShellPresentationController.RefreshShell(window, true);
    }

    internal static async Task LoadVehicleNoteCardsAsync(this MainWindow window)
    {
        // Clearing first makes each load replace the list instead of appending to it. Each card
        // carries the stored note as its Payload.
        window.VehicleNoteCards.Clear();
        foreach (var note in await window.localStore.LoadVehicleNotesAsync(window.notesVehicleKey, window.lifetime.Token))
        {
            window.VehicleNoteCards.Add(new ActionCard
            {
                Id = "vehicle-note-existing",
                Title = note.CreatedUtc.ToLocalTime().ToString("MM/dd/yyyy h:mm tt"),
                Subtitle = MainWindow.NotePreview(note.Note),
                Meta = "Open",
                Icon = "\uE70B",
                Accent = window.blue,
                Payload = note,
            });
        }

        // An empty result gets one placeholder card, so the list never renders blank.
        if (window.VehicleNoteCards.Count == 0)
        {
            window.VehicleNoteCards.Add(ProductPageController.InfoCard(window, "vehicle-note-empty", "No saved notes", "Add inspection notes for this vehicle.", "Notes", window.slate, "\uE70B"));
        }
    }

    /// <summary>
    /// Rebuilds a fixed list of ten template cards, each with its template text as Payload.
    /// </summary>
    internal static void SeedNoteTemplateCards(this MainWindow window)
    {
        window.NoteTemplateCards.Clear();
        foreach (var template in new[]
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
            "Customer requested follow-up.",
        })
        {
            window.NoteTemplateCards.Add(new ActionCard
            {
                Id = "vehicle-note-template",
                Title = template,
                Subtitle = "",
                Meta = "Add",
                Icon = "\uE70B",
                Accent = window.blue,
                Payload = template,
            });
        }
    }

    internal static void AppendNoteTemplate(this MainWindow window, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Whitespace-only existing text is replaced. Otherwise the template goes on a new line:
        // "Tires ok.  " plus " Battery tested." gives "Tires ok." + newline + "Battery tested.".
        window.NotesEntryText = string.IsNullOrWhiteSpace(window.NotesEntryText)
            ? text.Trim()
            : window.NotesEntryText.TrimEnd() + Environment.NewLine + text.Trim();
    }

    internal static async Task SaveVehicleNoteAsync(this MainWindow window)
    {
        // Whitespace-only entries are rejected before anything reaches the store.
        if (string.IsNullOrWhiteSpace(window.NotesEntryText))
        {
            window.FooterRight = "Enter a note before saving.";
            ShellPresentationController.RefreshShell(window, false);
            return;
        }

        // The entry is cleared only after the store call completes; if it throws, the typed text
        // stays in place.
        await window.localStore.SaveVehicleNoteAsync(window.notesVehicleKey, window.NotesEntryText, window.lifetime.Token);
        window.FooterRight = "Vehicle note saved.";
        window.NotesEntryText = "";
        window.NotesSelectedDetail = "";
        await LoadVehicleNoteCardsAsync(window).ConfigureAwait(true);
        ShellPresentationController.RefreshShell(window, true);
    }

    internal static void CloseVehicleNotesOverlay(this MainWindow window)
    {
        window.showNotesOverlay = false;
        window.NotesEntryText = "";
        window.NotesSelectedDetail = "";
        ShellPresentationController.RefreshShell(window, true);
    }

    /// <summary>
    /// Comparing against activeOrderOpenedAtOrderId keeps a timestamp left over from a different
    /// order from being shown. Quotes, closed orders, order id 0 and hidden invoices also show no
    /// timing.
    /// </summary>
    internal static bool ShouldShowActiveOrderTiming(this MainWindow window)
    {
        return window.showInvoice
            && window.activeOrderId is not null
            && window.activeOrderId.Value != 0
            && window.activeOrderId.Value == window.activeOrderOpenedAtOrderId
            && window.activeOrderOpenedAt is not null
            && !window.activeOrderClosed
            && !window.activeOrderIsQuote;
    }

    /// <summary>
    /// Parsing tries the invariant culture first and then the current culture. AssumeLocal treats
    /// text with no offset as local time.
    /// </summary>
    internal static void SetActiveOrderOpenedAt(this MainWindow window, int orderId, string? value, bool fallbackToCurrentTime)
    {
        DateTimeOffset? parsed = null;
        if (!string.IsNullOrWhiteSpace(value) &&
            (DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.AssumeLocal, out var parsedInvariant) ||
             DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.AssumeLocal, out parsedInvariant)))
        {
            parsed = parsedInvariant;
        }

        // With fallback enabled, an empty or unparsable value starts the clock at the current UTC
        // time.
        if (parsed is null && fallbackToCurrentTime)
        {
            parsed = DateTimeOffset.UtcNow;
        }

        // With no timestamp the owner id is reset to 0, so ShouldShowActiveOrderTiming fails. For
        // example, "abc" with fallback off clears both fields.
        window.activeOrderOpenedAtOrderId = parsed is null ? 0 : orderId;
        window.activeOrderOpenedAt = parsed;
        UpdateActiveOrderElapsedTimerState(window);
    }

    internal static void ClearActiveOrderOpenedAt(this MainWindow window)
    {
        window.activeOrderOpenedAtOrderId = 0;
        window.activeOrderOpenedAt = null;
        UpdateActiveOrderElapsedTimerState(window);
    }

    internal static DateTimeOffset ActiveOrderOpenedAtForDisplay(this MainWindow window)
    {
        // A missing timestamp displays as the current time, converted into the store's time zone.
        var value = window.activeOrderOpenedAt ?? DateTimeOffset.UtcNow;
        return TimeZoneInfo.ConvertTime(value, MainWindow.ResolveStoreTimeZone(window.currentLocationTimezone));
    }

    internal static void UpdateActiveOrderElapsedTimerState(this MainWindow window)
    {
        RefreshActiveOrderTimingBindings(window);

        // The timer runs only while timing is shown and the window is both visible and active; in
        // every other case it is stopped.
        if (ShouldShowActiveOrderTiming(window) && window.IsVisible && window.IsActive)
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
        // The timer is stopped when timing is hidden, but all four change notifications are raised
        // either way, so bindings always re-read their values.
        if (!ShouldShowActiveOrderTiming(window))
        {
            window.activeOrderElapsedTimer.Stop();
        }
        window.OnPropertyChanged(nameof(MainWindow.ActiveOpenOrderTimingVisibility));
        window.OnPropertyChanged(nameof(MainWindow.ActiveOrderCheckInTimeText));
        window.OnPropertyChanged(nameof(MainWindow.ActiveOrderCheckInDateText));
        window.OnPropertyChanged(nameof(MainWindow.ActiveOrderElapsedText));
    }

    internal static string FormatClosedOrderTimePrimary(string? value)
    {
        if (TryParseDisplayDateTime(value, out var parsed))
        {
            return parsed.ToString("h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
        }

        // Unparsable text is shown trimmed as it is, and null or blank text becomes "Not
        // recorded".
        return string.IsNullOrWhiteSpace(value) ? "Not recorded" : value.Trim();
    }

    internal static string FormatClosedOrderTimeSecondary(string? value)
    {
        return TryParseDisplayDateTime(value, out var parsed)
            ? parsed.ToString("M/d/yyyy", System.Globalization.CultureInfo.CurrentCulture)
            : "";
    }

    /// <summary>
    /// Unlike SetActiveOrderOpenedAt, this tries the current culture first and the invariant
    /// culture second. Null or blank input fails both and returns false.
    /// </summary>
    internal static bool TryParseDisplayDateTime(string? value, out DateTime parsed)
    {
        return DateTime.TryParse(value, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AssumeLocal, out parsed)
            || DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out parsed);
    }
}

public static class VehicleOilSpecContextPolicy
{
    /// <summary>
    /// Reuse requires a positive selected id, loaded data for that same vehicle, no load pending
    /// (loadingVehicleId 0), no fetch in progress and non-empty results. Selected 5, loaded 5,
    /// loading 0, 4.5 quarts and 2 viscosities gives true; loaded 3 gives false.
    /// </summary>
    public static bool CanReuse(int selectedVehicleId, int loadedVehicleId, int loadingVehicleId, bool isFetching, decimal capacityQuarts, int matchedViscosityCount)
    {
        return selectedVehicleId > 0
            && loadedVehicleId == selectedVehicleId
            && loadingVehicleId == 0
            && !isFetching
            && capacityQuarts > 0
            && matchedViscosityCount > 0;
    }
}
