namespace MelreVo;

/// <summary>
/// The in-process back office of the isolated UI automation fixture (and of demo mode when the run
/// id is empty). Everything it answers comes from the records kept below, in memory, for the life
/// of the client: a customer, vehicle or order saved through it is what later searches and lists
/// return. Ids come from one counter.
/// </summary>
public sealed partial class MockTechApiClient : ITechApiClient
{
    /// <summary>
    /// The store's tax rate, the same 6 percent the totals record assumes when none is given.
    /// </summary>
    private const decimal StoreTaxRate = 0.06m;

    private readonly string uiTestRunId;
    private bool isAuthenticated;
    private bool isClockedIn;
    private int lastId = 1000;
    private int lastInvoiceNumber = 5000;
    private readonly List<CustomerSummary> customers = [];
    private readonly List<VehicleSummary> vehicles = [];
    private readonly Dictionary<int, MockOrder> orders = [];

    /// <summary>
    /// The workforce user that the UI test sign-in is, and the one signed in now.
    /// </summary>
    private const int TestUserId = 2;
    private int signedInUserId = TestUserId;

    private readonly List<WorkforceUserSummary> workforce =
    [
        new WorkforceUserSummary(1, "Demo Owner", "admin", "Admin", 1, "Demo", true, false, true, true, "Not clocked in"),
        new WorkforceUserSummary(2, "Demo Technician", "482731", "Tech", 1, "Demo", true, false, true, false, "Clocked in since 8:00 AM", true)
    ];

    /// <summary>
    /// The time clock: one entry per shift of a workforce user, open until the user clocks out.
    /// </summary>
    private readonly List<(long Id, int UserId, DateTime In, DateTime? Out)> timecards = [];

    public MockTechApiClient(string uiTestRunId)
    {
        this.uiTestRunId = (uiTestRunId ?? "").Trim();
    }

    /// <summary>
    /// The back office's billing record for the store. It stays unpaid unless a test marks it
    /// paid, so the subscription answers lock the store as an unpaid one is locked.
    /// </summary>
    internal bool SubscriptionPaid { get; set; }

    private bool IsUiTest => uiTestRunId.Length > 0;

    private string TestBusinessName => IsUiTest ? "Isolated Test Shop" : "Demo";

    private string TestLocationName => IsUiTest ? "Main Location" : "Demo";

    public bool IsAuthenticated => isAuthenticated;

    /// <summary>
    /// The back office runs in this process, so it is never out of reach.
    /// </summary>
    public bool IsOfflineMode => false;

    public NativeConnectionState ConnectionState => NativeConnectionState.Online;

    public bool CanAttemptBackgroundRecovery => false;

    public event EventHandler<CacheAreasChangedEventArgs>? CacheAreasChanged;

    /// <summary>
    /// Signing out ends the session only; the saved records stay for the next sign-in.
    /// </summary>
    public void Logout() => isAuthenticated = false;

    private int NextId() => ++lastId;

    private static string Now() => DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture);

    private static string JoinName(params string?[] parts) =>
        string.Join(" ", parts.Select(part => (part ?? "").Trim()).Where(part => part.Length > 0));

    /// <summary>
    /// Tells the screens that cached answers of these areas are out of date, as the server does
    /// after a price book or catalog change.
    /// </summary>
    private void CacheChanged(params string[] areas) =>
        CacheAreasChanged?.Invoke(this, new CacheAreasChangedEventArgs(areas, 0));

    /// <summary>
    /// One order as the back office keeps it. Status is "open", "quote", "closed" or "void".
    /// </summary>
    private sealed class MockOrder
    {
        public int Id { get; init; }
        public string Status { get; set; } = "open";
        public string InvoiceNumber { get; set; } = "";
        public bool IsQuickSale { get; init; }
        public bool IsWalkIn { get; set; }
        public int? CustomerId { get; set; }
        public int? VehicleId { get; set; }
        public int? Odometer { get; set; }
        public int? FleetAccountId { get; set; }
        public List<InvoiceLine> Lines { get; } = [];
        public string DiscountLabel { get; set; } = "";
        public string CouponCode { get; set; } = "";
        public string DiscountIntentType { get; set; } = "";
        public decimal DiscountIntentValue { get; set; }
        public DateTime OpenedAt { get; init; } = DateTime.Now;
        public DateTime? ClosedAt { get; set; }
        public DateTime? VoidedAt { get; set; }
        public List<PaymentLineRequest> Payments { get; } = [];
        public string PaymentReference { get; set; } = "";
        public decimal RefundedTotal { get; set; }
        public string CashierName { get; set; } = "";
        public string PitName { get; set; } = "";
        public string ReceiptNotes { get; set; } = "";
        public string PrivateComments { get; set; } = "";
        public IReadOnlyList<OrderInspectionResult> Inspection { get; set; } = [];
        public IReadOnlyList<OrderRecommendationResult> Recommendations { get; set; } = [];
        public long RecallSessionId { get; set; }
        public int RecallRevision { get; set; }
        public decimal RecallBalanceDelta { get; set; }
        public string RecallReason { get; set; } = "";
        public bool RewardApplied { get; set; }
        public string Number => Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public bool IsFinalized => OrderHistoryPresentation.IsFinalizedOrderStatus(Status);
    }
}
