/*
 * Supplies canned, in-memory answers for the tech API client interface so the app can run sign-in,
 * device registration, time clock, shift, workforce, sync and reporting screens without a server.
 * Most methods ignore their arguments and return completed tasks built from fixed values. A little
 * state carries between calls: LoginAsync sets isAuthenticated, and ClockInAsync and ClockOutAsync
 * flip isClockedIn, which GetTimeClockStatusAsync reads back. When IsUiTest is on, sign-in accepts
 * only one fixed credential pair and folds uiTestRunId into the session token. Every store-shift
 * result starts from MockStoreShift, and the open and close calls override a few fields with
 * with-expressions.
 */
namespace MelreVo;

public sealed partial class MockTechApiClient : ITechApiClient
{
    /// <summary>
    /// In UI test mode the username is compared ignoring case and the password exactly, against
    /// fixed test values; outside UI test mode any credentials succeed. A rejected UI-test sign-in
    /// still reports the test business and location names, but leaves the token, user and role
    /// empty.
    /// </summary>
    public Task<LoginResult> LoginAsync(string username, string password, CancellationToken cancellationToken)
    {
        if (IsUiTest &&
            (!username.Equals("tech1", StringComparison.OrdinalIgnoreCase) || password != "tech1"))
        {
            return Task.FromResult(new LoginResult(
                false,
                "",
                "",
                "",
                TestBusinessName,
                TestLocationName,
                "The UI test username or password is incorrect."));
        }

        // Reached only on success; a rejected UI-test sign-in returns above and leaves the flag as
        // it was.
        isAuthenticated = true;
        // The token is "mock-" plus the run id in UI test mode, or "mock-demo" otherwise, so
        // separate test runs get distinct tokens. A blank or null username falls back to the test
        // username. The remaining positional arguments are fixed location and settings values.
        return Task.FromResult(new LoginResult(
            true,
            $"mock-{(IsUiTest ? uiTestRunId : "demo")}",
            string.IsNullOrWhiteSpace(username) ? "tech1" : username,
            "tech",
            TestBusinessName,
            TestLocationName,
            IsUiTest ? "Isolated UI automation sign-in complete." : "Demo login",
            false,
            "",
            0L,
            true,
            false,
            false,
            false,
            false,
            false,
            "",
            "",
            "",
            101,
            false,
            "MI",
            false,
            "America/Detroit",
            "",
            false,
            "100 Automation Way",
            "",
            "Detroit",
            "48201",
            "313-555-0100",
            2,
            false,
            true,
            false,
            "",
            "exact",
            "auto",
            "",
            "",
            null,
            "untracked",
            false,
            false,
            null,
            "",
            "",
            "after_tax",
            "standard",
            null,
            true));
    }

    /// <summary>
    /// Returns the same subscription state on every call, using the same "untracked" value that the
    /// login result carries.
    /// </summary>
    public Task<SubscriptionStateResult> GetSubscriptionStateAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new SubscriptionStateResult(true, "untracked", false, false, 0, 10));

    /// <summary>
    /// Branding is all zero, false or empty, so any logo or colour lookup finds nothing.
    /// </summary>
    public Task<BusinessBrandingState> GetBusinessBrandingAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new BusinessBrandingState(0, false, 0, "", "", 0, 0));

    /// <summary>
    /// The expiry is computed fresh on each call as seven days after the current UTC time, in
    /// round-trip "O" format, so it never comes due during a session.
    /// </summary>
    public Task<DeviceRegistrationStatus> GetDeviceRegistrationStatusAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new DeviceRegistrationStatus(
            true,
            false,
            "mock",
            1,
            1,
            TestBusinessName,
            TestLocationName,
            1,
            DateTimeOffset.UtcNow.AddDays(7).ToString("O"),
            "Isolated test device registered.",
            null));

    /// <summary>
    /// The credentials and locationId are not checked. The result has an empty location list and
    /// the same seven-day expiry as the status call above.
    /// </summary>
    public Task<DeviceRegistrationResult> RegisterDeviceAsync(
        string username,
        string password,
        int locationId,
        CancellationToken cancellationToken) =>
        Task.FromResult(new DeviceRegistrationResult(
            true,
            false,
            false,
            "Demo",
            "Demo",
            1,
            DateTimeOffset.UtcNow.AddDays(7).ToString("O"),
            Array.Empty<DeviceRegistrationLocation>(),
            "Demo device registered.",
            true,
            false));

    /// <summary>
    /// Uses the short LoginResult constructor. Neither password is compared or stored, so the old
    /// password keeps working.
    /// </summary>
    public Task<LoginResult> ChangePasswordAsync(
        string currentPassword,
        string newPassword,
        CancellationToken cancellationToken) =>
        Task.FromResult(new LoginResult(
            true,
            "mock",
            "demo",
            "tech",
            "Demo",
            "Demo",
            "Password updated locally."));

    /// <summary>
    /// Nothing is recorded, so GetCarfaxConsentAsync below keeps returning the same state after
    /// acceptance.
    /// </summary>
    public Task<CarfaxConsentResult> AcceptCarfaxTermsAsync(
        CarfaxConsentState consent,
        CancellationToken cancellationToken) =>
        Task.FromResult(new CarfaxConsentResult(
            true,
            "Terms accepted in isolated test mode."));

    public Task<CarfaxConsentState> GetCarfaxConsentAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new CarfaxConsentState(false));

    /// <summary>
    /// Any PIN succeeds and switches to the same fixed "PIN User" identity.
    /// </summary>
    public Task<LoginResult> SwitchUserByPinAsync(string pin, CancellationToken cancellationToken) =>
        Task.FromResult(new LoginResult(
            true,
            "mock",
            "PIN User",
            "tech",
            "Demo",
            "Demo",
            "User switched."));

    /// <summary>
    /// The current and new PINs are not compared or kept.
    /// </summary>
    public Task<StaffPinChangeResult> ChangeStaffPinAsync(
        string currentPin,
        string newPin,
        CancellationToken cancellationToken) =>
        Task.FromResult(new StaffPinChangeResult(
            true,
            "Staff PIN updated."));

    /// <summary>
    /// Reports the flag set by ClockInAsync and ClockOutAsync. The start time is the current local
    /// time in invariant "s" format, so it moves with each call instead of recording when
    /// ClockInAsync ran.
    /// </summary>
    public Task<TimeClockStatus> GetTimeClockStatusAsync(CancellationToken cancellationToken) =>
        Task.FromResult(isClockedIn
            ? new TimeClockStatus(
                true,
                DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture),
                0m,
                0m,
                "Clock-in active.")
            : new TimeClockStatus(false, "", 0m, 0m, "You are not clocked in."));

    public Task<TimeClockStatus> ClockInAsync(CancellationToken cancellationToken)
    {
        // Setting the flag is what makes later status calls report an active clock-in.
        isClockedIn = true;
        return Task.FromResult(new TimeClockStatus(
            true,
            DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture),
            0m,
            0m,
            "Clock-in recorded."));
    }

    public Task<TimeClockStatus> ClockOutAsync(CancellationToken cancellationToken)
    {
        // Clears the flag for later status calls. The result's fourth field is a fixed 0.25,
        // whatever time has passed since clock-in.
        isClockedIn = false;
        return Task.FromResult(new TimeClockStatus(
            false,
            "",
            0m,
            0.25m,
            "Clock-out recorded."));
    }

    /// <summary>
    /// Each call builds a fresh base shift, so changes made by open or close calls are not seen
    /// here.
    /// </summary>
    public Task<StoreShiftStatus> GetStoreShiftStatusAsync(CancellationToken cancellationToken) =>
        Task.FromResult(MockStoreShift("The store shift is open."));

    /// <summary>
    /// Delegates to the store shift so both views show the same shift.
    /// </summary>
    public Task<StoreShiftStatus> GetPaymentShiftStatusAsync(CancellationToken cancellationToken) =>
        GetStoreShiftStatusAsync(cancellationToken);

    /// <summary>
    /// The opening amount replaces both OpeningCash and ExpectedCash, so opening with 200 reports
    /// 200 for each.
    /// </summary>
    public Task<StoreShiftStatus> OpenStoreShiftAsync(
        decimal openingCash,
        CancellationToken cancellationToken) =>
        Task.FromResult(MockStoreShift("Open Shift completed.") with
        {
            OpeningCash = openingCash,
            ExpectedCash = openingCash
        });

    /// <summary>
    /// ExpectedCash comes from the fixed base shift, not from an earlier OpenStoreShiftAsync,
    /// because no shift state is kept. A closing amount equal to it gives an OverShort of zero; a
    /// smaller one gives a negative value.
    /// </summary>
    public Task<StoreShiftStatus> CloseStoreShiftAsync(
        decimal closingCash,
        CancellationToken cancellationToken)
    {
        // The base status is built first so the with-expression can read its ExpectedCash.
        var status = MockStoreShift("Close Shift completed.");
        return Task.FromResult(status with
        {
            IsOpen = false,
            IsClosed = true,
            ClosingCash = closingCash,
            OverShort = closingCash - status.ExpectedCash,
            ClosedAt = DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// Same result as CloseStoreShiftAsync apart from the message; no order data is touched.
    /// </summary>
    public Task<StoreShiftStatus> CloseStoreShiftWithOpenOrdersAsync(
        decimal closingCash,
        CancellationToken cancellationToken)
    {
        var status = MockStoreShift("Close Shift completed. Unpaid open orders were voided and preserved in audit history.");
        return Task.FromResult(status with
        {
            IsOpen = false,
            IsClosed = true,
            ClosingCash = closingCash,
            OverShort = closingCash - status.ExpectedCash,
            ClosedAt = DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// Builds the shared open shift for today: the business date in invariant "yyyy-MM-dd" and the
    /// opened-at time at 06:00 today in "s" format. A new instance per call keeps with-expression
    /// overrides from leaking into later results.
    /// </summary>
    private static StoreShiftStatus MockStoreShift(string message) => new(
        1,
        DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        "Main Location",
        "06:00",
        "23:00",
        true,
        false,
        false,
        true,
        false,
        150m,
        420m,
        null,
        0m,
        DateTime.Today.AddHours(6).ToString("s", System.Globalization.CultureInfo.InvariantCulture),
        "",
        "Shop Admin",
        "",
        message);

    /// <summary>
    /// Two fixed users, an admin and a tech, with ids 1 and 2 that match GetOrderStaffAsync.
    /// </summary>
    public Task<IReadOnlyList<WorkforceUserSummary>> GetOwnerWorkforceAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<WorkforceUserSummary>>(new[]
        {
            new WorkforceUserSummary(1, "Demo Owner", "admin", "Admin", 1, "Demo", true, false, true, true, "Not clocked in", false),
            new WorkforceUserSummary(2, "Demo Technician", "482731", "Tech", 1, "Demo", true, false, true, false, "Clocked in since 8:00 AM", true)
        });

    /// <summary>
    /// Success is true only for "clock_in", "clock_out" or "correct", and the switch picks the
    /// matching message. Any other mode fails with the unsupported message. The request's UserId is
    /// echoed back either way.
    /// </summary>
    public Task<WorkforceMutationResult> ManageEmployeeTimeClockAsync(
        EmployeeTimeClockManagementRequest request,
        CancellationToken cancellationToken) =>
        Task.FromResult(new WorkforceMutationResult(
            request.Mode is "clock_in" or "clock_out" or "correct",
            request.Mode switch
            {
                "clock_in" => "Demo technician clocked in.",
                "clock_out" => "Demo technician clocked out.",
                "correct" => "Demo timecard corrected.",
                _ => "Unsupported time-clock operation."
            },
            request.UserId));

    /// <summary>
    /// The new user always gets id 9001, and only the name is used, in the message.
    /// </summary>
    public Task<WorkforceMutationResult> CreateWorkforceUserAsync(
        string name,
        string role,
        string username,
        string temporaryPassword,
        string pin,
        CancellationToken cancellationToken) =>
        Task.FromResult(new WorkforceMutationResult(true, name + " was created.", 9001));

    /// <summary>
    /// The PIN is not stored; the given userId is echoed back.
    /// </summary>
    public Task<WorkforceMutationResult> SetWorkforceUserPinAsync(
        int userId,
        string pin,
        CancellationToken cancellationToken) =>
        Task.FromResult(new WorkforceMutationResult(true, "POS PIN updated.", userId));

    /// <summary>
    /// Only the enabled flag is used, to choose the message; no user state changes.
    /// </summary>
    public Task<WorkforceMutationResult> SetWorkforceUserStatusAsync(
        int userId,
        bool enabled,
        CancellationToken cancellationToken) =>
        Task.FromResult(new WorkforceMutationResult(true, enabled ? "User enabled." : "User disabled.", userId));

    /// <summary>
    /// Ids and roles line up with the workforce list; only the admin entry has the final flag set.
    /// </summary>
    public Task<IReadOnlyList<OrderStaffSummary>> GetOrderStaffAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<OrderStaffSummary>>(new[]
        {
            new OrderStaffSummary(1, "Demo Owner", "Admin", true),
            new OrderStaffSummary(2, "Demo Technician", "Tech", false)
        });

    /// <summary>
    /// A blank name falls back to the default technician name; otherwise it is trimmed. The id,
    /// username and temporary password in the result are fixed.
    /// </summary>
    public Task<FirstSetupTechResult> CreateFirstSetupTechAsync(string name, string pin, CancellationToken cancellationToken) =>
        Task.FromResult(new FirstSetupTechResult(
            true,
            101,
            string.IsNullOrWhiteSpace(name) ? "Demo Technician" : name.Trim(),
            "482731",
            "Pp!Demo482731",
            "Technician created."));

    /// <summary>
    /// Builds the snapshot from this client's own customer search and vehicle search with empty
    /// queries and the "MI" state, plus the open orders, reading each task's Result synchronously.
    /// </summary>
    public Task<NativeSyncSnapshot> SyncSnapshotAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new NativeSyncSnapshot(
            SearchCustomersAsync("", cancellationToken).Result,
            SearchVehiclesAsync("", "MI", cancellationToken, false, null, false, false).Result,
            GetOpenOrdersAsync(cancellationToken).Result,
            null,
            null,
            ""));

    /// <summary>
    /// Fixed counts and message; nothing is fetched.
    /// </summary>
    public Task<OperationalSyncResult> SyncOperationalDataAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new OperationalSyncResult(8, 0, "Demo operational sync is current."));

    /// <summary>
    /// The force, repair and fallback flags do not change the result.
    /// </summary>
    public Task<OperationalSyncResult> SyncAuthoritativeDataAsync(
        CancellationToken cancellationToken,
        bool forceRevision = false,
        bool explicitRepair = false,
        bool allowLegacyFallback = true) =>
        Task.FromResult(new OperationalSyncResult(5, 0, "Demo authoritative data is current."));

    /// <summary>
    /// Reports zero pending items, so callers see nothing to replay.
    /// </summary>
    public Task<SyncPendingSummary> GetPendingSyncSummaryAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new SyncPendingSummary(0, 0, 0, 0, "None", 0, ""));

    /// <summary>
    /// No conflicts exist, so ResolveSyncConflictAsync has nothing to act on.
    /// </summary>
    public Task<IReadOnlyList<SyncConflict>> GetSyncConflictsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<SyncConflict>>(Array.Empty<SyncConflict>());

    /// <summary>
    /// Completes at once without recording the resolution or note.
    /// </summary>
    public Task ResolveSyncConflictAsync(long conflictId, string resolution, string note, CancellationToken cancellationToken) =>
        Task.CompletedTask;

    /// <summary>
    /// Reports zero replayed items, consistent with the empty pending summary.
    /// </summary>
    public Task<SyncReplayResult> ReplayPendingSyncAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new SyncReplayResult(0, 0, 0, "Nothing pending."));

    /// <summary>
    /// Only the range label, the payment total and the two time-clock totals are computed; every
    /// other figure is a literal. The range is trimmed, a blank range becomes "today", and the
    /// label swaps underscores for spaces and title-cases with the current culture, so
    /// "last_7_days" becomes "Last 7 Days".
    /// </summary>
    public Task<ShiftSummary> GetShiftSummaryAsync(CancellationToken cancellationToken, string range = "today")
    {
        // These totals feed the summed payment figure: 327.69 + 84.95 + 156.80 = 569.44.
        IReadOnlyList<PaymentMethodTotal> methods = new[]
        {
            new PaymentMethodTotal("Cash", "cash", 2, 327.69m),
            new PaymentMethodTotal("Card", "card", 1, 84.95m),
            new PaymentMethodTotal("Fleet Account", "fleet", 1, 156.80m)
        };
        var normalizedRange = string.IsNullOrWhiteSpace(range) ? "today" : range.Trim();
        var rangeLabel = System.Globalization.CultureInfo.CurrentCulture.TextInfo
            .ToTitleCase(normalizedRange.Replace('_', ' '));
        // The hours sum to 7.58 + 2.25 = 9.83. Only the second entry has the "Clocked In" status,
        // so the clocked-in count is 1.
        IReadOnlyList<TimeClockEntrySummary> timeClockEntries = new[]
        {
            new TimeClockEntrySummary(
                1L,
                4,
                "ALEX REED",
                "Advisor",
                "10/11/2026",
                "6:41 PM",
                "2:17 AM",
                7.58m,
                "Complete",
                "10/12/2026"),
            new TimeClockEntrySummary(
                2L,
                7,
                "JORDAN",
                "Tech",
                "10/12/2026",
                "8:07 AM",
                "Open",
                2.25m,
                "Clocked In")
        };
        // The first figure, 263.69, is fixed and not derived from the method totals. The summed
        // values are passed to the constructor in place, so changing the method or entry arrays
        // changes those results.
        return Task.FromResult(new ShiftSummary(
            263.69m,
            4,
            0,
            3,
            methods.Sum(method => method.Total),
            methods,
            0m,
            0m,
            0m,
            0,
            0m,
            0m,
            0m,
            0m,
            0m,
            null,
            null,
            new[]
            {
                new OrderTimelineSummary("10:42 AM", "1042", "2021 Chevrolet Equinox", "Walk-In", "Closed", 119.95m, "10/13/2026"),
                new OrderTimelineSummary("11:18 AM", "1043", "2020 Buick Enclave", "DANA WELLS", "Closed", 207.98m, "10/13/2026")
            },
            null,
            normalizedRange,
            rangeLabel,
            "",
            "",
            timeClockEntries.Sum(entry => entry.Hours),
            timeClockEntries.Count(entry => string.Equals(entry.Status, "Clocked In", StringComparison.OrdinalIgnoreCase)),
            null,
            timeClockEntries,
            false,
            0m,
            0m,
            0m,
            0m,
            0,
            0,
            null,
            0m,
            0m,
            0m,
            0,
            0,
            0,
            0m,
            0m,
            0m,
            0m,
            0m,
            false,
            0m,
            0m,
            0m,
            0m,
            0m,
            0m,
            0m,
            0m,
            "",
            "",
            null,
            412.64m,
            0m,
            0m,
            412.64m,
            new[]
            {
                new TransactionActivitySummary("10/13/2026", "11:18 AM", "Card Sale", 84.95m),
                new TransactionActivitySummary("10/13/2026", "10:42 AM", "Cash Sale", 327.69m)
            },
            false,
            false,
            0,
            null,
            null,
            new[]
            {
                new CategoryUsageSummary("oil_filter", "Oil Filters", 4m, 79.80m, "units"),
                new CategoryUsageSummary("engine_air_filter", "Air Filters", 2m, 54.00m, "units"),
                new CategoryUsageSummary("cabin_air_filter", "Cabin Air Filters", 1m, 39.95m, "units"),
                new CategoryUsageSummary("engine_oil", "Oil Used", 21.5m, 298.50m, "qt")
            },
            new[]
            {
                new OilSupplyUsageSummary("bottled", "Bottled Oil", 1, 5.5m, 109.95m),
                new OilSupplyUsageSummary("bulk", "Bulk / Non-bottled Oil", 3, 16m, 188.55m)
            }));
    }
}
