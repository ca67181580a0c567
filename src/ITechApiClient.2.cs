/*
 * Declares the contract that screens use to reach the back office. It covers sign-in and staff
 * PINs, the time clock and store shifts, sync and conflict handling, orders, quotes and recalls,
 * vehicles and customers, pricing and the price book, payments, receipts, feedback and remote
 * support. Nearly every operation is asynchronous, returns a result object and takes a
 * CancellationToken, so a caller can give up on a slow request. Four read-only properties and one
 * event let callers observe connection and cache state without making a request. Only the last
 * three members carry a body; an implementing class must supply every other member.
 */
namespace MelreVo;

/// <summary>
/// Many members end with optional parameters after the token. C# fills in an omitted optional
/// argument at the call site from the declaration the compiler binds to. A call made through this
/// interface therefore gets the defaults written here, even if an implementing class declares
/// different ones.
/// </summary>
public interface ITechApiClient
{
    /// <summary>
    /// These properties have only getters, so callers can read them but not set them. Whatever
    /// changes them lives in the implementing class.
    /// </summary>
    bool IsAuthenticated { get; }
    bool IsOfflineMode { get; }
    /// <summary>
    /// Unlike the two boolean flags above, this exposes a state value, so callers can tell apart
    /// more than two conditions.
    /// </summary>
    NativeConnectionState ConnectionState { get; }
    bool CanAttemptBackgroundRecovery { get; }
    /// <summary>
    /// Each subscriber is held by the implementing class for as long as its handler stays attached.
    /// A screen that subscribes with += should detach with -= when it goes away, or the handler
    /// keeps it reachable and keeps being called.
    /// </summary>
    event EventHandler<CacheAreasChangedEventArgs>? CacheAreasChanged;
    /// <summary>
    /// Returns void, so the caller cannot await delivery or learn whether reporting failed.
    /// elapsedMs is a count of milliseconds held in a long. The exception argument may be left out
    /// and then defaults to null.
    /// </summary>
    void ReportClientEvent(string eventType, string severity, string screen, string action, long elapsedMs, string message, Exception? exception = null);
    Task<IReadOnlyList<NativeLogRequest>> GetNativeLogRequestsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The bundle travels as a Base64 string rather than bytes, so the caller encodes the file
    /// first. Every 3 input bytes become 4 characters, so a 3,000-byte log arrives as 4,000
    /// characters. requestId is an int, the same kind of key the request list is expected to carry.
    /// </summary>
    Task<NativeLogUploadResult> UploadNativeLogBundleAsync(int requestId, string fileName, string contentBase64, CancellationToken cancellationToken);
    /// <summary>
    /// Returns a bare int rather than a result object, so the caller gets a number back and no
    /// other details.
    /// </summary>
    Task<int> UploadReadyFitmentAuditsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// businessDate is passed as a string, so the caller is responsible for its format; nothing in
    /// this signature checks it.
    /// </summary>
    Task<bool> FinalizeFitmentAuditShiftCloseAsync(string businessDate, CancellationToken cancellationToken);
    Task<BackendVersionResult> GetBackendVersionAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The token comes before the optional flag here. C# requires optional parameters to follow the
    /// required ones, so callers that want force usually pass it by name. force defaults to false.
    /// </summary>
    Task<CacheVersionsResult> GetCacheVersionsAsync(CancellationToken cancellationToken, bool force = false);
    /// <summary>
    /// Synchronous, unlike most members, so callers can check a feature while building a screen
    /// without awaiting anything.
    /// </summary>
    bool IsFeatureEnabled(string featureKey);
    Task<NativeUpdateActivityResult> ReportUpdateActivityAsync(string eventType, string targetVersion, CancellationToken cancellationToken);
    /// <summary>
    /// Returns a plain Task with no value. Callers learn the outcome only through completion or an
    /// exception, and possibly through the CacheAreasChanged event declared above.
    /// </summary>
    Task RefreshCacheVersionsAsync(CancellationToken cancellationToken, bool force = false);
    Task RefreshLocalReferenceDataAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Synchronous and takes a nullable id, so passing null is a legal call distinct from passing
    /// any account number.
    /// </summary>
    void SetPricingFleetAccount(int? fleetAccountId);
    Task<DeviceRegistrationStatus> GetDeviceRegistrationStatusAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Takes a username, password and location together, so a device is registered under a specific
    /// location in one call. Compare it with GetDeviceRegistrationStatusAsync, which needs no
    /// arguments but the token.
    /// </summary>
    Task<DeviceRegistrationResult> RegisterDeviceAsync(string username, string password, int locationId, CancellationToken cancellationToken);
    Task<LoginResult> LoginAsync(string username, string password, CancellationToken cancellationToken);
    Task<CarfaxConsentState> GetCarfaxConsentAsync(CancellationToken cancellationToken);
    Task<CarfaxConsentResult> AcceptCarfaxTermsAsync(CarfaxConsentState consent, CancellationToken cancellationToken);
    Task<SubscriptionStateResult> GetSubscriptionStateAsync(CancellationToken cancellationToken);
    Task<BusinessBrandingState> GetBusinessBrandingAsync(CancellationToken cancellationToken);
    Task<LoginResult> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken);
    /// <summary>
    /// Switches the signed-in user with only a PIN and returns the same LoginResult type as
    /// LoginAsync and ChangePasswordAsync. Callers can handle all three outcomes the same way.
    /// </summary>
    Task<LoginResult> SwitchUserByPinAsync(string pin, CancellationToken cancellationToken);
    Task<StaffPinChangeResult> ChangeStaffPinAsync(string currentPin, string newPin, CancellationToken cancellationToken);
    /// <summary>
    /// The drawer reason code and note are optional and default to empty strings. A verification
    /// for any purpose can omit them, and a caller that needs them passes them after the token.
    /// </summary>
    Task<ManagerPinVerificationResult> VerifyManagerPinAsync(string pin, string purpose, CancellationToken cancellationToken, string drawerReasonCode = "", string drawerReasonNote = "");

    Task<TimeClockStatus> GetTimeClockStatusAsync(CancellationToken cancellationToken);
    Task<TimeClockStatus> ClockInAsync(CancellationToken cancellationToken);
    Task<TimeClockStatus> ClockOutAsync(CancellationToken cancellationToken);
    Task<StoreShiftStatus> GetStoreShiftStatusAsync(CancellationToken cancellationToken);
    Task<StoreShiftStatus> GetPaymentShiftStatusAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The cash amounts are decimals, which keeps currency values such as 125.10 exact instead of
    /// carrying binary floating-point rounding.
    /// </summary>
    Task<StoreShiftStatus> OpenStoreShiftAsync(decimal openingCash, CancellationToken cancellationToken);
    Task<StoreShiftStatus> CloseStoreShiftAsync(decimal closingCash, CancellationToken cancellationToken);
    /// <summary>
    /// Has the same parameters and result type as CloseStoreShiftAsync. The caller chooses which
    /// close to request by which method it calls, not by a flag.
    /// </summary>
    Task<StoreShiftStatus> CloseStoreShiftWithOpenOrdersAsync(decimal closingCash, CancellationToken cancellationToken);
    Task<IReadOnlyList<WorkforceUserSummary>> GetOwnerWorkforceAsync(CancellationToken cancellationToken);
    Task<WorkforceMutationResult> ManageEmployeeTimeClockAsync(EmployeeTimeClockManagementRequest request, CancellationToken cancellationToken);
    Task<WorkforceMutationResult> CreateWorkforceUserAsync(string name, string role, string username, string temporaryPassword, string pin, CancellationToken cancellationToken);
    Task<WorkforceMutationResult> SetWorkforceUserPinAsync(int userId, string pin, CancellationToken cancellationToken);
    Task<WorkforceMutationResult> SetWorkforceUserStatusAsync(int userId, bool enabled, CancellationToken cancellationToken);
    Task<FirstSetupTechResult> CreateFirstSetupTechAsync(string name, string pin, CancellationToken cancellationToken);
    Task<NativeSyncSnapshot> SyncSnapshotAsync(CancellationToken cancellationToken);
    Task<OperationalSyncResult> SyncOperationalDataAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Of the three trailing flags, forceRevision and explicitRepair default to false but
    /// allowLegacyFallback defaults to true. A caller that omits all three gets fallback enabled
    /// and must pass false by name to turn it off.
    /// </summary>
    Task<OperationalSyncResult> SyncAuthoritativeDataAsync(CancellationToken cancellationToken, bool forceRevision = false, bool explicitRepair = false, bool allowLegacyFallback = true);
    Task<SyncPendingSummary> GetPendingSyncSummaryAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Returns a SyncReplayResult and takes only the token, so the implementation chooses which
    /// pending items to replay; the caller cannot name them.
    /// </summary>
    Task<SyncReplayResult> ReplayPendingSyncAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<SyncConflict>> GetSyncConflictsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Identifies a conflict by a long id. The resolution is a free-form string, so valid values
    /// are whatever the implementation accepts.
    /// </summary>
    Task ResolveSyncConflictAsync(long conflictId, string resolution, string note, CancellationToken cancellationToken);
    /// <summary>
    /// range defaults to the string "today". The default body of GetEndOfDaySummaryAsync at the end
    /// of this interface passes that same value explicitly.
    /// </summary>
    Task<ShiftSummary> GetShiftSummaryAsync(CancellationToken cancellationToken, string range = "today");
    Task<SupervisorDashboardSnapshot> GetSupervisorDashboardAsync(int? locationId, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the same ShiftSummary type as GetShiftSummaryAsync but adds optional from and to
    /// dates. Both are nullable DateTime values that default to null when omitted.
    /// </summary>
    Task<ShiftSummary> GetDailyStatisticsAsync(CancellationToken cancellationToken, string range = "today", DateTime? from = null, DateTime? to = null);
    Task<EmployeeShiftDetail> GetEmployeeShiftDetailAsync(long timeClockId, CancellationToken cancellationToken);
    Task<ReportCostSettings> SaveReportCostSettingsAsync(decimal laborCostPerHour, bool configured, CancellationToken cancellationToken);
    Task<AutoPrintReceiptResult> SetOneScreenOrderAsync(bool enabled, CancellationToken cancellationToken);
    Task<OilSelectionSequenceResult> SetOilSelectionSequenceAsync(string sequence, CancellationToken cancellationToken);
    Task<IReadOnlyList<OpenOrderSummary>> GetOpenOrdersAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<OpenOrderSummary>> GetQuotesAsync(string query, CancellationToken cancellationToken);
    /// <summary>
    /// The next three order-search members share one parameter list: mode, query, period, page and
    /// pageSize. The same arguments can be passed to the search, the cached lookup and the cache
    /// refresh in turn.
    /// </summary>
    Task<IReadOnlyList<OrderSummary>> SearchOrdersAsync(string mode, string query, string period, int page, int pageSize, CancellationToken cancellationToken);
    Task<TransactionPeriodSummary> GetTransactionPeriodSummaryAsync(string period, CancellationToken cancellationToken);
    Task<IReadOnlyList<OrderSummary>> TryGetCachedSearchOrdersAsync(string mode, string query, string period, int page, int pageSize, CancellationToken cancellationToken);
    Task<IReadOnlyList<OrderSummary>> RefreshSearchOrdersCacheAsync(string mode, string query, string period, int page, int pageSize, CancellationToken cancellationToken);
    /// <summary>
    /// Each vehicle-order read has a Fresh twin with an identical signature and result type.
    /// Switching between them changes only which member is called.
    /// </summary>
    Task<IReadOnlyList<OrderSummary>> GetVehicleOrdersAsync(int vehicleId, int customerId, int page, int pageSize, CancellationToken cancellationToken);
    Task<IReadOnlyList<OrderSummary>> GetVehicleOrdersFreshAsync(int vehicleId, int customerId, int page, int pageSize, CancellationToken cancellationToken);
    Task<VehicleOrderDetailResult> GetVehicleOrderDetailAsync(int vehicleId, int customerId, int orderId, CancellationToken cancellationToken);
    Task<VehicleOrderDetailResult> GetVehicleOrderDetailFreshAsync(int vehicleId, int customerId, int orderId, CancellationToken cancellationToken);
    Task<IReadOnlyList<InvoiceLine>> GetOrderItemsAsync(int orderId, CancellationToken cancellationToken);
    Task<OrderRecallSession> StartOrderRecallAsync(int orderId, CancellationToken cancellationToken);
    /// <summary>
    /// Besides the session id, an update carries an int version alongside the full item list. The
    /// caller has to keep the version returned by the previous session result to pass it back.
    /// </summary>
    Task<OrderRecallSession> UpdateOrderRecallAsync(long sessionId, int version, IReadOnlyList<OrderRecallItem> items, CancellationToken cancellationToken);
    Task<OrderRecallSession> GetOrderRecallAsync(long sessionId, CancellationToken cancellationToken);
    Task<OrderRecallSession> AuthorizeOrderRecallAsync(long sessionId, string managerPin, string reason, CancellationToken cancellationToken);
    /// <summary>
    /// paymentMethodId is nullable while paymentMethod and methodType are plain strings, so a
    /// payment can be described by text alone. clientRequestKey is nullable here, unlike the
    /// terminal payment members below.
    /// </summary>
    Task<OrderRecallSession> CollectOrderRecallAsync(long sessionId, decimal amount, int? paymentMethodId, string paymentMethod, string methodType, string reference, string managerPin, string? clientRequestKey, CancellationToken cancellationToken);
    Task<OrderRecallSession> RefundOrderRecallAsync(long sessionId, string managerPin, string? clientRequestKey, CancellationToken cancellationToken);
    /// <summary>
    /// Like AuthorizeOrderRecallAsync, this takes a manager PIN and a reason; the refund and
    /// collect calls take a PIN and a request key instead.
    /// </summary>
    Task<OrderRecallSession> CommitZeroBalanceOrderRecallAsync(long sessionId, string managerPin, string reason, CancellationToken cancellationToken);
    Task<OrderRecallCancelResult> CancelOrderRecallAsync(long sessionId, CancellationToken cancellationToken);
    Task<IReadOnlyList<OrderPhotoSummary>> GetOrderPhotosAsync(int orderId, CancellationToken cancellationToken);
    /// <summary>
    /// Returns raw image bytes rather than a result object, so the caller gets no metadata beyond
    /// what the bytes themselves contain.
    /// </summary>
    Task<byte[]> GetOrderPhotoImageAsync(int photoId, CancellationToken cancellationToken);
    Task<OrderTotalsResult> GetOrderTotalsAsync(int orderId, CancellationToken cancellationToken);
    /// <summary>
    /// Has the same argument and result type as GetOrderTotalsAsync, so the two can be swapped at a
    /// call site without other changes.
    /// </summary>
    Task<OrderTotalsResult> GetCachedOrderTotalsAsync(int orderId, CancellationToken cancellationToken);
    Task<OrderIdentitySummary> GetOrderIdentityAsync(int orderId, CancellationToken cancellationToken);
    Task<InspectionChecklistSettings> GetInspectionChecklistAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<OrderInspectionResult>> GetOrderInspectionAsync(int orderId, CancellationToken cancellationToken);
    Task<OrderCloseoutDetails> GetOrderCloseoutDetailsAsync(int orderId, CancellationToken cancellationToken);
    Task<OrderCloseoutDetails> GetAuthoritativeOrderCloseoutDetailsAsync(int orderId, CancellationToken cancellationToken);

    /// <summary>
    /// Only lookup, state and the token are required. resolvePlate, requireFresh and savedOnly
    /// default to false and fleetAccountId to null, so the short call form requests none of those
    /// options.
    /// </summary>
    Task<IReadOnlyList<VehicleSummary>> SearchVehiclesAsync(string lookup, string? state, CancellationToken cancellationToken, bool resolvePlate = false, int? fleetAccountId = null, bool requireFresh = false, bool savedOnly = false);
    Task<VehicleSummary> DecodeVehicleAsync(string vin, string? plate, CancellationToken cancellationToken);
    /// <summary>
    /// The two catalog-option overloads differ only by the engine argument. A call with four
    /// strings before the token binds here, and one with five binds to the next line.
    /// </summary>
    Task<IReadOnlyList<VehicleCatalogOption>> GetVehicleCatalogOptionsAsync(string step, string? make, string? model, string? year, CancellationToken cancellationToken);
    Task<IReadOnlyList<VehicleCatalogOption>> GetVehicleCatalogOptionsAsync(string step, string? make, string? model, string? year, string? engine, CancellationToken cancellationToken);
    Task<IReadOnlyList<CustomerSummary>> SearchCustomersAsync(string query, CancellationToken cancellationToken);
    Task<CustomerSummary> GetCustomerAsync(int customerId, CancellationToken cancellationToken);
    Task<RewardStatus> GetRewardStatusAsync(int customerId, int? vehicleId, int? orderId, CancellationToken cancellationToken);
    /// <summary>
    /// replaceExisting must always be passed; it has no default. vehicleId and orderId are nullable
    /// ints, so enrollment can be requested without either.
    /// </summary>
    Task<RewardStatus> EnrollRewardAsync(int customerId, int? vehicleId, int programId, bool replaceExisting, int? orderId, CancellationToken cancellationToken);
    Task<RewardApplyResult> ApplyRewardAsync(int customerId, int? vehicleId, int orderId, CancellationToken cancellationToken);
    Task<RewardApplyResult> UnapplyRewardAsync(int customerId, int? vehicleId, int orderId, CancellationToken cancellationToken);
    Task<RewardStatus> GetRewardVisitResultAsync(int orderId, CancellationToken cancellationToken);
    Task<IReadOnlyList<FleetAccountSummary>> SearchFleetAccountsAsync(string query, CancellationToken cancellationToken);
    /// <summary>
    /// Paged by offset and limit, while the list form on the previous line returns every match for
    /// the query in one list.
    /// </summary>
    Task<FleetAccountPage> SearchFleetAccountsPageAsync(string query, int offset, int limit, CancellationToken cancellationToken);
    Task<FleetAccountDetailResult> GetFleetAccountDetailAsync(int fleetAccountId, CancellationToken cancellationToken);
    Task<FleetAccountDeleteResult> DeleteFleetAccountAsync(int fleetAccountId, string clientKey, CancellationToken cancellationToken);
    /// <summary>
    /// Combines paging by offset and limit with a view string and a filter object, all of which
    /// must be supplied.
    /// </summary>
    Task<FleetOrderPage> GetFleetAccountOrdersPageAsync(int fleetAccountId, string view, int offset, int limit, FleetInvoiceFilterCriteria filter, CancellationToken cancellationToken);
    /// <summary>
    /// serviceOrderId is an optional trailing argument defaulting to null. The same call records a
    /// payment either on the account as a whole or against one order.
    /// </summary>
    Task<FleetAccountPaymentResult> AddFleetAccountPaymentAsync(int fleetAccountId, decimal amount, string paymentMethod, string reference, CancellationToken cancellationToken, int? serviceOrderId = null);
    /// <summary>
    /// The batch form takes a list of order ids and an expectedAmount. The caller states the total
    /// it believes the listed orders come to.
    /// </summary>
    Task<FleetAccountPaymentResult> AddFleetAccountBatchPaymentAsync(int fleetAccountId, IReadOnlyList<int> serviceOrderIds, decimal expectedAmount, string paymentMethod, string reference, CancellationToken cancellationToken);
    Task<IReadOnlyList<PaymentMethodSummary>> GetPaymentMethodsAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<ValorTerminalSummary>> GetValorTerminalsAsync(CancellationToken cancellationToken);
    Task<DejavooOpenBatchResult> GetDejavooOpenBatchAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Both the order id and the terminal id are required. clientRequestKey is a non-nullable
    /// string, and the invoice snapshot may be null.
    /// </summary>
    Task<TerminalPaymentResult> StartTerminalPaymentAsync(int orderId, int terminalId, decimal amount, string clientRequestKey, IReadOnlyList<InvoiceCloseItemSnapshot>? invoiceSnapshot, CancellationToken cancellationToken);
    Task<TerminalPaymentResult> GetTerminalPaymentStatusAsync(int orderId, int attemptId, CancellationToken cancellationToken);
    /// <summary>
    /// Lets the caller find an attempt by order, terminal and its own request key when it never
    /// received an attempt id from the start call. lookupOnly has no default and must be given each
    /// time.
    /// </summary>
    Task<TerminalPaymentResult> GetTerminalPaymentStatusByRequestAsync(int orderId, int terminalId, string clientRequestKey, bool lookupOnly, CancellationToken cancellationToken);
    /// <summary>
    /// Cancels by the same order, terminal and request key triple used for the status lookup, not
    /// by attempt id.
    /// </summary>
    Task<TerminalPaymentResult> CancelTerminalPaymentAsync(int orderId, int terminalId, string clientRequestKey, CancellationToken cancellationToken);
    Task<FleetAccountSummary> CreateFleetAccountAsync(FleetAccountProfile profile, CancellationToken cancellationToken);
    Task<FleetAccountSummary> UpdateFleetAccountAsync(int fleetAccountId, string clientKey, FleetAccountProfile profile, CancellationToken cancellationToken);
    /// <summary>
    /// After the token, every filter is optional. fleetAccountId defaults to null, search to an
    /// empty string, and limit and offset to 0.
    /// </summary>
    Task<IReadOnlyList<VehicleSummary>> GetCustomerVehiclesAsync(int customerId, CancellationToken cancellationToken, int? fleetAccountId = null, string search = "", int limit = 0, int offset = 0);
    Task<VehicleAssociationResult> DeleteCustomerVehicleAsync(int customerId, int vehicleId, CancellationToken cancellationToken);
    /// <summary>
    /// Only names, phone, email and address are required. City, state and postal code default to
    /// empty strings, and autoEmailReceipt to false.
    /// </summary>
    Task<CustomerSummary> CreateCustomerAsync(string firstName, string lastName, string phone, string email, string address, CancellationToken cancellationToken, string city = "", string state = "", string postalCode = "", bool autoEmailReceipt = false);
    /// <summary>
    /// Update makes city, state and postal code required positional arguments that come before the
    /// token, while the create call above leaves them optional after it.
    /// </summary>
    Task<CustomerSummary> UpdateCustomerAsync(int customerId, string firstName, string lastName, string phone, string email, string address, string city, string state, string postalCode, CancellationToken cancellationToken, bool autoEmailReceipt = false);
    /// <summary>
    /// A manual vehicle, walk-in and dealer-plate flags and a list of confirmed vehicle ids can all
    /// be left out. confirmedVehicleIds defaults to null rather than an empty list.
    /// </summary>
    Task<VehicleSummary> CreateVehicleAsync(int customerId, string lookup, int? odometer, string? licensePlate, string? state, CancellationToken cancellationToken, VehicleSummary? manualVehicle = null, bool isWalkIn = false, bool isDealerPlate = false, IReadOnlyList<int>? confirmedVehicleIds = null);
    Task<VehicleSummary> UpdateVehicleVinAsync(VehicleSummary vehicle, string vin, CancellationToken cancellationToken);
    Task<VehicleSummary> UpdateVehicleCarfaxReportingAsync(VehicleSummary vehicle, bool enabled, CancellationToken cancellationToken);
    Task<VehicleSummary> UpdateVehicleIdentifierAsync(VehicleSummary vehicle, int fleetAccountId, string value, CancellationToken cancellationToken);
    Task<VehicleSummary> ResolveCarfaxVehicleIdentityAsync(VehicleSummary sourceVehicle, VehicleSummary candidate, bool samePhysicalVehicle, CancellationToken cancellationToken);
    Task<VehicleSummary> ReplaceOrderVehicleIdentityAsync(int orderId, VehicleSummary sourceVehicle, string mode, VehicleSummary replacement, CancellationToken cancellationToken);
    /// <summary>
    /// Every option after the token defaults to null or false. A plain plate change needs only the
    /// vehicle, plate, state and token.
    /// </summary>
    Task<VehicleSummary> UpdateVehiclePlateAsync(VehicleSummary vehicle, string plate, string? state, CancellationToken cancellationToken, IReadOnlyList<int>? confirmedVehicleIds = null, int? fleetAccountId = null, string? identifierValue = null, bool isDealerPlate = false);
    /// <summary>
    /// The two profile overloads take nullable strings. Seven strings after the vehicle bind here
    /// and eight bind to the next line, which adds driveType before vin. Passing null literals by
    /// position makes the argument count the only thing that decides the overload.
    /// </summary>
    Task<VehicleSummary> CompleteVehicleProfileAsync(VehicleSummary vehicle, string? year, string? make, string? model, string? trim, string? engine, string? vin, CancellationToken cancellationToken);
    Task<VehicleSummary> CompleteVehicleProfileAsync(VehicleSummary vehicle, string? year, string? make, string? model, string? trim, string? engine, string? driveType, string? vin, CancellationToken cancellationToken);
    Task<VehicleSummary> ConfirmMissingVehicleEngineAsync(VehicleSummary vehicle, VehicleCatalogOption engineOption, CancellationToken cancellationToken);
    Task<VehicleSpecsResult> GetVehicleSpecsAsync(int vehicleId, CancellationToken cancellationToken);
    Task<IReadOnlyList<ManufacturerMaintenanceRecommendation>> GetManufacturerRecommendationsAsync(int vehicleId, CancellationToken cancellationToken);
    /// <summary>
    /// Takes a whole VehicleSummary instead of a vehicle id, so recommendations can be requested
    /// for a vehicle that has no id yet.
    /// </summary>
    Task<IReadOnlyList<ManufacturerMaintenanceRecommendation>> GetManufacturerRecommendationsForIdentityAsync(VehicleSummary vehicle, CancellationToken cancellationToken);
    Task<IReadOnlyList<ProductSummary>> GetSpecFitmentProductsAsync(int vehicleId, CancellationToken cancellationToken);
    /// <summary>
    /// customerId is optional and nullable, defaulting to null, both here and on the report call
    /// below.
    /// </summary>
    Task<IReadOnlyList<VehicleHistoryLine>> GetVehicleHistoryAsync(int vehicleId, CancellationToken cancellationToken, int? customerId = null);
    Task<VehicleHistoryReportResult> GetVehicleHistoryReportAsync(int vehicleId, CancellationToken cancellationToken, int? customerId = null);
    Task<OilResetResult> GetOilResetAsync(int vehicleId, int? orderId, CancellationToken cancellationToken);
    Task<DiagramImageResult> GetVehicleDiagramAsync(int vehicleId, string kind, CancellationToken cancellationToken);
    Task<Obd2CodeResult> LookupObd2CodeAsync(string code, CancellationToken cancellationToken);
    /// <summary>
    /// The oil product calls take quarts as a nullable decimal, so a caller without a known
    /// capacity passes null instead of zero.
    /// </summary>
    Task<IReadOnlyList<ProductSummary>> GetOilViscositiesAsync(decimal? quarts, CancellationToken cancellationToken);
    Task<IReadOnlyList<ProductSummary>> GetOilTypeProductsAsync(string viscosity, decimal? quarts, CancellationToken cancellationToken);
    Task<IReadOnlyList<ProductSummary>> GetOilTypeChoiceProductsAsync(decimal? quarts, CancellationToken cancellationToken);
    /// <summary>
    /// Adds an oilType string to the overload above. Callers that omit it get the shorter overload,
    /// not a default value.
    /// </summary>
    Task<IReadOnlyList<ProductSummary>> GetOilTypeChoiceProductsAsync(decimal? quarts, string oilType, CancellationToken cancellationToken);
    Task<IReadOnlyList<ProductSummary>> GetOilProductsAsync(string viscosity, decimal? quarts, CancellationToken cancellationToken);
    /// <summary>
    /// Adds a nullable vehicle id to the viscosity and quarts overload above; the shorter form has
    /// no vehicle at all.
    /// </summary>
    Task<IReadOnlyList<ProductSummary>> GetOilProductsAsync(string viscosity, decimal? quarts, int? vehicleId, CancellationToken cancellationToken);
    /// <summary>
    /// allBrands defaults to false, so a call that leaves it out requests the narrower brand set.
    /// </summary>
    Task<IReadOnlyList<ProductSummary>> GetFilterProductsAsync(string viscosity, int? vehicleId, CancellationToken cancellationToken, bool allBrands = false);
    Task<IReadOnlyList<ActionCard>> GetServiceCategoriesAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<ActionCard>> GetPriceBookCategoriesAsync(CancellationToken cancellationToken);
    Task<StoreWorkflowSettings> GetStoreWorkflowSettingsAsync(CancellationToken cancellationToken);
    Task<StickerOilMappingSettings> GetStickerOilMappingsAsync(CancellationToken cancellationToken);
    Task<ServiceCategoryDisplayResult> SetServiceCategoryDisplayAsync(string category, string displayName, bool hidden, CancellationToken cancellationToken);
    Task<CustomServiceEntryResult> CreateCustomServiceEntryAsync(string parentCategoryId, bool isParent, string name, decimal price, CancellationToken cancellationToken);
    /// <summary>
    /// Unlike CreateCustomServiceEntryAsync, this takes an entry id, a taxable flag and an icon
    /// key, so one call carries every editable field of an entry.
    /// </summary>
    Task<CustomServiceEntryResult> SavePriceBookEntryAsync(string entryId, string parentCategoryId, bool isParent, string name, decimal price, bool taxable, string iconKey, CancellationToken cancellationToken);
    Task<PriceBookCategoryMutationResult> ChangePriceBookCategoryStateAsync(string category, bool enable, CancellationToken cancellationToken);
    Task<PriceBookSetupVisibilityResult> SetPriceBookSetupVisibilityAsync(string category, bool hidden, CancellationToken cancellationToken);
    /// <summary>
    /// direction is a string, so the accepted values are whatever the implementation recognises.
    /// hiddenView tells it which list the category is being moved within.
    /// </summary>
    Task<PriceBookCategoryOrderResult> MovePriceBookCategoryAsync(string category, string direction, bool hiddenView, CancellationToken cancellationToken);
    /// <summary>
    /// Sends a collection of updates in one call rather than one request per charge.
    /// </summary>
    Task<PriceBookServiceChargeSaveResult> SavePriceBookServiceChargesAsync(IReadOnlyCollection<PriceBookServiceChargeUpdate> charges, CancellationToken cancellationToken);
    Task<PriceBookProductMutationResult> DeletePriceBookProductAsync(string productId, CancellationToken cancellationToken);
    Task<IReadOnlyList<ProductSummary>> GetServiceProductsAsync(string category, int? vehicleId, CancellationToken cancellationToken);
    Task<IReadOnlyList<ProductSummary>> GetPriceBookServiceProductsAsync(string category, CancellationToken cancellationToken);
    Task<PreferredBrandSettings> GetPreferredBrandsAsync(CancellationToken cancellationToken);
    Task<PreferredBrandSettings> SavePreferredBrandsAsync(IReadOnlyCollection<string> brandCodes, CancellationToken cancellationToken);
    Task<PreferredBrandSettings> GetOilPreferredBrandsAsync(CancellationToken cancellationToken);
    Task<PreferredBrandSettings> SaveOilPreferredBrandsAsync(IReadOnlyCollection<string> brandCodes, CancellationToken cancellationToken);
    Task<StickerDesignSettings> GetStickerDesignAsync(CancellationToken cancellationToken);
    Task<StickerDesignSettings> SaveStickerDesignAsync(StickerDesignSettings design, CancellationToken cancellationToken);
    Task<OilPricingAdminSettings> GetOilPricingAdminAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Every rule field must be passed, including both the per-quart price and the base-quarts,
    /// base-price and extra-quart set. A caller passes values for all of them whichever pricingMode
    /// it chooses.
    /// </summary>
    Task<OilPricingAdminSettings> SaveOilPricingRuleAsync(int ruleId, string brandCode, string brandName, string oilType, string viscosity, string pricingMode, decimal perQuartPrice, decimal baseQuarts, decimal basePrice, decimal extraQuartPrice, bool taxable, bool active, CancellationToken cancellationToken);
    Task<IReadOnlyList<ProductSummary>> SearchPricingProductsAsync(string query, CancellationToken cancellationToken);
    Task<IReadOnlyList<ProductSummary>> BrowsePricingCatalogAsync(string stage, string category, string viscosity, string brand, string query, CancellationToken cancellationToken);
    Task<ProductSummary> CreatePricingProductAsync(string category, string categoryName, string viscosity, string brand, string partNumber, string description, decimal price, string sourceContext, int? vehicleId, CancellationToken cancellationToken);
    /// <summary>
    /// The store form carries stockQuantity; the price-book form on the next line has the same
    /// pricing fields without it.
    /// </summary>
    Task<ProductSummary> SaveProductPriceAsync(string productId, decimal unitPrice, decimal stockQuantity, bool taxable, bool priceLocked, string pricingMode, decimal? baseQuarts, decimal? basePrice, decimal? extraQuartPrice, CancellationToken cancellationToken);
    Task<ProductSummary> SavePriceBookProductPriceAsync(string productId, decimal unitPrice, bool taxable, bool priceLocked, string pricingMode, decimal? baseQuarts, decimal? basePrice, decimal? extraQuartPrice, CancellationToken cancellationToken);

    /// <summary>
    /// The customer and fleet account are optional whole objects, not ids, and odometer is a
    /// nullable int that may be null.
    /// </summary>
    Task<OrderCreateResult> CreateQuickOrderAsync(int? odometer, CancellationToken cancellationToken, CustomerSummary? customer = null, FleetAccountSummary? fleetAccount = null);
    /// <summary>
    /// The flags updateVehicleOwner, updateFleetAccount and clearVehicle default to false. A call
    /// that passes only ids attaches context without asking for owner or fleet changes or clearing
    /// the vehicle.
    /// </summary>
    Task<OrderCreateResult> AttachOrderContextAsync(int orderId, int? customerId, int? vehicleId, CancellationToken cancellationToken, int? odometer = null, bool updateVehicleOwner = false, int? fleetAccountId = null, string fleetAccountClientKey = "", bool updateFleetAccount = false, bool clearVehicle = false, int? expectedVehicleCustomerId = null);
    Task<OrderPriceImpactResult> GetOrderPriceImpactAsync(int orderId, CancellationToken cancellationToken);
    Task<OrderCreateResult> StartOrderAsync(int vehicleId, int? customerId, int? odometer, bool isWalkIn, int? fleetAccountId, CancellationToken cancellationToken);
    /// <summary>
    /// Only the first eight arguments and the token are required; the pricing, stock and label
    /// details are trailing options. Callers commonly name them, because their order is long and
    /// mostly strings.
    /// </summary>
    Task<OrderCreateResult> AddItemAsync(int orderId, string name, decimal quantity, decimal price, bool taxable, string? category, bool quantityLocked, bool priceLocked, CancellationToken cancellationToken, string pricingMode = "", string pricingDetail = "", decimal? baseQuarts = null, decimal? basePrice = null, decimal? extraQuartPrice = null, int? stockItemId = null, string productReference = "", bool persistEnteredPricing = false, string pricingBrand = "", string oilType = "", string viscosity = "", string receiptLabel = "");
    /// <summary>
    /// queueOnConnectivityFailure defaults to true while manualInvoiceEdit defaults to false. A
    /// caller must pass false by name to opt out of queueing.
    /// </summary>
    Task<OrderCreateResult> UpdateItemAsync(int orderId, int itemId, decimal quantity, decimal price, bool taxable, CancellationToken cancellationToken, string pricingMode = "", string pricingDetail = "", decimal? baseQuarts = null, decimal? basePrice = null, decimal? extraQuartPrice = null, bool persistEnteredPricing = false, string pricingBrand = "", string oilType = "", string viscosity = "", bool manualInvoiceEdit = false, bool queueOnConnectivityFailure = true);
    /// <summary>
    /// Takes the base-quarts, base-price and extra-quart values as required decimals, where the
    /// general item update makes them optional.
    /// </summary>
    Task<OrderCreateResult> UpdateMetricOilPackageAsync(int orderId, int itemId, decimal quantity, bool taxable, decimal baseQuarts, decimal basePrice, decimal extraQuartPrice, string pricingDetail, string pricingBrand, string oilType, string viscosity, CancellationToken cancellationToken, bool manualInvoiceEdit = false, bool queueOnConnectivityFailure = true);
    Task<OrderCreateResult> DeleteItemAsync(int orderId, int itemId, CancellationToken cancellationToken);
    Task<OrderCreateResult> DeleteMetricOilPackageAsync(int orderId, int itemId, CancellationToken cancellationToken);
    Task<OrderCreateResult> ApplyInvoiceBulkActionAsync(int orderId, string action, CancellationToken cancellationToken);
    Task<OrderCreateResult> DeleteOpenOrderAsync(int orderId, CancellationToken cancellationToken);
    Task<OrderCreateResult> SaveQuoteAsync(int orderId, CancellationToken cancellationToken);
    Task<OrderCreateResult> ConvertQuoteAsync(int orderId, CancellationToken cancellationToken);
    Task<IReadOnlyList<OrderStaffSummary>> GetOrderStaffAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Takes an optional invoice snapshot of the same type the close calls accept, so the same
    /// snapshot can be passed to both steps.
    /// </summary>
    Task<OrderTotalsResult> PrepareInvoiceForPaymentAsync(int orderId, IReadOnlyList<InvoiceCloseItemSnapshot>? invoiceSnapshot, CancellationToken cancellationToken);
    Task<PaymentResult> CloseOrderAsync(int orderId, string paymentMethod, string? reference, int? terminalId, OrderStaffAssignment? staff, CancellationToken cancellationToken, IReadOnlyList<InvoiceCloseItemSnapshot>? invoiceSnapshot = null);
    /// <summary>
    /// Takes a list of payment lines instead of one method string and terminal, so a single close
    /// can carry more than one payment.
    /// </summary>
    Task<PaymentResult> CloseOrderWithPaymentsAsync(int orderId, IReadOnlyList<PaymentLineRequest> payments, string? reference, OrderStaffAssignment? staff, CancellationToken cancellationToken, IReadOnlyList<InvoiceCloseItemSnapshot>? invoiceSnapshot = null);
    Task<AutoPrintReceiptResult> SetAutoPrintReceiptAsync(bool enabled, CancellationToken cancellationToken);
    Task<AutoPrintReceiptResult> SetAutoPrintStickerAsync(bool enabled, CancellationToken cancellationToken);
    Task<AutoPrintReceiptResult> SetCustomStickerVisibilityAsync(bool enabled, CancellationToken cancellationToken);
    Task<OrderReceiptNotesResult> SetOrderReceiptNotesAsync(int orderId, string receiptNotes, CancellationToken cancellationToken);
    /// <summary>
    /// Receipt notes, private comments, inspection results and recommendations are sent together.
    /// Each save replaces the whole closeout in one call.
    /// </summary>
    Task<OrderCloseoutResult> SetOrderCloseoutAsync(int orderId, string receiptNotes, string privateComments, IReadOnlyList<OrderInspectionResult> inspectionResults, IReadOnlyList<OrderRecommendationResult> recommendations, CancellationToken cancellationToken);
    /// <summary>
    /// email is nullable, so a caller may send null instead of an address.
    /// </summary>
    Task<ReceiptEmailResult> EmailReceiptAsync(int orderId, string? email, CancellationToken cancellationToken);
    Task<FeedbackThreadsResult> GetFeedbackThreadsAsync(CancellationToken cancellationToken);
    Task<FeedbackThreadResult> GetFeedbackThreadAsync(int feedbackId, CancellationToken cancellationToken);
    Task<FeedbackThreadResult> CreateFeedbackThreadAsync(string subject, string category, string message, string screen, string appVersion, string stationName, CancellationToken cancellationToken);
    Task<FeedbackThreadResult> ReplyFeedbackThreadAsync(int feedbackId, string message, CancellationToken cancellationToken);
    Task<FeedbackResult> SubmitFeedbackAsync(string message, string screen, string appVersion, string stationName, CancellationToken cancellationToken);
    Task<RemoteSupportStatus> RequestRemoteSupportAsync(int? feedbackId, CancellationToken cancellationToken);
    /// <summary>
    /// Each remote-support call after the request takes the request id and the clientToken
    /// together. A caller has to keep both from the initial request.
    /// </summary>
    Task<RemoteSupportStatus> WaitForRemoteSupportAsync(int requestId, string clientToken, CancellationToken cancellationToken);
    /// <summary>
    /// The frame is passed as bytes the caller has already encoded as JPEG.
    /// </summary>
    Task<RemoteSupportStatus> UploadRemoteSupportFrameAsync(int requestId, string clientToken, byte[] jpeg, CancellationToken cancellationToken);
    Task<RemoteSupportStatus> EndRemoteSupportAsync(int requestId, string clientToken, string? reason, CancellationToken cancellationToken);

    /// <summary>
    /// Takes only the token, so the implementation decides which screenshot request, if any, to
    /// return.
    /// </summary>
    Task<RemoteScreenshotStatus> PollRemoteScreenshotAsync(CancellationToken cancellationToken);
    Task<RemoteScreenshotStatus> RespondRemoteScreenshotAsync(int requestId, bool approved, CancellationToken cancellationToken);
    Task<RemoteScreenshotStatus> UploadRemoteScreenshotAsync(int requestId, byte[] jpeg, CancellationToken cancellationToken);
    /// <summary>
    /// Takes both a fixed amount and a percent, plus a coupon code, label and reason. All must be
    /// supplied on each call.
    /// </summary>
    Task<OrderCreateResult> ApplyDiscountAsync(int orderId, decimal amount, decimal percent, string couponCode, string label, string reason, CancellationToken cancellationToken);
    Task<OrderCreateResult> RemoveDiscountAsync(int orderId, CancellationToken cancellationToken);
    /// <summary>
    /// Void and refund both need a manager PIN, a reason and a caller-chosen clientRequestKey. For
    /// refunds, itemId is nullable, so null means the amount is not tied to one line.
    /// </summary>
    Task<AdjustmentResult> VoidOrderAsync(int orderId, string managerPin, string reason, string clientRequestKey, CancellationToken cancellationToken);
    Task<AdjustmentResult> RefundOrderAsync(int orderId, int? itemId, decimal amount, string managerPin, string reason, string clientRequestKey, CancellationToken cancellationToken);
    /// <summary>
    /// The movement type and category are strings, while reference and notes are nullable and may
    /// be null.
    /// </summary>
    Task<CashResult> RecordCashAsync(string type, decimal amount, string category, string? reference, string? notes, CancellationToken cancellationToken);
    /// <summary>
    /// Synchronous and returns void, so callers cannot await any cleanup it starts.
    /// </summary>
    void Logout();
    /// <summary>
    /// A default body: a class that implements this interface without declaring this member uses
    /// it. The call then simply forwards to GetShiftSummaryAsync with range "today", the same as
    /// that method's own default. Default members can only be called through a reference typed as
    /// this interface, not through the implementing class type.
    /// </summary>
    public Task<ShiftSummary> GetEndOfDaySummaryAsync(CancellationToken cancellationToken) => GetShiftSummaryAsync(cancellationToken, "today");
    /// <summary>
    /// Returns a task that has already faulted, so the call itself does not throw. Awaiting the
    /// result throws InvalidOperationException, while a caller that never awaits or inspects the
    /// task sees nothing. reportType and the token are not used.
    /// </summary>
    public Task<StockReportViewResult> CreateStockReportViewAsync(string reportType, CancellationToken cancellationToken) => Task.FromException<StockReportViewResult>(new InvalidOperationException("Online report preview is unavailable in this client."));
    /// <summary>
    /// Returns an already-completed task and does nothing, ignoring the vehicle id and the token.
    /// Awaiting it finishes at once unless the implementing class declares its own version.
    /// </summary>
    public Task WarmVehicleServiceSnapshotAsync(int vehicleId, CancellationToken cancellationToken) => Task.CompletedTask;
}
