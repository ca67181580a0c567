/*
 * Answers the technician API from in-memory state instead of a server, for demo mode and isolated
 * UI test runs. A sign-in or PIN switch sets the signed-in user id. Clock-in and clock-out read
 * that id to open and close that user's timecard, and shift open and close read it to record who
 * acted. One store shift tuple backs both the store and payment shift status. Closing a shift can
 * void the open orders, and the range reports are rebuilt on each call from the orders, cash
 * movements and timecards. Nothing is saved, so the state lasts only as long as the instance.
 */
namespace MelreVo;

public sealed partial class MockTechApiClient : ITechApiClient
{
    /// <summary>
    /// In UI test mode, only tech1/tech1 signs in; outside it, any username and password succeed. A
    /// successful sign-in always makes the roster's test user the signed-in user, whatever name was
    /// typed.
    /// </summary>
    public Task<LoginResult> LoginAsync(string username, string password, CancellationToken cancellationToken)
    {
        // The username is compared ordinally and ignoring case, but the password must match
        // exactly: "TECH1"/"tech1" is accepted, while "tech1"/"TECH1" is refused.
        if (IsUiTest && (!username.Equals("tech1", StringComparison.OrdinalIgnoreCase) || password != "tech1"))
        {
            // This refusal returns before any state changes, so an earlier sign-in's flag and user
            // id stay as they were.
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
        // between test runs and demo mode. The test user is the roster's technician.
        isAuthenticated = true;
        signedInUserId = TestUserId;
        // The display name falls back to "tech1" when the username is blank. The print and
        // order-screen preferences are read at call time, and the subscription flags are taken
        // from SubscriptionPaid, so each login reflects what a test set before it. The server time
        // comes from Now().
        return Task.FromResult(new LoginResult(
            Success: true,
            Token: "mock-" + (IsUiTest ? uiTestRunId : "demo"),
            DisplayName: string.IsNullOrWhiteSpace(username) ? "tech1" : username,
            Role: "tech",
            TestBusinessName,
            TestLocationName,
            Message: IsUiTest ? "Isolated UI automation sign-in complete." : "Demo login",
            false,
            string.IsNullOrWhiteSpace(username) ? "tech1" : username,
            0L,
            autoPrintReceipt,
            autoPrintSticker,
            oneScreenOrder,
            showCustomSticker,
            false,
            ForceCloseOpenOrdersOnShiftClose,
            "",
            "",
            "",
            TestUserId,
            false,
            "MI",
            false,
            "America/Detroit",
            Now(),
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

    /// <summary>
    /// Returns a default branding object, so every branding value is whatever that type's
    /// constructor gives.
    /// </summary>
    public Task<BusinessBrandingState> GetBusinessBrandingAsync(CancellationToken cancellationToken)
        => Task.FromResult(new BusinessBrandingState());

    /// <summary>
    /// Always reports a registered device, with an expiry seven days after the current UTC time.
    /// The expiry is recomputed on each call in round-trip "O" format, so two calls return
    /// different strings.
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

    /// <summary>
    /// Ignores the credentials and the location id, succeeds each time, and offers an empty
    /// location list.
    /// </summary>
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
    /// Nothing is stored, so the UI test login check in LoginAsync still expects the original
    /// password after this call.
    /// </summary>
    public Task<LoginResult> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken)
        => Task.FromResult(new LoginResult(true, "mock", "demo", "tech", "Demo", "Demo", "Password updated locally."));

    /// <summary>
    /// Acceptance is not kept: GetCarfaxConsentAsync goes on returning its fixed state with false
    /// flags.
    /// </summary>
    public Task<CarfaxConsentResult> AcceptCarfaxTermsAsync(CarfaxConsentState consent, CancellationToken cancellationToken)
        => Task.FromResult(new CarfaxConsentResult(true, "Terms accepted in isolated test mode."));

    public Task<CarfaxConsentState> GetCarfaxConsentAsync(CancellationToken cancellationToken)
        => Task.FromResult(new CarfaxConsentState(false, "", "", "", "", false, false));

    /// <summary>
    /// The PIN picks the active workforce user it was set for; any other PIN is refused.
    /// </summary>
    public Task<LoginResult> SwitchUserByPinAsync(string pin, CancellationToken cancellationToken)
    {
        // Users are checked in roster order, so when two active users share a PIN, the first one
        // wins. A disabled user's PIN never matches. A wrong PIN throws rather than returning a
        // failed LoginResult.
        var user = workforce.FirstOrDefault(user => user.IsActive && staffPins.TryGetValue(user.UserId, out var saved) && saved == pin)
            ?? throw new InvalidOperationException("The PIN is not correct.");
        // From here on, clock-in, clock-out and shift open and close act as this user.
        signedInUserId = user.UserId;
        // The token is the fixed "mock", not the run-specific token that LoginAsync gives.
        return Task.FromResult(new LoginResult(true, "mock", user.Name, user.Role, TestBusinessName, TestLocationName, "User switched.",
            user.IsMainOwner, user.Name, UserId: user.UserId, ServerLocalTime: Now()));
    }

    /// <summary>
    /// Both PINs are ignored and staffPins is left unchanged, so SwitchUserByPinAsync still accepts
    /// the old PIN.
    /// </summary>
    public Task<StaffPinChangeResult> ChangeStaffPinAsync(string currentPin, string newPin, CancellationToken cancellationToken)
        => Task.FromResult(new StaffPinChangeResult(true, "Staff PIN updated."));

    /// <summary>
    /// Only the flag is read here, so the clock-in time reported is the moment of this call, not
    /// the moment ClockInAsync ran.
    /// </summary>
    public Task<TimeClockStatus> GetTimeClockStatusAsync(CancellationToken cancellationToken)
        => Task.FromResult(isClockedIn
            ? new TimeClockStatus(true, ClockTime(DateTime.Now), 0m, 0m, "Clock-in active.")
            : new TimeClockStatus(false, "", 0m, 0m, "You are not clocked in."));

    /// <summary>
    /// Sets the one shared clock flag and opens a timecard for the signed-in user.
    /// </summary>
    public Task<TimeClockStatus> ClockInAsync(CancellationToken cancellationToken)
    {
        // isClockedIn is not kept per user, so after a PIN switch the status still reads clocked
        // in for the new user.
        isClockedIn = true;
        // When the user already has an open timecard, no second one is added.
        ClockUser(signedInUserId, clockIn: true);
        // The time reported is the moment of this call, even when an earlier open timecard was
        // kept.
        return Task.FromResult(new TimeClockStatus(true, ClockTime(DateTime.Now), 0m, 0m, "Clock-in recorded."));
    }

    public Task<TimeClockStatus> ClockOutAsync(CancellationToken cancellationToken)
    {
        // The flag clears even when the user had no open timecard; in that case the hours reported
        // are 0.
        isClockedIn = false;
        // The hours are those of the timecard the clock-out closes.
        return Task.FromResult(new TimeClockStatus(false, "", 0m, ClockUser(signedInUserId, clockIn: false), "Clock-out recorded."));
    }

    /// <summary>
    /// Opens a timecard for the user (unless one is open) or closes the open one, giving its hours.
    /// </summary>
    private decimal ClockUser(int userId, bool clockIn)
    {
        // This finds the first open timecard of the user. A correction that removes a clock-out
        // can reopen a card, so this need not be the newest.
        var open = timecards.FindIndex(card => card.UserId == userId && card.Out is null);
        // Clock-in with no open card adds one. Clock-in with a card already open adds nothing and
        // returns 0, as does clock-out with no open card.
        if (clockIn && open < 0)
        {
            timecards.Add((NextId(), userId, DateTime.Now, null));
        }

        if (clockIn || open < 0)
        {
            return 0m;
        }

        // The list holds value tuples, so the element is replaced with a changed copy rather than
        // edited in place.
        timecards[open] = timecards[open] with { Out = DateTime.Now };
        // The hours are rounded by Timecard: in at 8:00 and out at 12:20 gives 4.333…, which is
        // reported as 4.33.
        return Timecard(timecards[open]).Hours;
    }

    /// <summary>
    /// Builds the summary of one timecard: display dates and times, hours, status, and the raw
    /// times that a correction must send back.
    /// </summary>
    private TimeClockEntrySummary Timecard((long Id, int UserId, DateTime In, DateTime? Out) card)
    {
        // A user id that is no longer on the roster yields an empty name and role instead of
        // failing.
        var user = workforce.FirstOrDefault(row => row.UserId == card.UserId);
        // Invariant culture keeps the slashes and the AM/PM marker fixed, whatever culture the
        // machine uses.
        static string Day(DateTime at) => at.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        static string Time(DateTime at) => at.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
        // An open card is measured up to the current time and shows "Open" and "Clocked In". For
        // example, in at 08:00 and still open at 10:30 gives 2.5 hours. The last two values are
        // the raw ClockTime strings that CorrectTimecard compares.
        return new TimeClockEntrySummary(
            card.Id,
            card.UserId,
            user?.Name ?? "",
            user?.Role ?? "",
            Day(card.In),
            Time(card.In),
            card.Out is { } clockOut ? Time(clockOut) : "Open",
            decimal.Round((decimal)((card.Out ?? DateTime.Now) - card.In).TotalHours, 2),
            card.Out is null ? "Clocked In" : "Complete",
            card.Out is { } outDay ? Day(outDay) : "",
            ClockTime(card.In),
            card.Out is { } rawOut ? ClockTime(rawOut) : "");
    }

    /// <summary>
    /// A raw clock time in the canonical form the time clock's screens read back and a timecard
    /// correction sends, e.g. "2026-12-15 08:00:00".
    /// </summary>
    private const string ClockTimeFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Seconds are the finest unit kept, so two times that differ only below a second give the same
    /// string and count as equal in CorrectTimecard.
    /// </summary>
    private static string ClockTime(DateTime at) => at.ToString(ClockTimeFormat, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The store's drawer shift: none until the first Open Shift, then the latest one opened, open
    /// until Close Shift records the counted drawer.
    /// </summary>
    private (int Id, decimal OpeningCash, DateTime OpenedAt, string OpenedBy, decimal? ClosingCash, DateTime? ClosedAt, string ClosedBy)? storeShift;

    /// <summary>
    /// This is false both when no shift was ever opened (null matches no property pattern) and when
    /// the latest shift is closed.
    /// </summary>
    private bool StoreShiftOpen => storeShift is { ClosedAt: null };

    /// <summary>
    /// The store's setting that lets Close Shift void the open orders that refuse it, so the
    /// program offers that from its open-orders block.
    /// </summary>
    private const bool ForceCloseOpenOrdersOnShiftClose = true;

    /// <summary>
    /// The message tells three cases apart: no shift yet, shift open, and shift closed.
    /// </summary>
    public Task<StoreShiftStatus> GetStoreShiftStatusAsync(CancellationToken cancellationToken)
        => Task.FromResult(StoreShift(
            storeShift is null ? "Open Shift is required before work begins."
            : StoreShiftOpen ? "The store shift is open."
            : "The store shift is closed."));

    /// <summary>
    /// Payment shift status is the same store shift.
    /// </summary>
    public Task<StoreShiftStatus> GetPaymentShiftStatusAsync(CancellationToken cancellationToken)
        => GetStoreShiftStatusAsync(cancellationToken);

    /// <summary>
    /// A new shift opens with the cash counted into the drawer, unless one is open already.
    /// </summary>
    public Task<StoreShiftStatus> OpenStoreShiftAsync(decimal openingCash, CancellationToken cancellationToken)
    {
        // A closed shift does not block this; the new shift replaces it, and the status then
        // reports only the new one.
        if (StoreShiftOpen)
        {
            throw new InvalidOperationException("The store shift is already open.");
        }

        // The shift id comes from the same NextId() that numbers timecards and new users. ClosedBy
        // stays empty until the close.
        storeShift = (NextId(), openingCash, DateTime.Now, SignedInName(), null, null, "");
        return Task.FromResult(StoreShift("Open Shift completed."));
    }

    /// <summary>
    /// This plain close refuses while any order is open.
    /// </summary>
    public Task<StoreShiftStatus> CloseStoreShiftAsync(decimal closingCash, CancellationToken cancellationToken)
        => Task.FromResult(CloseStoreShift(closingCash, closeOpenOrders: false));

    /// <summary>
    /// This close voids the open orders instead of refusing.
    /// </summary>
    public Task<StoreShiftStatus> CloseStoreShiftWithOpenOrdersAsync(decimal closingCash, CancellationToken cancellationToken)
        => Task.FromResult(CloseStoreShift(closingCash, closeOpenOrders: true));

    /// <summary>
    /// Closes the open shift with the counted drawer. Open orders refuse the close, in the words
    /// the program tells that refusal by, unless the close is to void them; quotes stay.
    /// </summary>
    private StoreShiftStatus CloseStoreShift(decimal closingCash, bool closeOpenOrders)
    {
        // The pattern binds a copy of the shift only when a shift exists and is still open.
        if (storeShift is not { ClosedAt: null } shift)
        {
            throw new InvalidOperationException("No store shift is open.");
        }

        // The open orders are copied to an array before any are voided, so the count in the
        // message and the loop below see the same set. Orders with any other status, quotes among
        // them, are untouched.
        var openOrders = orders.Values.Where(order => order.Status == "open").ToArray();
        if (openOrders.Length > 0 && !closeOpenOrders)
        {
            // For example, with 2 open orders the message reads "Close or void the 2 open order(s)
            // before closing the store shift."
            throw new InvalidOperationException($"Close or void the {openOrders.Length} open order(s) before closing the store shift.");
        }

        // Voided orders stay in the order store with their void time, so Summary lists them as
        // voided in the range that holds that time.
        foreach (var order in openOrders)
        {
            order.Status = "void";
            order.VoidedAt = DateTime.Now;
        }

        // The closing values are set before StoreShift runs, so expected cash is bounded by the
        // close time and OverShort gets a value.
        storeShift = shift with { ClosingCash = closingCash, ClosedAt = DateTime.Now, ClosedBy = SignedInName() };
        return StoreShift(openOrders.Length > 0
            ? "Close Shift completed. Unpaid open orders were voided and preserved in audit history."
            : "Close Shift completed.");
    }

    /// <summary>
    /// The name is empty when no roster user has the signed-in id.
    /// </summary>
    private string SignedInName() => workforce.FirstOrDefault(user => user.UserId == signedInUserId)?.Name ?? "";

    /// <summary>
    /// The shift as kept. Expected cash is the opening cash, plus the cash paid (less cash
    /// refunds) on orders closed during the shift, plus its pay-ins, less its pay-outs; OverShort
    /// is the counted drawer less that, once closed. With no open shift, one must be opened.
    /// </summary>
    private StoreShiftStatus StoreShift(string message)
    {
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        // With no shift ever opened, the status carries id 0, today's date, no cash figures, and
        // the message passed in.
        if (storeShift is not { } shift)
        {
            return new StoreShiftStatus(0, DateTime.Today.ToString("yyyy-MM-dd", invariant), TestLocationName, "06:00", "23:00",
                false, false, true, false, true, 0m, 0m, null, null, "", "", "", "", message);
        }

        // Both ends are inclusive while the shift is closed. A null time compares false, so
        // entries without a time are left out.
        bool During(DateTime? at) => at >= shift.OpenedAt && (shift.ClosedAt is null || at <= shift.ClosedAt);
        // Refunds are capped at each order's cash paid, and any movement type other than "pay_out"
        // adds. For example: opening cash 100, an order paid 50 in cash with 20 refunded, a pay-in
        // of 10 and a pay-out of 5 give 100 + 30 + 10 − 5 = 135. An order paid 40 in cash with 60
        // refunded adds 0.
        var expectedCash = shift.OpeningCash
            + orders.Values.Where(order => order.Status == "closed" && During(order.ClosedAt)).Sum(order => CashPaid(order) - Math.Min(order.RefundedTotal, CashPaid(order)))
            + cashMovements.Where(movement => During(movement.At)).Sum(movement => movement.Type == "pay_out" ? -movement.Amount : movement.Amount);
        // While the shift is open, ClosingCash is null, so OverShort is null too. Once closed, a
        // count of 130 against an expected 135 gives −5.
        var open = shift.ClosedAt is null;
        return new StoreShiftStatus(
            shift.Id,
            shift.OpenedAt.ToString("yyyy-MM-dd", invariant),
            TestLocationName,
            "06:00",
            "23:00",
            open,
            !open,
            !open,
            open,
            !open,
            shift.OpeningCash,
            expectedCash,
            shift.ClosingCash,
            shift.ClosingCash - expectedCash,
            shift.OpenedAt.ToString("s", invariant),
            shift.ClosedAt?.ToString("s", invariant) ?? "",
            shift.OpenedBy,
            shift.ClosedBy,
            message);
    }

    /// <summary>
    /// The roster as kept: a PIN counts as set once one is saved, and the clock status is that of
    /// the user's open timecard.
    /// </summary>
    public Task<IReadOnlyList<WorkforceUserSummary>> GetOwnerWorkforceAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<WorkforceUserSummary>>(workforce.Select(user => user with
        {
            PinConfigured = staffPins.ContainsKey(user.UserId),
            ClockStatus = timecards.Where(card => card.UserId == user.UserId && card.Out is null).Select(card => "Clocked in since " + card.In.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture)).FirstOrDefault() ?? "Not clocked in"
        }).ToArray());

    /// <summary>
    /// Only the mode picks the message. A correction also puts the times sent on the timecard;
    /// the clock modes change no clock state or workforce data.
    /// </summary>
    public Task<WorkforceMutationResult> ManageEmployeeTimeClockAsync(EmployeeTimeClockManagementRequest request, CancellationToken cancellationToken)
    {
        // Only a correction changes state, and its failures throw before any message is built.
        if (request.Mode == "correct")
        {
            CorrectTimecard(request);
        }

        // The clock modes give only a message; they do not touch the timecards or isClockedIn.
        var message = request.Mode switch
        {
            "clock_in" => "Demo technician clocked in.",
            "clock_out" => "Demo technician clocked out.",
            "correct" => "Demo timecard corrected.",
            _ => "Unsupported time-clock operation."
        };
        // An unknown mode does not throw; it reports failure with the unsupported message.
        return Task.FromResult(new WorkforceMutationResult(request.Mode is "clock_in" or "clock_out" or "correct", message, request.UserId));
    }

    /// <summary>
    /// The times come in the canonical raw form, with the raw times the editor was opened from; a
    /// timecard that no longer has those times is refused, as it was changed meanwhile.
    /// </summary>
    private void CorrectTimecard(EmployeeTimeClockManagementRequest request)
    {
        // The card must match both the id and the user, so a valid id sent with another user's id
        // is reported as not found.
        var index = timecards.FindIndex(card => card.Id == request.TimeClockId && card.UserId == request.UserId);
        if (index < 0)
        {
            throw new InvalidOperationException("The timecard was not found.");
        }

        var loaded = Timecard(timecards[index]);
        // For an open card, ClockOutAt is "", so the expected clock-out must be empty too. Any
        // change since loading, such as a clock-out, makes the strings differ.
        if (loaded.ClockInAt != request.ExpectedClockInAt || loaded.ClockOutAt != request.ExpectedClockOutAt)
        {
            throw new InvalidOperationException("The timecard was changed since it was loaded. Refresh the shifts and try again.");
        }

        // ParseExact throws FormatException for any other shape; for example, "2026-12-15 8:00"
        // fails.
        static DateTime Parse(string raw) => DateTime.ParseExact(raw, ClockTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
        // An empty ClockOutAt clears the clock-out, which reopens the card and makes it count as
        // clocked in.
        timecards[index] = timecards[index] with
        {
            In = Parse(request.ClockInAt),
            Out = string.IsNullOrEmpty(request.ClockOutAt) ? null : Parse(request.ClockOutAt)
        };
    }

    /// <summary>
    /// The new user joins the roster, with the POS PIN when one is given.
    /// </summary>
    public Task<WorkforceMutationResult> CreateWorkforceUserAsync(string name, string role, string username, string temporaryPassword, string? pin, CancellationToken cancellationToken)
    {
        // The new user's id comes from the same NextId() used for timecards and shifts.
        var id = NextId();
        // Null name, username and role become empty strings, and all three are trimmed.
        workforce.Add(new WorkforceUserSummary(id, (name ?? "").Trim(), (username ?? "").Trim(), (role ?? "").Trim(), 1, TestLocationName, false, false, true, false, ""));
        // A blank PIN stores nothing, so the user shows PinConfigured false and cannot be reached
        // by PIN switch.
        if (!string.IsNullOrWhiteSpace(pin))
        {
            staffPins[id] = pin;
        }

        // The message uses the name as given, before trimming.
        return Task.FromResult(new WorkforceMutationResult(true, $"{name} was created.", id));
    }

    public Task<WorkforceMutationResult> SetWorkforceUserPinAsync(int userId, string pin, CancellationToken cancellationToken)
    {
        // The PIN is stored for any id, whether or not a roster user has it, and replaces any
        // earlier PIN.
        staffPins[userId] = pin;
        return Task.FromResult(new WorkforceMutationResult(true, "POS PIN updated.", userId));
    }

    public Task<WorkforceMutationResult> SetWorkforceUserStatusAsync(int userId, bool enabled, CancellationToken cancellationToken)
    {
        // Disabling a user removes them from GetOrderStaffAsync and stops their PIN from matching
        // in SwitchUserByPinAsync.
        var index = workforce.FindIndex(user => user.UserId == userId);
        if (index < 0)
        {
            throw new InvalidOperationException("The user was not found.");
        }

        workforce[index] = workforce[index] with { IsActive = enabled };
        return Task.FromResult(new WorkforceMutationResult(true, enabled ? "User enabled." : "User disabled.", userId));
    }

    /// <summary>
    /// The active users of the roster; the signed-in one is marked.
    /// </summary>
    public Task<IReadOnlyList<OrderStaffSummary>> GetOrderStaffAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<OrderStaffSummary>>(workforce
            .Where(user => user.IsActive)
            .Select(user => new OrderStaffSummary(user.UserId, user.Name, user.Role, user.UserId == signedInUserId))
            .ToArray());

    /// <summary>
    /// Returns fixed credentials and a fixed id; the roster and staffPins are unchanged, and the
    /// PIN is ignored.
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
    /// Waits synchronously on each result in turn: all customers (empty query), vehicles for "MI",
    /// and the open orders.
    /// </summary>
    public Task<NativeSyncSnapshot> SyncSnapshotAsync(CancellationToken cancellationToken)
        => Task.FromResult(new NativeSyncSnapshot(
            SearchCustomersAsync("", cancellationToken).Result,
            SearchVehiclesAsync("", "MI", cancellationToken).Result,
            GetOpenOrdersAsync(cancellationToken).Result));

    /// <summary>
    /// The counts and messages are fixed; no data moves, and the three flags of the authoritative
    /// sync are ignored.
    /// </summary>
    public Task<OperationalSyncResult> SyncOperationalDataAsync(CancellationToken cancellationToken)
        => Task.FromResult(new OperationalSyncResult(8, 0, "Demo operational sync is current."));
    public Task<OperationalSyncResult> SyncAuthoritativeDataAsync(
        CancellationToken cancellationToken,
        bool forceRevision = false,
        bool explicitRepair = false,
        bool allowLegacyFallback = true)
        => Task.FromResult(new OperationalSyncResult(5, 0, "Demo authoritative data is current."));

    /// <summary>
    /// Reports nothing pending, which matches the empty conflict list and the empty replay.
    /// </summary>
    public Task<SyncPendingSummary> GetPendingSyncSummaryAsync(CancellationToken cancellationToken)
        => Task.FromResult(new SyncPendingSummary(0, 0, 0, 0, "None", 0, "", ""));

    public Task<IReadOnlyList<SyncConflict>> GetSyncConflictsAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<SyncConflict>>([]);

    public Task ResolveSyncConflictAsync(long conflictId, string resolution, string note, CancellationToken cancellationToken)
        => Task.CompletedTask;

    public Task<SyncReplayResult> ReplayPendingSyncAsync(CancellationToken cancellationToken)
        => Task.FromResult(new SyncReplayResult(0, 0, 0, "Nothing pending."));

    /// <summary>
    /// Shadow orders always fail here, so callers must handle the exception.
    /// </summary>
    public Task<OfflineOrderPayload> CreateOfflineShadowOrderAsync(OfflineOrderShadowRequest request, CancellationToken cancellationToken)
        => throw new InvalidOperationException("The demonstration API has no encrypted local order store.");

    /// <summary>
    /// Any order id is reported as ready for payment.
    /// </summary>
    public Task<bool> IsOfflineShadowPaymentReadyAsync(int orderId, CancellationToken cancellationToken)
        => Task.FromResult(true);

    /// <summary>
    /// Returning null means no handoff is offered, whatever lines are passed.
    /// </summary>
    public Task<OnlineShadowHandoff?> TryHandoffOfflineShadowForTerminalAsync(int orderId, IReadOnlyList<OfflineOrderShadowLine> visibleLines, CancellationToken cancellationToken)
        => Task.FromResult<OnlineShadowHandoff?>(null);

    public Task<bool> CompleteOfflineShadowHandoffAsync(OnlineShadowHandoff handoff, CancellationToken cancellationToken)
        => Task.FromResult(false);

    /// <summary>
    /// Whether a date falls in a report range: the order-list periods, "last_week", "last_month",
    /// "ytd", or "custom" between the dates given; any other range is today.
    /// </summary>
    private static bool InReportRange(DateTime date, string range, DateTime? from, DateTime? to)
    {
        // Weeks start on Sunday, since DayOfWeek numbers Sunday as 0. On a Wednesday, weekStart is
        // three days back.
        var today = DateTime.Today;
        var weekStart = today.AddDays(-(int)today.DayOfWeek);
        // For example, on the 15th this subtracts 14 days, giving the 1st of the month.
        var monthStart = today.AddDays(1 - today.Day);
        // "last_week" covers the previous Sunday through Saturday, and "last_month" runs from the
        // 1st of last month up to this month's 1st. "ytd" compares only the year, so later dates
        // in this year count too. "custom" includes both ends, and a missing bound becomes today.
        return range switch
        {
            "yesterday" or "current_week" or "current_month" => InPeriod(date, range),
            "last_week" => date.Date >= weekStart.AddDays(-7) && date.Date < weekStart,
            "last_month" => date.Date >= monthStart.AddMonths(-1) && date.Date < monthStart,
            "ytd" => date.Year == today.Year,
            "custom" => date.Date >= (from ?? today).Date && date.Date <= (to ?? today).Date,
            _ => date.Date == today
        };
    }

    /// <summary>
    /// The daily sales report of the closed orders: their lines grouped, counted and totalled by
    /// the same code that groups the workstation's own local sales.
    /// </summary>
    private DailySalesReport DailySales(IEnumerable<MockOrder> closed) =>
        OfflineReportSummaryReconciler.MergeDailySales(
            null,
            closed.Select(order => new OfflineReportSummaryReconciler.LocalOrderRow(
                new OfflineOrderPayload(order.Id, order.Number, order.IsQuickSale ? "quick" : "", order.VehicleId, order.CustomerId, order.Odometer, order.Number, "", "", order.Status, "", "", order.OpenedAt, order.ClosedAt!.Value,
                    order.Lines.Select(line => new OfflineOrderItemPayload(0, line.Name, line.Category, line.Quantity, line.UnitPrice, line.Taxable, line.QuantityLocked)).ToArray(),
                    order.IsWalkIn,
                    ClosedAtUtc: order.ClosedAt),
                Totals(order))).ToArray(),
            DateTime.Today,
            TimeZoneInfo.Local);

    /// <summary>
    /// No bounds are passed, so a "custom" range asked for here covers only today.
    /// </summary>
    public Task<ShiftSummary> GetShiftSummaryAsync(CancellationToken cancellationToken, string range = "today") =>
        Task.FromResult(Summary(range, null, null));

    /// <summary>
    /// The report of a range, worked out from the orders closed or voided in it (with their
    /// payments, refunds and recall differences), the drawer's pay-ins and pay-outs and the
    /// timecards opened in it. Sales are net of refunds, as the period summary counts them.
    /// </summary>
    private ShiftSummary Summary(string range, DateTime? from, DateTime? to)
    {
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        // A blank range becomes "today"; otherwise the range is trimmed but keeps its case, so
        // "Today" falls to the default branch and still means today.
        var normalizedRange = string.IsNullOrWhiteSpace(range) ? "today" : range.Trim();
        // For example, "current_week" becomes "Current Week".
        var rangeLabel = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(normalizedRange.Replace('_', ' '));
        // Orders or entries without a time are left out of every range.
        bool InRange(DateTime? at) => at is { } date && InReportRange(date, normalizedRange, from, to);
        // For example, a total of 120, a recall difference of 5 and a refund of 25 give 100.
        decimal Net(MockOrder order) => Totals(order).Total + order.RecallBalanceDelta - order.RefundedTotal;
        static bool CashOrCard(PaymentLineRequest payment) => payment.MethodType.ToLowerInvariant() is "cash" or "card";
        // An order counts in the range of its close time; a voided order counts in the range of
        // its void time.
        var closed = orders.Values.Where(order => order.Status == "closed" && InRange(order.ClosedAt)).OrderBy(order => order.ClosedAt).ToArray();
        var voided = orders.Values.Where(order => order.Status == "void" && InRange(order.VoidedAt)).ToArray();
        var sales = closed.Sum(Net);
        var refunds = closed.Sum(order => order.RefundedTotal);
        // As in StoreShift, each order's refund reduces cash only up to the cash it paid.
        var cashSales = closed.Sum(CashPaid) - closed.Sum(order => Math.Min(order.RefundedTotal, CashPaid(order)));
        var movements = cashMovements.Where(movement => InRange(movement.At)).ToArray();
        var payIn = movements.Where(movement => movement.Type == "pay_in").Sum(movement => movement.Amount);
        var payOut = movements.Where(movement => movement.Type == "pay_out").Sum(movement => movement.Amount);
        // Unlike the shift's expected cash, this drawer figure leaves out the opening cash.
        var drawer = cashSales + payIn - payOut;
        // With no closed orders the average is 0, which avoids dividing by zero. Otherwise sales
        // of 250 over 3 orders give 83.33.
        var average = closed.Length == 0 ? 0m : decimal.Round(sales / closed.Length, 2);
        var lines = closed.SelectMany(order => order.Lines).ToArray();
        // A timecard falls in the range by its clock-in time, and an open one counts hours up to
        // now.
        IReadOnlyList<TimeClockEntrySummary> timecardsInRange = timecards.Where(card => InRange(card.In)).Select(Timecard).ToArray();
        var paid = closed.Concat(voided).SelectMany(order => order.Payments.Select(payment => (Order: order, Payment: payment))).ToArray();
        // Payments of voided orders are included here and taken back out by cashCardVoids.
        var cashCardSales = paid.Where(row => CashOrCard(row.Payment)).Sum(row => row.Payment.Amount);
        var cashCardVoids = paid.Where(row => row.Order.Status == "void" && CashOrCard(row.Payment)).Sum(row => row.Payment.Amount);
        // Gross sales add the refunds back to the net sales. The net cash-and-card figure is the
        // payments less voids and refunds: for example, 300 paid, 40 of it on voided orders, and
        // 20 refunded give 240. Payment method counts are distinct orders per method pair, and
        // item and category usage group the closed orders' lines.
        return new ShiftSummary(
            drawer,
            closed.Count(order => order.VehicleId is not null),
            closed.Count(order => order.Lines.Any(line => ReportCategoryUsagePolicy.NormalizeCode(line.Category, line.Name) == "engine_oil")),
            orders.Values.Count(order => order.Status == "open"),
            sales,
            closed.SelectMany(order => order.Payments.Select(payment => (order.Id, payment)))
                .GroupBy(row => (row.payment.PaymentMethod, row.payment.MethodType))
                .Select(method => new PaymentMethodTotal(method.Key.PaymentMethod, method.Key.MethodType, method.Select(row => row.Id).Distinct().Count(), method.Sum(row => row.payment.Amount)))
                .ToArray(),
            closed.Sum(order => Totals(order).Subtotal),
            closed.Sum(order => Totals(order).Tax),
            average,
            lines.Length,
            cashSales,
            payIn,
            payOut,
            drawer,
            drawer,
            lines.GroupBy(line => line.Name).Select(item => new ItemUsageSummary(item.Key, item.Sum(line => line.Quantity), item.Sum(line => line.LineTotal))).ToArray(),
            movements.Select(movement => new CashMovementSummary(movement.At.ToString("h:mm tt", invariant), movement.Type, movement.Amount, movement.Notes)).ToArray(),
            closed.Concat(voided)
                .OrderBy(order => order.ClosedAt)
                .Select(order => new OrderTimelineSummary(
                    (order.ClosedAt ?? order.VoidedAt)!.Value.ToString("h:mm tt", invariant),
                    FirstText(order.InvoiceNumber, order.Number),
                    VehicleOf(order)?.DisplayName ?? "",
                    CustomerName(order),
                    order.Status == "void" ? "Void" : "Closed",
                    Net(order),
                    (order.ClosedAt ?? order.VoidedAt)!.Value.ToString("MM/dd/yyyy", invariant)))
                .ToArray(),
            null,
            normalizedRange,
            rangeLabel,
            "",
            "",
            timecardsInRange.Sum(entry => entry.Hours),
            timecardsInRange.Count(entry => string.Equals(entry.Status, "Clocked In", StringComparison.OrdinalIgnoreCase)),
            null,
            timecardsInRange,
            false,
            sales + refunds,
            closed.Sum(order => Totals(order).Discount),
            average,
            average,
            closed.Length,
            closed.Count(order => order.IsQuickSale),
            DailySales(closed),
            refunds,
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
            cashCardSales,
            cashCardVoids,
            refunds,
            cashCardSales - cashCardVoids - refunds,
            paid.OrderByDescending(row => row.Order.ClosedAt)
                .Select(row => new TransactionActivitySummary(
                    row.Order.ClosedAt!.Value.ToString("MM/dd/yyyy", invariant),
                    row.Order.ClosedAt.Value.ToString("h:mm tt", invariant),
                    row.Payment.PaymentMethod + " Sale",
                    row.Payment.Amount))
                .ToArray(),
            false,
            false,
            0,
            null,
            null,
            lines.GroupBy(line => ReportCategoryUsagePolicy.NormalizeCode(line.Category, line.Name))
                .OrderBy(category => ReportCategoryUsagePolicy.Rank(category.Key))
                .Select(category => new CategoryUsageSummary(category.Key, ReportCategoryUsagePolicy.Label(category.Key), category.Sum(line => line.Quantity), category.Sum(line => line.LineTotal), ReportCategoryUsagePolicy.Unit(category.Key)))
                .ToArray(),
            null);
    }
}
