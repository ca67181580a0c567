/*
 * Builds the card lists shown in the time clock workspace and calls the time clock API to load
 * status or to clock in or out. CurrentStatus holds the last status read or returned. Loads and
 * status rendering set it, and the unavailable state clears it. ToggleAsync reads it to choose
 * between clock-out and clock-in, or to load first when nothing is known.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MelreVo;

/// <summary>
/// Keeps the native Technician shell aligned with the BrimeVan Time Clock API.
/// </summary>
public sealed record TimeClockWorkspaceState(
    IReadOnlyList<ActionCard> Cards,
    string FooterMessage = "");

public sealed class TimeClockWorkflow
{
    public TimeClockStatus? CurrentStatus { get; set; }

    /// <summary>
    /// Static and independent of CurrentStatus, so it can be shown before any status exists.
    /// </summary>
    public static TimeClockWorkspaceState CreateLoadingState(Brush blue) =>
        new(
        [
            Card("clock-loading", "Checking shift status", "Reading the current store time clock.", "Please wait", blue, "\uE895")
        ]);

    public TimeClockWorkspaceState CreateStatusState(
        TimeClockStatus status,
        Brush green,
        Brush blue,
        Brush orange,
        Brush slate)
    {
        // Stored so that a later ToggleAsync acts on the same state the cards display.
        CurrentStatus = status;
        var clockedInAt = "";
        // The value is parsed with invariant culture and treated as local time when no offset is
        // given. If it is blank or unparsable, the subtitle ends right after "Started".
        if (!string.IsNullOrWhiteSpace(status.ClockInAt) &&
            DateTime.TryParse(status.ClockInAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal, out var local))
            clockedInAt = local.ToString("dddd, MMM d · h:mm tt", System.Globalization.CultureInfo.CurrentCulture);

        return new TimeClockWorkspaceState(
        [
            Card(
                "clock-status",
                status.IsClockedIn ? "Currently Clocked In" : "Currently Clocked Out",
                status.IsClockedIn ? $"Started {clockedInAt}" : "Start your shift when you are ready for the lane.",
                status.IsClockedIn ? "Active shift" : "No active shift",
                status.IsClockedIn ? green : slate,
                "\uE916"),
            Card(
                "clock-hours",
                "Hours Today",
                $"{status.TodayHours.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture)} hours",
                status.IsClockedIn ? $"Current shift {status.CurrentShiftHours:0.00} h" : "Completed and current shifts",
                blue,
                "\uE9D2"),
            Card(
                "clock-toggle",
                status.IsClockedIn ? "Clock Out" : "Clock In",
                status.IsClockedIn ? "End the current shift at this store." : "Start a new shift at this store.",
                status.IsClockedIn ? "End shift" : "Start shift",
                status.IsClockedIn ? orange : green,
                "\uE916")
        ], status.Message);
    }

    public TimeClockWorkspaceState CreateUnavailableState(Exception exception, Brush orange, Brush blue)
    {
        // Cleared so that the next ToggleAsync reloads status instead of sending a clock-in or
        // clock-out based on stale data.
        CurrentStatus = null;
        return new TimeClockWorkspaceState(
        [
            Card("clock-unavailable", "Time clock unavailable", exception.Message, "Connect and retry", orange, "\uE783"),
            Card("clock", "Retry", "Reload your live time-clock status.", "Time clock", blue, "\uE72C")
        ]);
    }

    public async Task<TimeClockStatus> LoadAsync(ITechApiClient api, System.Threading.CancellationToken cancellationToken)
    {
        CurrentStatus = await api.GetTimeClockStatusAsync(cancellationToken);
        return CurrentStatus;
    }

    public async Task<TimeClockStatus> ToggleAsync(ITechApiClient api, System.Threading.CancellationToken cancellationToken)
    {
        // With no known status, only a load happens and no clock change is sent; the caller has to
        // toggle again.
        if (CurrentStatus is null)
            return await LoadAsync(api, cancellationToken);

        // The API's returned status replaces the stored one. If the call throws, CurrentStatus
        // keeps its previous value.
        CurrentStatus = CurrentStatus.IsClockedIn
            ? await api.ClockOutAsync(cancellationToken)
            : await api.ClockInAsync(cancellationToken);
        return CurrentStatus;
    }

    /// <summary>
    /// Builds an ActionCard from the given values.
    /// </summary>
    private static ActionCard Card(string id, string title, string subtitle, string meta, Brush accent, string icon) =>
        new() { Id = id, Title = title, Subtitle = subtitle, Meta = meta, Accent = accent, Icon = icon };
}
