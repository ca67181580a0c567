/*
 * Keeps the state behind a shift ledger screen: loading a period's time-clock entries and the
 * technician roster, choosing which rows to show, and building manager clock and
 * timecard-correction requests. LoadAsync starts the shift and roster requests together, fills
 * loadedRows and Technicians, and uses a generation counter so only the newest load writes
 * results. RebuildVisibleRows projects loadedRows into Rows in one of three layouts, chosen by the
 * completed-shifts toggle and whether the roster loaded. The correction editor is filled by
 * OpenCorrectionEditor, validated by CreateCorrectionRequest and reset by CloseCorrectionEditor.
 * Busy and saving flags change only through the public setters, which the caller drives while a
 * request is sent.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace MelreVo;

public sealed class ShiftsWorkflow : ObservableViewModel
{
    /// <summary>
    /// Incremented by each LoadAsync call; every continuation compares the value it captured, so an
    /// older load that finishes late returns without touching state.
    /// </summary>
    private long requestGeneration;
    private string currentRange = "current_week";
    private string statusText = "Choose a period to review employee shifts.";
    private string summaryText = "No shift data loaded.";
    private bool isLoading;
    private bool entriesTruncated;
    private bool showingCompletedShifts;
    /// <summary>
    /// Every entry from the last shift fetch, open and completed alike; Rows is always rebuilt from
    /// this list, so toggling views needs no refetch.
    /// </summary>
    private readonly List<ShiftLedgerRow> loadedRows = [];
    /// <summary>
    /// True only once the roster request succeeded for the current load; it selects the Current
    /// Team layout and the empty-state wording.
    /// </summary>
    private bool rosterAvailable;
    /// <summary>
    /// Sum of Hours over completed entries only, with negative values clamped to zero; shown in the
    /// completed-view summary.
    /// </summary>
    private decimal completedHours;
    private bool managementBusy;
    private string managementMessage = "";
    private bool editorOpen;
    private bool correctionSaving;
    private ShiftLedgerRow? editingRow;
    private DateTime? correctionClockInDate;
    private DateTime? correctionClockOutDate;
    private string correctionClockInTime = "";
    private string correctionClockOutTime = "";
    private string correctionReason = "";
    private string correctionMessage = "";
    /// <summary>
    /// From defaults to the first of the current month and To to today, so an untouched custom
    /// range passes ValidateCustomRange.
    /// </summary>
    private DateTime? customFromDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime? customToDate = DateTime.Today;
    /// <summary>
    /// Accepts both 12-hour times with AM/PM and 24-hour times, parsed with the invariant culture,
    /// so "8:15 AM" and "17:30" both work.
    /// </summary>
    private static readonly string[] TimeInputFormats =
    [
        "h:mm tt", "hh:mm tt", "h:mm:ss tt", "hh:mm:ss tt",
        "H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss"
    ];

    public ObservableCollection<ShiftLedgerRow> Rows { get; } = [];
    public ObservableCollection<ReportRangeOption> Periods { get; } = [];
    public ObservableCollection<WorkforceUserSummary> Technicians { get; } = [];
    public string CurrentRange => currentRange;

    /// <summary>
    /// Custom ranges are limited to the current calendar year up to today; both bounds are
    /// recomputed on every read.
    /// </summary>
    public DateTime CustomRangeMinimum => new(DateTime.Today.Year, 1, 1);
    public DateTime CustomRangeMaximum => DateTime.Today;

    public DateTime? CustomFromDate
    {
        get => customFromDate;
        // Stores only the date part so ValidateCustomRange compares whole days.
        set => SetProperty(ref customFromDate, value?.Date);
    }

    public DateTime? CustomToDate
    {
        get => customToDate;
        set => SetProperty(ref customToDate, value?.Date);
    }
    public string StatusText { get => statusText; private set => SetProperty(ref statusText, value); }
    public string SummaryText { get => summaryText; private set => SetProperty(ref summaryText, value); }
    public bool IsLoading
    {
        get => isLoading;
        private set
        {
            if (SetProperty(ref isLoading, value))
                OnPropertyChanged(nameof(LoadingVisibility));
        }
    }
    public Visibility LoadingVisibility => IsLoading ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Nothing raises this automatically when Rows changes, so LoadAsync and RebuildVisibleRows
    /// raise it explicitly after changing rows or loading state.
    /// </summary>
    public Visibility EmptyVisibility => !IsLoading && Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public bool EntriesTruncated
    {
        get => entriesTruncated;
        private set
        {
            if (SetProperty(ref entriesTruncated, value))
                OnPropertyChanged(nameof(TruncationVisibility));
        }
    }

    /// <summary>
    /// The banner shows only in the completed view; ToggleCompletedShifts raises this because it
    /// depends on both flags.
    /// </summary>
    public Visibility TruncationVisibility => EntriesTruncated && ShowingCompletedShifts
        ? Visibility.Visible
        : Visibility.Collapsed;

    public bool ShowingCompletedShifts => showingCompletedShifts;
    public string ShiftViewToggleText => ShowingCompletedShifts ? "Current Team" : "Completed Shifts";

    /// <summary>
    /// Three cases: completed view, current team with a loaded roster, and current team whose
    /// roster failed.
    /// </summary>
    public string EmptyStateTitle => ShowingCompletedShifts
        ? "No completed shifts in this period"
        : rosterAvailable ? "No active technicians available" : "Current team unavailable";

    public string EmptyStateDescription => ShowingCompletedShifts
        ? "Completed clock-in and clock-out records for the selected period will appear here."
        : rosterAvailable
            ? "Active technicians will appear here even before their first clock-in."
            : "Refresh when the active technician roster is available.";

    public bool ManagementBusy
    {
        get => managementBusy;
        private set
        {
            if (SetProperty(ref managementBusy, value))
                RefreshManagementPresentation();
        }
    }

    public string ManagementMessage
    {
        get => managementMessage;
        private set
        {
            if (SetProperty(ref managementMessage, value))
                OnPropertyChanged(nameof(ManagementMessageVisibility));
        }
    }

    /// <summary>
    /// Manager buttons are disabled while a clock action runs, which the caller marks with
    /// SetManagementBusy.
    /// </summary>
    public bool CanUseManagerActions => !ManagementBusy;
    public Visibility ManagementMessageVisibility =>
        string.IsNullOrWhiteSpace(ManagementMessage) ? Visibility.Collapsed : Visibility.Visible;

    public bool EditorOpen
    {
        get => editorOpen;
        private set
        {
            if (SetProperty(ref editorOpen, value))
                OnPropertyChanged(nameof(EditorVisibility));
        }
    }

    public Visibility EditorVisibility => EditorOpen ? Visibility.Visible : Visibility.Collapsed;

    public bool CorrectionSaving
    {
        get => correctionSaving;
        private set
        {
            if (SetProperty(ref correctionSaving, value))
            {
                OnPropertyChanged(nameof(CorrectionActionText));
                OnPropertyChanged(nameof(CanSaveCorrection));
            }
        }
    }

    /// <summary>
    /// Changing the row also refreshes the title, subtitle and clock-out hint, which are all
    /// derived from it.
    /// </summary>
    public ShiftLedgerRow? EditingRow
    {
        get => editingRow;
        private set
        {
            if (SetProperty(ref editingRow, value))
                RefreshCorrectionPresentation();
        }
    }

    public DateTime? CorrectionClockInDate
    {
        get => correctionClockInDate;
        set => SetProperty(ref correctionClockInDate, value);
    }

    public DateTime? CorrectionClockOutDate
    {
        get => correctionClockOutDate;
        set => SetProperty(ref correctionClockOutDate, value);
    }

    public string CorrectionClockInTime
    {
        get => correctionClockInTime;
        set => SetProperty(ref correctionClockInTime, value);
    }

    public string CorrectionClockOutTime
    {
        get => correctionClockOutTime;
        set => SetProperty(ref correctionClockOutTime, value);
    }

    public string CorrectionReason
    {
        get => correctionReason;
        set => SetProperty(ref correctionReason, value);
    }

    public string CorrectionMessage
    {
        get => correctionMessage;
        private set
        {
            if (SetProperty(ref correctionMessage, value))
                OnPropertyChanged(nameof(CorrectionMessageVisibility));
        }
    }

    public Visibility CorrectionMessageVisibility =>
        string.IsNullOrWhiteSpace(CorrectionMessage) ? Visibility.Collapsed : Visibility.Visible;

    public string CorrectionTitle =>
        EditingRow is null
            ? "Correct technician times"
            : $"Correct times for {EditingRow.Name}";

    /// <summary>
    /// An open shift (IsClockedIn) gets the note that clock-out may stay blank; a completed one
    /// shows its date and duration.
    /// </summary>
    public string CorrectionSubtitle
    {
        get
        {
            if (EditingRow is null)
                return "Update a technician timecard. Every correction is recorded in the audit history.";
            return EditingRow.IsClockedIn
                ? $"Open shift started {EditingRow.ClockedInDate}. Leave clock-out blank to keep it open."
                : $"Recorded shift: {EditingRow.ClockedInDate} · {EditingRow.Duration}.";
        }
    }

    public string CorrectionClockOutHint =>
        EditingRow?.IsClockedIn == true
            ? "Optional for an open shift — leave both clock-out fields blank to keep it open."
            : "Required for a completed shift.";

    public string CorrectionActionText => CorrectionSaving ? "Saving…" : "Save Corrected Times";
    public bool CanSaveCorrection => !CorrectionSaving;

    /// <summary>
    /// Loads a period: validates a custom range, resets all loaded state, starts the shift and
    /// roster requests together, then fills rows. A roster failure only disables manager controls
    /// and shows open rows read-only; a shift failure replaces the status with the error.
    /// </summary>
    public async Task LoadAsync(
        ITechApiClient api,
        string range,
        CancellationToken cancellationToken,
        DateTime? customFrom = null,
        DateTime? customTo = null)
    {
        // Captured before any await; compared after each await below.
        var generation = Interlocked.Increment(ref requestGeneration);
        currentRange = NormalizeRange(range);
        RefreshPeriods();
        // customFrom and customTo overwrite the stored dates only when given, so a null keeps
        // whatever the date pickers already hold.
        if (currentRange == "custom")
        {
            if (customFrom is not null)
                CustomFromDate = customFrom;
            if (customTo is not null)
                CustomToDate = customTo;

            // An invalid custom range returns before anything is cleared, so the rows from the
            // previous load stay on screen and only the messages and the loading state change.
            if (!ValidateCustomRange(out var rangeError))
            {
                StatusText = "Choose a valid From / To range";
                SummaryText = rangeError;
                ManagementMessage = rangeError;
                IsLoading = false;
                OnPropertyChanged(nameof(EmptyVisibility));
                return;
            }
        }

        // Closes the editor first, since its EditingRow belongs to the data about to be cleared.
        CloseCorrectionEditor();
        Rows.Clear();
        loadedRows.Clear();
        Technicians.Clear();
        rosterAvailable = false;
        completedHours = 0;
        EntriesTruncated = false;
        ManagementMessage = "";
        StatusText = $"Loading {ActiveRangeLabel().ToLowerInvariant()} shifts…";
        SummaryText = "Reading the store time clock.";
        IsLoading = true;
        OnPropertyChanged(nameof(EmptyVisibility));
        // Both requests start before either is awaited, so they run at the same time; the shift
        // result is awaited first.
        var shiftTask = api.GetDailyStatisticsAsync(
            cancellationToken,
            currentRange,
            currentRange == "custom" ? CustomFromDate : null,
            currentRange == "custom" ? CustomToDate : null);
        var rosterTask = api.GetOwnerWorkforceAsync(cancellationToken);
        try
        {
            var usage = await shiftTask;
            if (generation != Interlocked.Read(ref requestGeneration)) return;

            // A null TimeClockEntries list is treated as empty.
            foreach (var entry in usage.TimeClockEntries ?? [])
            {
                var row = ShiftLedgerPresentation.CreateRow(entry);
                loadedRows.Add(row);
                if (!row.IsClockedIn)
                    completedHours += Math.Max(0, entry.Hours);
            }

            // The API's truncation flag is kept but only shown in the completed view.
            EntriesTruncated = usage.TimeClockEntriesTruncated;

            // Roster failures are handled here so the shift rows still appear; an
            // OperationCanceledException skips this handler and reaches the outer catch.
            try
            {
                var roster = await rosterTask;
                if (generation != Interlocked.Read(ref requestGeneration)) return;
                // Only active users with CanManage and role "Tech" (any case) are kept, sorted by
                // name ignoring case under the current culture.
                foreach (var technician in roster
                             .Where(user => user.IsActive && user.CanManage &&
                                            string.Equals(user.Role, "Tech", StringComparison.OrdinalIgnoreCase))
                             .OrderBy(user => user.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    Technicians.Add(technician);
                }

                rosterAvailable = true;
                RebuildVisibleRows();
                if (Technicians.Count == 0)
                    ManagementMessage = "No active technicians are available for manager clock actions.";
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                ManagementMessage = $"Technician clock controls are unavailable: {exception.Message}";
                RebuildVisibleRows();
            }
        }
        catch (Exception exception)
        {
            // Awaits the roster request and discards its result or exception, so a fault there is
            // observed before this error is reported.
            try { _ = await rosterTask; } catch { }

            if (generation != Interlocked.Read(ref requestGeneration)) return;
            StatusText = "Shifts unavailable";
            SummaryText = exception.Message;
        }
        finally
        {
            // Only the current generation clears loading, so a newer load still running keeps its
            // spinner.
            if (generation == Interlocked.Read(ref requestGeneration))
            {
                IsLoading = false;
                OnPropertyChanged(nameof(EmptyVisibility));
            }
        }
    }

    /// <summary>
    /// Flips between the current-team and completed views and rebuilds Rows from loadedRows without
    /// a new request.
    /// </summary>
    public void ToggleCompletedShifts()
    {
        showingCompletedShifts = !showingCompletedShifts;
        OnPropertyChanged(nameof(ShowingCompletedShifts));
        OnPropertyChanged(nameof(ShiftViewToggleText));
        OnPropertyChanged(nameof(EmptyStateTitle));
        OnPropertyChanged(nameof(EmptyStateDescription));
        OnPropertyChanged(nameof(TruncationVisibility));
        RebuildVisibleRows();
    }

    /// <summary>
    /// Checks, in order, busy state, technician row, visible action and current roster membership;
    /// on any failure it returns null with the reason in error. The mode comes from the roster's
    /// ClockStatus, not the row.
    /// </summary>
    public EmployeeTimeClockManagementRequest? CreateRowTechnicianRequest(ShiftLedgerRow row, out string error)
    {
        error = "";
        if (ManagementBusy) { error = "A technician clock action is already running."; return null; }
        if (!row.IsTechnician) { error = "Manager clock actions are available for technicians only."; return null; }
        if (!row.ShowManagerClockAction)
        {
            error = "That row does not have a current technician clock action.";
            return null;
        }

        var technician = Technicians.FirstOrDefault(user => user.UserId == row.UserId);
        if (technician is null)
        {
            error = "That technician is not active in this store. Refresh the shifts and try again.";
            return null;
        }

        return new EmployeeTimeClockManagementRequest(
            IsTechnicianClockedIn(technician) ? "clock_out" : "clock_in", technician.UserId);
    }

    /// <summary>
    /// Checks in order: both dates present, From not before January 1 of this year, To not after
    /// today, From not after To; the first failure sets error.
    /// </summary>
    public bool ValidateCustomRange(out string error)
    {
        error = "";
        if (CustomFromDate is null || CustomToDate is null)
        {
            error = "Choose both From and To dates.";
            return false;
        }

        if (CustomFromDate.Value.Date < CustomRangeMinimum)
        {
            error = $"From cannot be earlier than {CustomRangeMinimum:d}.";
            return false;
        }

        if (CustomToDate.Value.Date > CustomRangeMaximum)
        {
            error = "To cannot be later than today.";
            return false;
        }

        if (CustomFromDate.Value.Date > CustomToDate.Value.Date)
        {
            error = "From cannot be later than To.";
            return false;
        }

        return true;
    }

    public void SetManagementBusy(bool value) => ManagementBusy = value;
    /// <summary>
    /// Null becomes empty and whitespace is trimmed, so a blank message hides the banner.
    /// </summary>
    public void SetManagementMessage(string message) => ManagementMessage = (message ?? "").Trim();

    /// <summary>
    /// Fills the editor from the row's raw timestamps, which must be in "yyyy-MM-dd HH:mm:ss"; a
    /// blank ClockOutAt means an open shift. Failures go to ManagementMessage because the editor is
    /// not open yet.
    /// </summary>
    public bool OpenCorrectionEditor(ShiftLedgerRow row)
    {
        if (!row.CanEditTimes)
        {
            ManagementMessage = "Only technician timecards with an authoritative clock-in can be corrected.";
            return false;
        }

        if (!TryParseCanonical(row.ClockInAt, out var clockInAt))
        {
            ManagementMessage = "This timecard does not contain valid raw timestamps. Refresh the shifts before correcting it.";
            return false;
        }

        DateTime? clockOutAt = null;
        if (!string.IsNullOrWhiteSpace(row.ClockOutAt))
        {
            if (!TryParseCanonical(row.ClockOutAt, out var parsedClockOut))
            {
                ManagementMessage = "This timecard does not contain a valid raw clock-out. Refresh the shifts before correcting it.";
                return false;
            }
            clockOutAt = parsedClockOut;
        }

        EditingRow = row;
        CorrectionClockInDate = clockInAt.Date;
        CorrectionClockOutDate = clockOutAt?.Date;
        // Formatted as "h:mm tt" so TimeInputFormats can read it back; seconds are dropped, so a
        // 08:15:42 clock-in shows as "8:15 AM".
        CorrectionClockInTime = clockInAt.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
        CorrectionClockOutTime = clockOutAt?.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        CorrectionReason = "";
        CorrectionMessage = "";
        CorrectionSaving = false;
        EditorOpen = true;
        return true;
    }

    /// <summary>
    /// Resets every editor field; LoadAsync also calls this before clearing rows.
    /// </summary>
    public void CloseCorrectionEditor()
    {
        EditorOpen = false;
        CorrectionSaving = false;
        EditingRow = null;
        CorrectionClockInDate = null;
        CorrectionClockOutDate = null;
        CorrectionClockInTime = "";
        CorrectionClockOutTime = "";
        CorrectionReason = "";
        CorrectionMessage = "";
    }

    public void SetCorrectionSaving(bool value) => CorrectionSaving = value;
    public void SetCorrectionMessage(string message) => CorrectionMessage = (message ?? "").Trim();

    /// <summary>
    /// Validates the editor fields and builds a "correct" request, or returns null with the first
    /// problem in error. The checks run in order: editable row, not already saving, clock-in,
    /// clock-out pairing, duration, future limit, reason.
    /// </summary>
    public EmployeeTimeClockManagementRequest? CreateCorrectionRequest(out string error)
    {
        error = "";
        if (EditingRow is null || !EditingRow.CanEditTimes)
        {
            error = "Choose a technician timecard to correct.";
            return null;
        }
        if (CorrectionSaving)
        {
            error = "This correction is already being saved.";
            return null;
        }

        if (CorrectionClockInDate is null)
        {
            error = "Choose the clock-in date.";
            return null;
        }
        if (!TryCombineDateAndTime(CorrectionClockInDate.Value, CorrectionClockInTime, out var clockInAt))
        {
            error = "Enter a valid clock-in time, such as 8:15 AM.";
            return null;
        }

        // Date and time for clock-out must be given together or both left blank.
        var clockOutHasDate = CorrectionClockOutDate is not null;
        var clockOutHasTime = !string.IsNullOrWhiteSpace(CorrectionClockOutTime);
        if (clockOutHasDate != clockOutHasTime)
        {
            error = "Choose both the clock-out date and time, or leave both blank to keep an open shift open.";
            return null;
        }
        // A completed shift cannot be reopened by blanking its clock-out.
        if (!EditingRow.IsClockedIn && !clockOutHasDate)
        {
            error = "Completed shifts require a clock-out date and time.";
            return null;
        }

        DateTime? clockOutAt = null;
        if (clockOutHasDate)
        {
            if (!TryCombineDateAndTime(CorrectionClockOutDate!.Value, CorrectionClockOutTime, out var parsedClockOut))
            {
                error = "Enter a valid clock-out time, such as 5:30 PM.";
                return null;
            }
            clockOutAt = parsedClockOut;
            // Clock-in 8:00 AM and clock-out 5:30 PM on the same date gives 9.5 hours and passes;
            // clock-out 7:00 AM on that date is negative and fails, so an overnight shift needs
            // the next day as its clock-out date.
            var duration = clockOutAt.Value - clockInAt;
            if (duration <= TimeSpan.Zero || duration > TimeSpan.FromHours(24))
            {
                error = "Clock-out must be after clock-in and the shift cannot exceed 24 hours.";
                return null;
            }
        }
        // Compared with local time; when clockOutAt is null the lifted comparison is false, so an
        // open shift checks only clock-in.
        if (clockInAt > DateTime.Now.AddMinutes(5) || clockOutAt > DateTime.Now.AddMinutes(5))
        {
            error = "Corrected times cannot be more than five minutes in the future.";
            return null;
        }

        var reason = (CorrectionReason ?? "").Trim();
        if (reason.Length == 0)
        {
            error = "Enter a reason for this timecard correction.";
            return null;
        }

        // New times are sent in the canonical format, with an empty clock-out for an open shift,
        // alongside the row's original raw ClockInAt and ClockOutAt values.
        return new EmployeeTimeClockManagementRequest(
            "correct",
            EditingRow.UserId,
            EditingRow.Id,
            clockInAt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            clockOutAt?.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? "",
            EditingRow.ClockInAt,
            EditingRow.ClockOutAt,
            reason);
    }
    /// <summary>
    /// Clocked in means ClockStatus, trimmed, starts with "Clocked in" in any case; a null status
    /// counts as not clocked in.
    /// </summary>
    private static bool IsTechnicianClockedIn(WorkforceUserSummary technician) =>
        (technician.ClockStatus ?? "").Trim().StartsWith("Clocked in", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the exact "yyyy-MM-dd HH:mm:ss" form parses; any other layout fails.
    /// </summary>
    private static bool TryParseCanonical(string? value, out DateTime result) =>
        DateTime.TryParseExact(
            (value ?? "").Trim(),
            "yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out result);

    /// <summary>
    /// Parses the text as a time alone and adds only its time of day to the date's midnight; for
    /// example, a date with "5:30 PM" becomes that date at 17:30. Blank text fails.
    /// </summary>
    private static bool TryCombineDateAndTime(DateTime date, string? value, out DateTime result)
    {
        if (DateTime.TryParseExact(
                (value ?? "").Trim(), TimeInputFormats, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var parsedTime))
        {
            result = date.Date.Add(parsedTime.TimeOfDay);
            return true;
        }
        result = default;
        return false;
    }

    private void RefreshManagementPresentation()
    {
        OnPropertyChanged(nameof(CanUseManagerActions));
    }

    private void RefreshCorrectionPresentation()
    {
        OnPropertyChanged(nameof(CorrectionTitle));
        OnPropertyChanged(nameof(CorrectionSubtitle));
        OnPropertyChanged(nameof(CorrectionClockOutHint));
    }

    /// <summary>
    /// Rebuilds Rows from loadedRows in one of three layouts, then refreshes the summary and
    /// empty-state properties.
    /// </summary>
    private void RebuildVisibleRows()
    {
        Rows.Clear();
        if (ShowingCompletedShifts)
        {
            // Completed view: every finished entry, with its manager action removed.
            foreach (var row in loadedRows.Where(row => !row.IsClockedIn)) Rows.Add(WithoutManagerAction(row));
        }
        else if (rosterAvailable)
        {
            // Current team view: one row per technician. A technician whose roster status is
            // clocked in gets the newest open entry (highest Id) with a Clock Out action;
            // otherwise a roster-based row is built, told whether that technician has any
            // completed entry.
            var rosterIds = Technicians.Select(user => user.UserId).ToHashSet();
            foreach (var technician in Technicians)
            {
                var open = IsTechnicianClockedIn(technician)
                    ? loadedRows.Where(row => row.UserId == technician.UserId && row.IsClockedIn)
                        .OrderByDescending(row => row.Id).FirstOrDefault()
                    : null;
                if (open is not null)
                {
                    Rows.Add(open with
                    {
                        ShowManagerClockAction = true,
                        ManagerClockActionMode = "clock_out",
                        ManagerClockActionText = "Clock Out"
                    });
                }
                else
                {
                    Rows.Add(ShiftLedgerPresentation.CreateCurrentTechnicianRow(
                        technician,
                        loadedRows.Any(row => row.UserId == technician.UserId && !row.IsClockedIn)));
                }
            }

            // Open entries for users not in the roster are still listed, read-only.
            foreach (var orphan in loadedRows.Where(row => row.IsClockedIn && !rosterIds.Contains(row.UserId)))
                Rows.Add(WithoutManagerAction(orphan));
        }
        else
        {
            // Roster unavailable: open entries only, all read-only.
            foreach (var row in loadedRows.Where(row => row.IsClockedIn))
                Rows.Add(WithoutManagerAction(row));
        }

        RefreshViewSummary();
        OnPropertyChanged(nameof(EmptyStateTitle));
        OnPropertyChanged(nameof(EmptyStateDescription));
        OnPropertyChanged(nameof(EmptyVisibility));
    }

    /// <summary>
    /// The completed view reports record count and total hours; the current-team view reports
    /// clocked-in counts from the roster and omits the range label.
    /// </summary>
    private void RefreshViewSummary()
    {
        if (ShowingCompletedShifts)
        {
            StatusText = $"{ActiveRangeLabel()} · {Rows.Count:N0} completed shift record(s)";
            SummaryText = ShiftLedgerPresentation.FormatDuration(completedHours) + " recorded";
            return;
        }
        if (!rosterAvailable)
        {
            StatusText = $"{ActiveRangeLabel()} · Current team status unavailable";
            SummaryText = $"{Rows.Count:N0} open record(s) shown read-only";
            return;
        }
        var inCount = Technicians.Count(IsTechnicianClockedIn);
        StatusText = $"Current Team · {Technicians.Count:N0} active technician(s)";
        SummaryText = $"{inCount:N0} clocked in · {Technicians.Count - inCount:N0} not clocked in";
    }

    /// <summary>
    /// Returns a copy with the action cleared, leaving the loadedRows entry unchanged.
    /// </summary>
    private static ShiftLedgerRow WithoutManagerAction(ShiftLedgerRow row) => row with
    {
        ShowManagerClockAction = false,
        ManagerClockActionMode = "",
        ManagerClockActionText = ""
    };

    /// <summary>
    /// A custom range with both dates is shown as the two dates in short date form; otherwise the
    /// preset label is used.
    /// </summary>
    private string ActiveRangeLabel()
    {
        if (currentRange == "custom" && CustomFromDate is not null && CustomToDate is not null)
            return $"{CustomFromDate.Value:d} – {CustomToDate.Value:d}";

        return RangeLabel(currentRange);
    }

    /// <summary>
    /// Only the four presets are listed; when the range is "custom", none of them is marked
    /// selected.
    /// </summary>
    private void RefreshPeriods()
    {
        Periods.Clear();
        foreach (var range in new[] { "today", "current_week", "last_week", "current_month" })
            Periods.Add(new ReportRangeOption(range, RangeLabel(range),
                string.Equals(range, currentRange, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Trims and lowercases the input; "month" is an alias for current_month, and null, empty or
    /// unknown values become current_week.
    /// </summary>
    public static string NormalizeRange(string? range) => (range ?? "").Trim().ToLowerInvariant() switch
    {
        "today" => "today",
        "last_week" => "last_week",
        "current_month" or "month" => "current_month",
        "custom" => "custom",
        _ => "current_week"
    };

    /// <summary>
    /// Normalizes first, so aliases and unknown values get the same label as their normalized
    /// range.
    /// </summary>
    public static string RangeLabel(string? range) => NormalizeRange(range) switch
    {
        "today" => "Today",
        "last_week" => "Last Week",
        "current_month" => "This Month",
        "custom" => "From / To",
        _ => "This Week"
    };
}
