namespace MelreVo;

public sealed partial class MockTechApiClient : ITechApiClient
{
    public Task<LoginResult> LoginAsync(string username, string password, CancellationToken cancellationToken)
    {
        // Only UI test mode checks credentials, and there only tech1/tech1 passes, with the
        // username matched ignoring case. Outside UI test mode every username and password signs
        // in.
        if (IsUiTest && (!username.Equals("tech1", StringComparison.OrdinalIgnoreCase) || password != "tech1"))
        {
            // A rejected sign-in leaves isAuthenticated unchanged but still reports the test
            // business and location names.
            return Task.FromResult(new LoginResult(
                Success: false,
                Token: "",
                DisplayName: "",
                Role: "",
                TestBusinessName,
                TestLocationName,
                Message: "The UI test username or password is incorrect."));
        }

        // Only this path sets the flag. The token carries the UI test run id, so tokens differ
        // between test runs and demo mode.
        isAuthenticated = true;
        // A blank or whitespace username is shown as "tech1".
        return Task.FromResult(new LoginResult(
            Success: true,
            Token: "mock-" + (IsUiTest ? uiTestRunId : "demo"),
            DisplayName: string.IsNullOrWhiteSpace(username) ? "tech1" : username,
            Role: "tech",
            TestBusinessName,
            TestLocationName,
            Message: IsUiTest ? "Isolated UI automation sign-in complete." : "Demo login",
            false,
            "",
            0L,
            autoPrintReceipt,
            autoPrintSticker,
            oneScreenOrder,
            showCustomSticker,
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
            !SubscriptionPaid,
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
            SubscriptionPaid));
    }

    /// <summary>
    /// The store stays locked for an unpaid subscription until a test marks it paid.
    /// </summary>
    public Task<SubscriptionStateResult> GetSubscriptionStateAsync(CancellationToken cancellationToken)
        => Task.FromResult(new SubscriptionStateResult(
            Ok: true,
            Status: SubscriptionPaid ? "active" : "locked",
            IsBounced: false,
            IsLocked: !SubscriptionPaid,
            DaysInBounced: 0,
            MaxBounceDays: 0,
            DaysRemaining: SubscriptionPaid ? null : 0,
            LockAt: "",
            BannerMessage: "",
            Message: SubscriptionPaid ? "The subscription is paid." : "The subscription payment has not been completed."));

    public Task<BusinessBrandingState> GetBusinessBrandingAsync(CancellationToken cancellationToken)
        => Task.FromResult(new BusinessBrandingState());

    /// <summary>
    /// The expiry is seven days from each call, in round-trip "O" format, so it moves forward on
    /// every request.
    /// </summary>
    public Task<DeviceRegistrationStatus> GetDeviceRegistrationStatusAsync(CancellationToken cancellationToken)
        => Task.FromResult(new DeviceRegistrationStatus(
            true,
            false,
            "mock",
            1,
            1,
            TestBusinessName,
            TestLocationName,
            1,
            DateTimeOffset.UtcNow.AddDays(7).ToString("O"),
            "Isolated test device registered."));

    public Task<DeviceRegistrationResult> RegisterDeviceAsync(string username, string password, int locationId, CancellationToken cancellationToken)
        => Task.FromResult(new DeviceRegistrationResult(
            true,
            false,
            false,
            "Demo",
            "Demo",
            1,
            DateTimeOffset.UtcNow.AddDays(7).ToString("O"),
            Array.Empty<DeviceRegistrationLocation>(),
            "Demo device registered."));
    /// <summary>
    /// Changing the password and switching user by PIN both leave isAuthenticated and the clock
    /// flag unchanged.
    /// </summary>
    public Task<LoginResult> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken)
        => Task.FromResult(new LoginResult(true, "mock", "demo", "tech", "Demo", "Demo", "Password updated locally."));

    public Task<CarfaxConsentResult> AcceptCarfaxTermsAsync(CarfaxConsentState consent, CancellationToken cancellationToken)
        => Task.FromResult(new CarfaxConsentResult(true, "Terms accepted in isolated test mode."));

    public Task<CarfaxConsentState> GetCarfaxConsentAsync(CancellationToken cancellationToken)
        => Task.FromResult(new CarfaxConsentState(false, "", "", "", "", false, false));

    public Task<LoginResult> SwitchUserByPinAsync(string pin, CancellationToken cancellationToken)
        => Task.FromResult(new LoginResult(true, "mock", "PIN User", "tech", "Demo", "Demo", "User switched."));

    public Task<StaffPinChangeResult> ChangeStaffPinAsync(string currentPin, string newPin, CancellationToken cancellationToken)
        => Task.FromResult(new StaffPinChangeResult(true, "Staff PIN updated."));

    /// <summary>
    /// Only a flag is kept, so the clock-in time reported is the moment of this call, not the
    /// moment ClockInAsync ran.
    /// </summary>
    public Task<TimeClockStatus> GetTimeClockStatusAsync(CancellationToken cancellationToken)
        => Task.FromResult(isClockedIn
            ? new TimeClockStatus(true, DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture), 0m, 0m, "Clock-in active.")
            : new TimeClockStatus(false, "", 0m, 0m, "You are not clocked in."));

    public Task<TimeClockStatus> ClockInAsync(CancellationToken cancellationToken)
    {
        isClockedIn = true;
        return Task.FromResult(new TimeClockStatus(true, DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture), 0m, 0m, "Clock-in recorded."));
    }

    public Task<TimeClockStatus> ClockOutAsync(CancellationToken cancellationToken)
    {
        isClockedIn = false;
        // Clock-out always reports 0.25 hours, whatever time has passed since clock-in.
        return Task.FromResult(new TimeClockStatus(false, "", 0m, 0.25m, "Clock-out recorded."));
    }

    public Task<StoreShiftStatus> GetStoreShiftStatusAsync(CancellationToken cancellationToken)
        => Task.FromResult(MockStoreShift("The store shift is open."));

    /// <summary>
    /// Payment shift status is the same sample store shift.
    /// </summary>
    public Task<StoreShiftStatus> GetPaymentShiftStatusAsync(CancellationToken cancellationToken)
        => GetStoreShiftStatusAsync(cancellationToken);

    /// <summary>
    /// Opening cash overrides both opening and expected cash on the fresh sample shift. The result
    /// is not stored.
    /// </summary>
    public Task<StoreShiftStatus> OpenStoreShiftAsync(decimal openingCash, CancellationToken cancellationToken)
    {
        var status = MockStoreShift("Open Shift completed.");
        return Task.FromResult(status with
        {
            OpeningCash = openingCash,
            ExpectedCash = openingCash
        });
    }

    /// <summary>
    /// OverShort is closing cash minus the ExpectedCash fixed in MockStoreShift. No shift state is
    /// kept, so an amount given to OpenStoreShiftAsync never reaches this. Closing 20 below
    /// ExpectedCash gives -20.
    /// </summary>
    public Task<StoreShiftStatus> CloseStoreShiftAsync(decimal closingCash, CancellationToken cancellationToken)
    {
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
    /// This matches CloseStoreShiftAsync except for the message. No orders are touched.
    /// </summary>
    public Task<StoreShiftStatus> CloseStoreShiftWithOpenOrdersAsync(decimal closingCash, CancellationToken cancellationToken)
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
    /// Each call builds a new open shift for today's local date, starting at 06:00 today. Nothing
    /// carries over between calls.
    /// </summary>
    private static StoreShiftStatus MockStoreShift(string message)
        => new(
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
                DateTime.Today.AddHours(6)
                    .ToString("s", System.Globalization.CultureInfo.InvariantCulture),
                "",
                "Shop Admin",
                "",
                message);

    public Task<IReadOnlyList<WorkforceUserSummary>> GetOwnerWorkforceAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<WorkforceUserSummary>>([
            new WorkforceUserSummary(1, "Demo Owner", "admin", "Admin", 1, "Demo", true, false, true, true, "Not clocked in"),
            new WorkforceUserSummary(2, "Demo Technician", "482731", "Tech", 1, "Demo", true, false, true, false, "Clocked in since 8:00 AM", true)
        ]);

    /// <summary>
    /// Only the mode picks the message. No clock state or workforce data changes.
    /// </summary>
    public Task<WorkforceMutationResult> ManageEmployeeTimeClockAsync(EmployeeTimeClockManagementRequest request, CancellationToken cancellationToken)
    {
        var message = request.Mode switch
        {
            "clock_in" => "Demo technician clocked in.",
            "clock_out" => "Demo technician clocked out.",
            "correct" => "Demo timecard corrected.",
            _ => "Unsupported time-clock operation."
        };
        // Success must list the same modes as the switch above. Otherwise a known mode could
        // report failure, or an unknown one success.
        return Task.FromResult(new WorkforceMutationResult(request.Mode is "clock_in" or "clock_out" or "correct", message, request.UserId));
    }

    /// <summary>
    /// The id is always 9001. The new user never appears in GetOwnerWorkforceAsync, which returns a
    /// fixed list.
    /// </summary>
    public Task<WorkforceMutationResult> CreateWorkforceUserAsync(string name, string role, string username, string temporaryPassword, string? pin, CancellationToken cancellationToken)
        => Task.FromResult(new WorkforceMutationResult(true, $"{name} was created.", 9001));

    public Task<WorkforceMutationResult> SetWorkforceUserPinAsync(int userId, string pin, CancellationToken cancellationToken)
    {
        staffPins[userId] = pin;
        return Task.FromResult(new WorkforceMutationResult(true, "POS PIN updated.", userId));
    }

    public Task<WorkforceMutationResult> SetWorkforceUserStatusAsync(int userId, bool enabled, CancellationToken cancellationToken)
        => Task.FromResult(new WorkforceMutationResult(true, enabled ? "User enabled." : "User disabled.", userId));

    public Task<IReadOnlyList<OrderStaffSummary>> GetOrderStaffAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<OrderStaffSummary>>(
        [
            new OrderStaffSummary(1, "Demo Owner", "Admin", true),
            new OrderStaffSummary(2, "Demo Technician", "Tech", false)
        ]);

    /// <summary>
    /// The name is trimmed, and a blank name falls back to "Demo Technician". The username and
    /// temporary password are fixed.
    /// </summary>
    public Task<FirstSetupTechResult> CreateFirstSetupTechAsync(string name, string pin, CancellationToken cancellationToken)
        => Task.FromResult(new FirstSetupTechResult(
            Ok: true,
            UserId: 101,
            Name: string.IsNullOrWhiteSpace(name) ? "Demo Technician" : name.Trim(),
            Username: "482731",
            TemporaryPassword: "Pp!Demo482731",
            Message: "Technician created."));


    /// <summary>
    /// The snapshot reuses this class's own customer, vehicle and open-order methods with empty
    /// search text and "MI", so it matches what they return.
    /// </summary>
    public Task<NativeSyncSnapshot> SyncSnapshotAsync(CancellationToken cancellationToken)
        => Task.FromResult(new NativeSyncSnapshot(
            SearchCustomersAsync("", cancellationToken).Result,
            SearchVehiclesAsync("", "MI", cancellationToken).Result,
            GetOpenOrdersAsync(cancellationToken).Result));

    public Task<OperationalSyncResult> SyncOperationalDataAsync(CancellationToken cancellationToken)
        => Task.FromResult(new OperationalSyncResult(8, 0, "Demo operational sync is current."));
    /// <summary>
    /// The repair and fallback flags are accepted but do not change the result.
    /// </summary>
    public Task<OperationalSyncResult> SyncAuthoritativeDataAsync(
        CancellationToken cancellationToken,
        bool forceRevision = false,
        bool explicitRepair = false,
        bool allowLegacyFallback = true)
        => Task.FromResult(new OperationalSyncResult(5, 0, "Demo authoritative data is current."));

    public Task<SyncPendingSummary> GetPendingSyncSummaryAsync(CancellationToken cancellationToken)
        => Task.FromResult(new SyncPendingSummary(0, 0, 0, 0, "None", 0, "", ""));

    public Task<IReadOnlyList<SyncConflict>> GetSyncConflictsAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<SyncConflict>>([]);

    public Task ResolveSyncConflictAsync(long conflictId, string resolution, string note, CancellationToken cancellationToken)
        => Task.CompletedTask;

    public Task<SyncReplayResult> ReplayPendingSyncAsync(CancellationToken cancellationToken)
        => Task.FromResult(new SyncReplayResult(0, 0, 0, "Nothing pending."));

    /// <summary>
    /// The method is not async, so the exception is thrown at the call itself rather than placed in
    /// a returned task.
    /// </summary>
    public Task<OfflineOrderPayload> CreateOfflineShadowOrderAsync(OfflineOrderShadowRequest request, CancellationToken cancellationToken)
        => throw new InvalidOperationException("The demonstration API has no encrypted local order store.");

    /// <summary>
    /// These three keep the offline shadow path inert: payment is always ready, no handoff is
    /// offered, and completing a handoff reports false.
    /// </summary>
    public Task<bool> IsOfflineShadowPaymentReadyAsync(int orderId, CancellationToken cancellationToken)
        => Task.FromResult(true);

    public Task<OnlineShadowHandoff?> TryHandoffOfflineShadowForTerminalAsync(int orderId, IReadOnlyList<OfflineOrderShadowLine> visibleLines, CancellationToken cancellationToken)
        => Task.FromResult<OnlineShadowHandoff?>(null);

    public Task<bool> CompleteOfflineShadowHandoffAsync(OnlineShadowHandoff handoff, CancellationToken cancellationToken)
        => Task.FromResult(false);

    /// <summary>
    /// The range only changes the returned range key and label. Every range gets the same sample
    /// figures, lists and timecards.
    /// </summary>
    public Task<ShiftSummary> GetShiftSummaryAsync(CancellationToken cancellationToken, string range = "today")
    {
        // These three totals sum to 569.44, which is passed on as the payment total. Cash plus
        // card alone is 412.64, the figure that appears twice near the end of the summary.
        IReadOnlyList<PaymentMethodTotal> paymentMethods =
        [
            new("Cash", "cash", 2, 327.69m),
            new("Card", "card", 1, 84.95m),
            new("Fleet Account", "fleet", 1, 156.80m)
        ];
        var normalizedRange = string.IsNullOrWhiteSpace(range) ? "today" : range.Trim();
        // Underscores become spaces before title casing in the current culture, so "last_7_days"
        // becomes "Last 7 Days". ToTitleCase leaves all-capital words such as "YTD" unchanged.
        var rangeLabel = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(normalizedRange.Replace('_', ' '));
        // The clocked-in count matches Status against "Clocked In", ignoring case. A new open
        // entry must use that text to be counted. Hours add up to 7.58 + 2.25 = 9.83.
        IReadOnlyList<TimeClockEntrySummary> timecards =
        [
            new TimeClockEntrySummary(1, 4, "ALEX MORGAN", "Advisor", "10/11/2026", "6:41 PM", "2:17 AM", 7.58m, "Complete", "10/12/2026"),
            new TimeClockEntrySummary(2, 7, "TAYLOR", "Tech", "10/12/2026", "8:07 AM", "Open", 2.25m, "Clocked In", "")
        ];

        // Only the payment total, timecard hours and clocked-in count are worked out from the
        // lists above. Every other amount is fixed, so editing a list does not update it.
        return Task.FromResult(
            new ShiftSummary(
                263.69m,
                4,
                0,
                3,
                paymentMethods.Sum(method => method.Total),
                paymentMethods,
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
                    new OrderTimelineSummary("11:18 AM", "1043", "2020 Buick Enclave", "JORDAN REYES", "Closed", 207.98m, "10/13/2026")
                },
                null,
                normalizedRange,
                rangeLabel,
                "",
                "",
                timecards.Sum(entry => entry.Hours),
                timecards.Count(entry => string.Equals(entry.Status, "Clocked In", StringComparison.OrdinalIgnoreCase)),
                null,
                timecards,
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
                    new CategoryUsageSummary("oil_filter", "Oil Filters", 4, 79.80m, "units"),
                    new CategoryUsageSummary("engine_air_filter", "Air Filters", 2, 54.00m, "units"),
                    new CategoryUsageSummary("cabin_air_filter", "Cabin Air Filters", 1, 39.95m, "units"),
                    new CategoryUsageSummary("engine_oil", "Oil Used", 21.5m, 298.50m, "qt")
                },
                new[]
                {
                    new OilSupplyUsageSummary("bottled", "Bottled Oil", 1, 5.5m, 109.95m),
                    new OilSupplyUsageSummary("bulk", "Bulk / Non-bottled Oil", 3, 16m, 188.55m)
                }));
    }
}
