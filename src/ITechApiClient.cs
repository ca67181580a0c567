/*
 * Defines the single asynchronous contract through which the workstation screens reach the shop's
 * backend and local data: sign-in and staff PINs, shifts and time clock, orders and invoices,
 * vehicles and customers, pricing setup, payments, sync and support. Nearly every operation
 * returns a Task and takes a CancellationToken, and callers read connection and offline state
 * through the properties at the top. Most members are abstract. A tail of default-implemented
 * members gives a fallback for clients without local storage or converged card payments. Those
 * defaults either return null, false or a completed task, forward to another member, or return a
 * faulted task with an InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelreVo;

/// <summary>
/// Implementations must supply every abstract member. The members with bodies, including the
/// rememberMe LoginAsync overload, are default interface members, so they are reached only through
/// an ITechApiClient reference unless the implementing class declares its own.
/// </summary>
public interface ITechApiClient
{
    /// <summary>
    /// Read synchronously, with no await, so a caller gets whatever the implementer holds at that
    /// moment.
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// A plain flag kept apart from ConnectionState, so a caller may need to consult both to judge
    /// whether a backend call can succeed.
    /// </summary>
    bool IsOfflineMode { get; }

    NativeConnectionState ConnectionState { get; }

    /// <summary>
    /// Synchronous, like the other state properties, so it can be checked before starting any
    /// recovery work.
    /// </summary>
    bool CanAttemptBackgroundRecovery { get; }

    /// <summary>
    /// Uses the standard EventHandler pattern. Subscribers must unsubscribe themselves, because the
    /// interface offers no other way to drop handlers.
    /// </summary>
    event EventHandler<CacheAreasChangedEventArgs> CacheAreasChanged;

    /// <summary>
    /// One of the few synchronous operations here: it returns void and takes no token, so the
    /// caller cannot await or cancel it. The exception argument is optional and defaults to null.
    /// </summary>
    void ReportClientEvent(string eventType, string severity, string screen, string action, long elapsedMs, string message, Exception? exception = null);

    Task<IReadOnlyList<NativeLogRequest>> GetNativeLogRequestsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The bundle is sent as a base64 string, so the caller must encode the file bytes before the
    /// call.
    /// </summary>
    Task<NativeLogUploadResult> UploadNativeLogBundleAsync(int requestId, string fileName, string contentBase64, CancellationToken cancellationToken);

    Task<int> UploadReadyFitmentAuditsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// businessDate is passed as a string rather than a DateTime, so its format is whatever the
    /// implementer expects.
    /// </summary>
    Task<bool> FinalizeFitmentAuditShiftCloseAsync(string businessDate, CancellationToken cancellationToken);

    Task<BackendVersionResult> GetBackendVersionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// force defaults to false, so callers that omit it get the implementer's non-forced behaviour.
    /// The token comes before the flag so the flag can stay optional.
    /// </summary>
    Task<CacheVersionsResult> GetCacheVersionsAsync(CancellationToken cancellationToken, bool force = false);

    /// <summary>
    /// afterId is a long cursor. Each call asks for what comes after the id the caller passes.
    /// </summary>
    Task<StationBroadcastPollResult> GetNextBroadcastAsync(long afterId, CancellationToken cancellationToken);

    /// <summary>
    /// Synchronous, so it answers from state the implementer already holds and makes no backend
    /// call through this signature.
    /// </summary>
    bool IsFeatureEnabled(string featureKey);

    Task<NativeUpdateActivityResult> ReportUpdateActivityAsync(string eventType, string targetVersion, CancellationToken cancellationToken);

    /// <summary>
    /// Shares the force flag with GetCacheVersionsAsync but returns a plain Task, so any outcome is
    /// visible only through side effects or the CacheAreasChanged event.
    /// </summary>
    Task RefreshCacheVersionsAsync(CancellationToken cancellationToken, bool force = false);

    Task RefreshLocalReferenceDataAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Synchronous and void, with a nullable id. What null means is left to the implementer.
    /// </summary>
    void SetPricingFleetAccount(int? fleetAccountId);

    Task<DeviceRegistrationStatus> GetDeviceRegistrationStatusAsync(CancellationToken cancellationToken);

    Task<DeviceRegistrationResult> RegisterDeviceAsync(string username, string password, int locationId, CancellationToken cancellationToken);

    /// <summary>
    /// This three-argument overload is where the default rememberMe overload forwards. An
    /// implementer that overrides only this one therefore gives both overloads the same behaviour.
    /// </summary>
    Task<LoginResult> LoginAsync(string username, string password, CancellationToken cancellationToken);

    /// <summary>
    /// rememberMe keeps the workstation account for automatic sign-in. By default it is not kept
    /// and the sign-in is the plain one.
    /// </summary>
    Task<LoginResult> LoginAsync(string username, string password, bool rememberMe, CancellationToken cancellationToken) => LoginAsync(username, password, cancellationToken);

    Task<CarfaxConsentState> GetCarfaxConsentAsync(CancellationToken cancellationToken);

    Task<CarfaxConsentResult> AcceptCarfaxTermsAsync(CarfaxConsentState consent, CancellationToken cancellationToken);

    Task<SubscriptionStateResult> GetSubscriptionStateAsync(CancellationToken cancellationToken);

    Task<BusinessBrandingState> GetBusinessBrandingAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Returns LoginResult, the same type as sign-in, so callers can handle a password change with
    /// the same result logic.
    /// </summary>
    Task<LoginResult> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken);

    /// <summary>
    /// Also returns LoginResult, so switching staff by PIN is handled like a sign-in.
    /// </summary>
    Task<LoginResult> SwitchUserByPinAsync(string pin, CancellationToken cancellationToken);

    Task<StaffPinChangeResult> ChangeStaffPinAsync(string currentPin, string newPin, CancellationToken cancellationToken);

    /// <summary>
    /// The two drawer reason strings default to empty strings, not null. The token sits before them
    /// so they can stay optional.
    /// </summary>
    Task<ManagerPinVerificationResult> VerifyManagerPinAsync(string pin, string purpose, CancellationToken cancellationToken, string drawerReasonCode = "", string drawerReasonNote = "");

    /// <summary>
    /// The only abstract member whose token defaults, so it can be called with no arguments.
    /// </summary>
    Task<TimeClockStatus> GetTimeClockStatusAsync(CancellationToken cancellationToken = default);

    Task<TimeClockStatus> ClockInAsync(CancellationToken cancellationToken);

    Task<TimeClockStatus> ClockOutAsync(CancellationToken cancellationToken);

    Task<StoreShiftStatus> GetStoreShiftStatusAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Returns the same StoreShiftStatus type as GetStoreShiftStatusAsync, so one status view can
    /// show either result.
    /// </summary>
    Task<StoreShiftStatus> GetPaymentShiftStatusAsync(CancellationToken cancellationToken);

    Task<StoreShiftStatus> OpenStoreShiftAsync(decimal openingCash, CancellationToken cancellationToken);

    Task<StoreShiftStatus> CloseStoreShiftAsync(decimal closingCash, CancellationToken cancellationToken);

    /// <summary>
    /// Same parameters and result as CloseStoreShiftAsync. Only the method chosen tells the
    /// implementer that open orders are allowed at close.
    /// </summary>
    Task<StoreShiftStatus> CloseStoreShiftWithOpenOrdersAsync(decimal closingCash, CancellationToken cancellationToken);

    Task<IReadOnlyList<WorkforceUserSummary>> GetOwnerWorkforceAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Takes a single request object rather than loose parameters, and returns the same
    /// WorkforceMutationResult as the other workforce changes.
    /// </summary>
    Task<WorkforceMutationResult> ManageEmployeeTimeClockAsync(EmployeeTimeClockManagementRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// All five values are positional strings with no defaults, so argument order must match
    /// exactly.
    /// </summary>
    Task<WorkforceMutationResult> CreateWorkforceUserAsync(string name, string role, string username, string temporaryPassword, string pin, CancellationToken cancellationToken);

    Task<WorkforceMutationResult> SetWorkforceUserPinAsync(int userId, string pin, CancellationToken cancellationToken);

    Task<WorkforceMutationResult> SetWorkforceUserStatusAsync(int userId, bool enabled, CancellationToken cancellationToken);

    Task<FirstSetupTechResult> CreateFirstSetupTechAsync(string name, string pin, CancellationToken cancellationToken);

    Task<NativeSyncSnapshot> SyncSnapshotAsync(CancellationToken cancellationToken);

    Task<OperationalSyncResult> SyncOperationalDataAsync(CancellationToken cancellationToken);

    /// <summary>
    /// All three flags are optional and default to false: customers and repair dates are refreshed
    /// only when asked, and a full operational refresh only when forced.
    /// </summary>
    Task<OperationalSyncResult> SyncAuthoritativeDataAsync(CancellationToken cancellationToken, bool refreshCustomers = false, bool refreshRepairDates = false, bool forceFullOperationalRefresh = false);

    Task<SyncPendingSummary> GetPendingSyncSummaryAsync(CancellationToken cancellationToken);

    Task<SyncReplayResult> ReplayPendingSyncAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Returns an OfflineOrderPayload built from an OfflineOrderShadowRequest. Its orderId is what
    /// the readiness and handoff calls below take.
    /// </summary>
    Task<OfflineOrderPayload> CreateOfflineShadowOrderAsync(OfflineOrderShadowRequest request, CancellationToken cancellationToken);

    Task<bool> IsOfflineShadowPaymentReadyAsync(int orderId, CancellationToken cancellationToken);

    /// <summary>
    /// The OnlineShadowHandoff returned here is the value CompleteOfflineShadowHandoffAsync takes,
    /// so completion must follow a successful try and reuse its result.
    /// </summary>
    Task<OnlineShadowHandoff> TryHandoffOfflineShadowForTerminalAsync(int orderId, IReadOnlyList<OfflineOrderShadowLine> visibleLines, CancellationToken cancellationToken);

    Task<bool> CompleteOfflineShadowHandoffAsync(OnlineShadowHandoff handoff, CancellationToken cancellationToken);

    Task<IReadOnlyList<SyncConflict>> GetSyncConflictsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// conflictId is a long, matching the list from GetSyncConflictsAsync. resolution and note are
    /// free strings whose accepted values the implementer defines.
    /// </summary>
    Task ResolveSyncConflictAsync(long conflictId, string resolution, string note, CancellationToken cancellationToken);

    /// <summary>
    /// range defaults to "today", the same literal the default GetEndOfDaySummaryAsync passes
    /// explicitly.
    /// </summary>
    Task<ShiftSummary> GetShiftSummaryAsync(CancellationToken cancellationToken, string range = "today");

    Task<SupervisorDashboardSnapshot> GetSupervisorDashboardAsync(int? locationId, CancellationToken cancellationToken);

    /// <summary>
    /// With from and to left null, only range (default "today") selects the period. Supplying the
    /// dates is optional.
    /// </summary>
    Task<ShiftSummary> GetDailyStatisticsAsync(CancellationToken cancellationToken, string range = "today", DateTime? from = null, DateTime? to = null);

    Task<EmployeeShiftDetail> GetEmployeeShiftDetailAsync(long timeClockId, CancellationToken cancellationToken);

    Task<ReportCostSettings> SaveReportCostSettingsAsync(decimal laborCostPerHour, bool configured, CancellationToken cancellationToken);

    Task<AutoPrintReceiptResult> SetOneScreenOrderAsync(bool enabled, CancellationToken cancellationToken);

    Task<OilSelectionSequenceResult> SetOilSelectionSequenceAsync(string sequence, CancellationToken cancellationToken);

    Task<IReadOnlyList<OpenOrderSummary>> GetOpenOrdersAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<OpenOrderSummary>> GetQuotesAsync(string query, CancellationToken cancellationToken);

    /// <summary>
    /// Paged by page and pageSize. The cached and refresh variants below use the identical
    /// parameter list, so a caller can pass the same arguments to all three.
    /// </summary>
    Task<IReadOnlyList<OrderSummary>> SearchOrdersAsync(string mode, string query, string period, int page, int pageSize, CancellationToken cancellationToken);

    Task<TransactionPeriodSummary> GetTransactionPeriodSummaryAsync(string period, CancellationToken cancellationToken);

    /// <summary>
    /// Same signature as SearchOrdersAsync. The Try prefix and a list result leave the miss case to
    /// the implementer, so callers must handle an empty or absent result.
    /// </summary>
    Task<IReadOnlyList<OrderSummary>> TryGetCachedSearchOrdersAsync(string mode, string query, string period, int page, int pageSize, CancellationToken cancellationToken);

    Task<IReadOnlyList<OrderSummary>> RefreshSearchOrdersCacheAsync(string mode, string query, string period, int page, int pageSize, CancellationToken cancellationToken);

    Task<IReadOnlyList<OrderSummary>> GetVehicleOrdersAsync(int vehicleId, int customerId, int page, int pageSize, CancellationToken cancellationToken);

    /// <summary>
    /// Same parameters as GetVehicleOrdersAsync. The separate Fresh method lets a caller ask for a
    /// non-cached read without an extra flag.
    /// </summary>
    Task<IReadOnlyList<OrderSummary>> GetVehicleOrdersFreshAsync(int vehicleId, int customerId, int page, int pageSize, CancellationToken cancellationToken);

    Task<VehicleOrderDetailResult> GetVehicleOrderDetailAsync(int vehicleId, int customerId, int orderId, CancellationToken cancellationToken);

    /// <summary>
    /// The Fresh counterpart of GetVehicleOrderDetailAsync, with an identical parameter list.
    /// </summary>
    Task<VehicleOrderDetailResult> GetVehicleOrderDetailFreshAsync(int vehicleId, int customerId, int orderId, CancellationToken cancellationToken);

    Task<IReadOnlyList<InvoiceLine>> GetOrderItemsAsync(int orderId, CancellationToken cancellationToken);

    /// <summary>
    /// Opens a recall session. The long session id in the returned OrderRecallSession is the key
    /// for every other recall call.
    /// </summary>
    Task<OrderRecallSession> StartOrderRecallAsync(int orderId, CancellationToken cancellationToken);

    /// <summary>
    /// Carries an int version together with the session id. The caller passes the version it last
    /// saw so the implementer can tell a stale edit from a current one.
    /// </summary>
    Task<OrderRecallSession> UpdateOrderRecallAsync(long sessionId, int version, IReadOnlyList<OrderRecallItem> items, CancellationToken cancellationToken);

    Task<OrderRecallSession> GetOrderRecallAsync(long sessionId, CancellationToken cancellationToken);

    Task<OrderRecallSession> AuthorizeOrderRecallAsync(long sessionId, string managerPin, string reason, CancellationToken cancellationToken);

    /// <summary>
    /// clientRequestKey is a caller-made string passed alongside the amount. Repeating a collect
    /// with the same key lets the implementer recognise the duplicate.
    /// </summary>
    Task<OrderRecallSession> CollectOrderRecallAsync(long sessionId, decimal amount, int? paymentMethodId, string paymentMethod, string methodType, string reference, string managerPin, string clientRequestKey, CancellationToken cancellationToken);

    Task<OrderRecallSession> RefundOrderRecallAsync(long sessionId, string managerPin, string clientRequestKey, CancellationToken cancellationToken);

    Task<OrderRecallSession> CommitZeroBalanceOrderRecallAsync(long sessionId, string managerPin, string reason, CancellationToken cancellationToken);

    /// <summary>
    /// Returns its own OrderRecallCancelResult type, not an OrderRecallSession like the other
    /// recall calls.
    /// </summary>
    Task<OrderRecallCancelResult> CancelOrderRecallAsync(long sessionId, CancellationToken cancellationToken);

    Task<IReadOnlyList<OrderPhotoSummary>> GetOrderPhotosAsync(int orderId, CancellationToken cancellationToken);

    /// <summary>
    /// Returns raw image bytes, whereas GetOrderPhotosAsync returns summaries; the photoId comes
    /// from those summaries.
    /// </summary>
    Task<byte[]> GetOrderPhotoImageAsync(int photoId, CancellationToken cancellationToken);

    Task<OrderTotalsResult> GetOrderTotalsAsync(int orderId, CancellationToken cancellationToken);

    /// <summary>
    /// Same signature and result type as GetOrderTotalsAsync, so callers can switch between the
    /// cached and live read freely.
    /// </summary>
    Task<OrderTotalsResult> GetCachedOrderTotalsAsync(int orderId, CancellationToken cancellationToken);

    Task<OrderIdentitySummary> GetOrderIdentityAsync(int orderId, CancellationToken cancellationToken);

    Task<InspectionChecklistSettings> GetInspectionChecklistAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<OrderInspectionResult>> GetOrderInspectionAsync(int orderId, CancellationToken cancellationToken);

    Task<OrderCloseoutDetails> GetOrderCloseoutDetailsAsync(int orderId, CancellationToken cancellationToken);

    /// <summary>
    /// Same shape as GetOrderCloseoutDetailsAsync. The Authoritative variant lets a caller insist
    /// on the backend copy.
    /// </summary>
    Task<OrderCloseoutDetails> GetAuthoritativeOrderCloseoutDetailsAsync(int orderId, CancellationToken cancellationToken);

    /// <summary>
    /// Every option after cancellationToken defaults to off or null, except includeOpenOrderStatus,
    /// which is on. Callers that pass only lookup, state and the token get those defaults.
    /// </summary>
    Task<IReadOnlyList<VehicleSummary>> SearchVehiclesAsync(string lookup, string state, CancellationToken cancellationToken, bool resolvePlate = false, int? fleetAccountId = null, bool requireFresh = false, bool savedOnly = false, bool includeOpenOrderStatus = true, bool allowHistory = false);

    Task<VehicleSummary> DecodeVehicleAsync(string vin, string plate, CancellationToken cancellationToken);

    Task<IReadOnlyList<VehicleCatalogOption>> GetVehicleCatalogOptionsAsync(string step, string make, string model, string year, CancellationToken cancellationToken);

    /// <summary>
    /// Adds engine to the catalog step query. The overload without it keeps callers that stop at
    /// year working.
    /// </summary>
    Task<IReadOnlyList<VehicleCatalogOption>> GetVehicleCatalogOptionsAsync(string step, string make, string model, string year, string engine, CancellationToken cancellationToken);

    Task<IReadOnlyList<CustomerSummary>> SearchCustomersAsync(string query, CancellationToken cancellationToken);

    Task<CustomerSummary> GetCustomerAsync(int customerId, CancellationToken cancellationToken);

    Task<RewardStatus> GetRewardStatusAsync(int customerId, int? vehicleId, int? orderId, CancellationToken cancellationToken);

    Task<RewardStatus> EnrollRewardAsync(int customerId, int? vehicleId, int programId, bool replaceExisting, int? orderId, CancellationToken cancellationToken);

    Task<RewardApplyResult> ApplyRewardAsync(int customerId, int? vehicleId, int orderId, CancellationToken cancellationToken);

    Task<RewardApplyResult> UnapplyRewardAsync(int customerId, int? vehicleId, int orderId, CancellationToken cancellationToken);

    Task<RewardStatus> GetRewardVisitResultAsync(int orderId, CancellationToken cancellationToken);

    Task<IReadOnlyList<FleetAccountSummary>> SearchFleetAccountsAsync(string query, CancellationToken cancellationToken);

    /// <summary>
    /// Paged by offset and limit, unlike SearchFleetAccountsAsync, which returns a whole list.
    /// </summary>
    Task<FleetAccountPage> SearchFleetAccountsPageAsync(string query, int offset, int limit, CancellationToken cancellationToken);

    Task<FleetAccountDetailResult> GetFleetAccountDetailAsync(int fleetAccountId, CancellationToken cancellationToken);

    /// <summary>
    /// The fleet account mutations take a clientKey string next to the id, so the caller must carry
    /// the key it was given with the account.
    /// </summary>
    Task<FleetAccountDeleteResult> DeleteFleetAccountAsync(int fleetAccountId, string clientKey, CancellationToken cancellationToken);

    Task<FleetOrderPage> GetFleetAccountOrdersPageAsync(int fleetAccountId, string view, int offset, int limit, FleetInvoiceFilterCriteria filter, CancellationToken cancellationToken);

    Task<FleetAccountPaymentResult> AddFleetAccountPaymentAsync(int fleetAccountId, decimal amount, string paymentMethod, string reference, CancellationToken cancellationToken, int? serviceOrderId = null);

    /// <summary>
    /// expectedAmount travels with the list of order ids, so the implementer can check the batch
    /// total against what the caller saw.
    /// </summary>
    Task<FleetAccountPaymentResult> AddFleetAccountBatchPaymentAsync(int fleetAccountId, IReadOnlyList<int> serviceOrderIds, decimal expectedAmount, string paymentMethod, string reference, CancellationToken cancellationToken);

    Task<IReadOnlyList<PaymentMethodSummary>> GetPaymentMethodsAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<ValorTerminalSummary>> GetValorTerminalsAsync(CancellationToken cancellationToken);

    Task<DejavooOpenBatchResult> GetDejavooOpenBatchAsync(CancellationToken cancellationToken);

    /// <summary>
    /// clientRequestKey ties the attempt to a caller-made key, and acknowledgedAttemptIds is
    /// optional and defaults to null. The invoice snapshot freezes the lines the payment covers.
    /// </summary>
    Task<TerminalPaymentResult> StartTerminalPaymentAsync(int orderId, int terminalId, decimal amount, string clientRequestKey, IReadOnlyList<InvoiceCloseItemSnapshot> invoiceSnapshot, CancellationToken cancellationToken, IReadOnlyList<int>? acknowledgedAttemptIds = null);

    /// <summary>
    /// Looks up status by the attemptId from a started payment.
    /// </summary>
    Task<TerminalPaymentResult> GetTerminalPaymentStatusAsync(int orderId, int attemptId, CancellationToken cancellationToken);

    /// <summary>
    /// Looks up status by orderId, terminalId and the same clientRequestKey passed to
    /// StartTerminalPaymentAsync, so status can be found even when no attemptId came back.
    /// </summary>
    Task<TerminalPaymentResult> GetTerminalPaymentStatusByRequestAsync(int orderId, int terminalId, string clientRequestKey, bool lookupOnly, CancellationToken cancellationToken);

    /// <summary>
    /// Cancels by the same three values used for the key lookup, not by attemptId.
    /// </summary>
    Task<TerminalPaymentResult> CancelTerminalPaymentAsync(int orderId, int terminalId, string clientRequestKey, CancellationToken cancellationToken);

    Task<FleetAccountSummary> CreateFleetAccountAsync(FleetAccountProfile profile, CancellationToken cancellationToken);

    Task<FleetAccountSummary> UpdateFleetAccountAsync(int fleetAccountId, string clientKey, FleetAccountProfile profile, CancellationToken cancellationToken);

    /// <summary>
    /// search defaults to an empty string, and limit and offset default to 0. What a zero limit
    /// returns is decided by the implementer.
    /// </summary>
    Task<IReadOnlyList<VehicleSummary>> GetCustomerVehiclesAsync(int customerId, CancellationToken cancellationToken, int? fleetAccountId = null, string search = "", int limit = 0, int offset = 0);

    Task<VehicleAssociationResult> DeleteCustomerVehicleAsync(int customerId, int vehicleId, CancellationToken cancellationToken);

    /// <summary>
    /// In create, city, state and postal code are optional after the token and default to empty
    /// strings. In UpdateCustomerAsync they are required and come before it.
    /// </summary>
    Task<CustomerSummary> CreateCustomerAsync(string firstName, string lastName, string phone, string email, string address, CancellationToken cancellationToken, string city = "", string state = "", string postalCode = "", bool autoEmailReceipt = false);

    Task<CustomerSummary> UpdateCustomerAsync(int customerId, string firstName, string lastName, string phone, string email, string address, string city, string state, string postalCode, CancellationToken cancellationToken, bool autoEmailReceipt = false);

    /// <summary>
    /// The target that the default CreateVehicleForOrderAsync forwards to. confirmedVehicleIds
    /// defaults to null, and both plate flags default to false.
    /// </summary>
    Task<VehicleSummary> CreateVehicleAsync(int customerId, string lookup, int? odometer, string licensePlate, string state, CancellationToken cancellationToken, VehicleSummary? manualVehicle = null, bool isWalkIn = false, bool isDealerPlate = false, IReadOnlyList<int>? confirmedVehicleIds = null);

    Task<VehicleSummary> UpdateVehicleVinAsync(VehicleSummary vehicle, string vin, CancellationToken cancellationToken);

    Task<VehicleSummary> UpdateVehicleCarfaxReportingAsync(VehicleSummary vehicle, bool enabled, CancellationToken cancellationToken);

    Task<VehicleSummary> UpdateVehicleIdentifierAsync(VehicleSummary vehicle, int fleetAccountId, string value, CancellationToken cancellationToken);

    Task<VehicleSummary> ResolveCarfaxVehicleIdentityAsync(VehicleSummary sourceVehicle, VehicleSummary candidate, bool samePhysicalVehicle, CancellationToken cancellationToken);

    Task<VehicleSummary> ReplaceOrderVehicleIdentityAsync(int orderId, VehicleSummary sourceVehicle, string mode, VehicleSummary replacement, CancellationToken cancellationToken);

    /// <summary>
    /// Every option after the token is optional. With none given, no fleet account, no identifier
    /// and no dealer plate are sent.
    /// </summary>
    Task<VehicleSummary> UpdateVehiclePlateAsync(VehicleSummary vehicle, string plate, string state, CancellationToken cancellationToken, IReadOnlyList<int>? confirmedVehicleIds = null, int? fleetAccountId = null, string? identifierValue = null, bool isDealerPlate = false);

    Task<VehicleSummary> CompleteVehicleProfileAsync(VehicleSummary vehicle, string year, string make, string model, string trim, string engine, string vin, CancellationToken cancellationToken);

    /// <summary>
    /// Adds driveType between engine and vin. Both overloads put vin last before the token, so
    /// positional callers must choose carefully.
    /// </summary>
    Task<VehicleSummary> CompleteVehicleProfileAsync(VehicleSummary vehicle, string year, string make, string model, string trim, string engine, string driveType, string vin, CancellationToken cancellationToken);

    Task<VehicleSummary> ConfirmMissingVehicleEngineAsync(VehicleSummary vehicle, VehicleCatalogOption engineOption, CancellationToken cancellationToken);

    /// <summary>
    /// draftVehicle is optional, which lets specs be asked for a vehicle summary that goes with the
    /// id.
    /// </summary>
    Task<VehicleSpecsResult> GetVehicleSpecsAsync(int vehicleId, CancellationToken cancellationToken, VehicleSummary? draftVehicle = null);

    Task<IReadOnlyList<ManufacturerMaintenanceRecommendation>> GetManufacturerRecommendationsAsync(int vehicleId, CancellationToken cancellationToken);

    Task<IReadOnlyList<ManufacturerMaintenanceRecommendation>> GetManufacturerRecommendationsForIdentityAsync(VehicleSummary vehicle, CancellationToken cancellationToken);

    Task<IReadOnlyList<ProductSummary>> GetSpecFitmentProductsAsync(int vehicleId, CancellationToken cancellationToken, VehicleSummary? draftVehicle = null);

    Task<IReadOnlyList<VehicleHistoryLine>> GetVehicleHistoryAsync(int vehicleId, CancellationToken cancellationToken, int? customerId = null);

    Task<VehicleHistoryReportResult> GetVehicleHistoryReportAsync(int vehicleId, CancellationToken cancellationToken, int? customerId = null);

    Task<OilResetResult> GetOilResetAsync(int vehicleId, int? orderId, CancellationToken cancellationToken, VehicleSummary? draftVehicle = null);

    Task<DiagramImageResult> GetVehicleDiagramAsync(int vehicleId, string kind, CancellationToken cancellationToken, VehicleSummary? draftVehicle = null);

    Task<Obd2CodeResult> LookupObd2CodeAsync(string code, CancellationToken cancellationToken);

    Task<IReadOnlyList<ProductSummary>> GetOilViscositiesAsync(decimal? quarts, CancellationToken cancellationToken);

    Task<IReadOnlyList<ProductSummary>> GetOilTypeProductsAsync(string viscosity, decimal? quarts, CancellationToken cancellationToken);

    /// <summary>
    /// The overload without oilType leaves the oil type open. The next overload narrows the choice
    /// by passing it.
    /// </summary>
    Task<IReadOnlyList<ProductSummary>> GetOilTypeChoiceProductsAsync(decimal? quarts, CancellationToken cancellationToken);

    Task<IReadOnlyList<ProductSummary>> GetOilTypeChoiceProductsAsync(decimal? quarts, string oilType, CancellationToken cancellationToken);

    Task<IReadOnlyList<ProductSummary>> GetOilProductsAsync(string viscosity, decimal? quarts, CancellationToken cancellationToken);

    /// <summary>
    /// Adds an optional vehicleId to the viscosity and quarts query of the overload above.
    /// </summary>
    Task<IReadOnlyList<ProductSummary>> GetOilProductsAsync(string viscosity, decimal? quarts, int? vehicleId, CancellationToken cancellationToken);

    /// <summary>
    /// allBrands defaults to false and fast defaults to true, so a bare call takes the fast,
    /// brand-limited path.
    /// </summary>
    Task<IReadOnlyList<ProductSummary>> GetFilterProductsAsync(string viscosity, int? vehicleId, CancellationToken cancellationToken, bool allBrands = false, bool fast = true);

    Task<IReadOnlyList<ActionCard>> GetServiceCategoriesAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<ActionCard>> GetPriceBookCategoriesAsync(CancellationToken cancellationToken);

    Task<StoreWorkflowSettings> GetStoreWorkflowSettingsAsync(CancellationToken cancellationToken);

    Task<StickerOilMappingSettings> GetStickerOilMappingsAsync(CancellationToken cancellationToken);

    Task<ServiceCategoryDisplayResult> SetServiceCategoryDisplayAsync(string category, string displayName, bool hidden, CancellationToken cancellationToken);

    Task<CustomServiceEntryResult> CreateCustomServiceEntryAsync(string parentCategoryId, bool isParent, string name, decimal price, CancellationToken cancellationToken);

    Task<CustomServiceEntryResult> SavePriceBookEntryAsync(string entryId, string parentCategoryId, bool isParent, string name, decimal price, bool taxable, string iconKey, CancellationToken cancellationToken);

    Task<PriceBookCategoryMutationResult> ChangePriceBookCategoryStateAsync(string category, bool enable, CancellationToken cancellationToken);

    Task<PriceBookSetupVisibilityResult> SetPriceBookSetupVisibilityAsync(string category, bool hidden, CancellationToken cancellationToken);

    Task<PriceBookCategoryOrderResult> MovePriceBookCategoryAsync(string category, string direction, bool hiddenView, CancellationToken cancellationToken);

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
    /// Twelve positional values with no defaults. ruleId identifies the rule to save, and the
    /// pricing numbers are all required even when pricingMode may ignore some of them.
    /// </summary>
    Task<OilPricingAdminSettings> SaveOilPricingRuleAsync(int ruleId, string brandCode, string brandName, string oilType, string viscosity, string pricingMode, decimal perQuartPrice, decimal baseQuarts, decimal basePrice, decimal extraQuartPrice, bool taxable, bool active, CancellationToken cancellationToken);

    Task<IReadOnlyList<ProductSummary>> SearchPricingProductsAsync(string query, CancellationToken cancellationToken);

    Task<IReadOnlyList<ProductSummary>> BrowsePricingCatalogAsync(string stage, string category, string viscosity, string brand, string query, CancellationToken cancellationToken);

    Task<ProductSummary> CreatePricingProductAsync(string category, string categoryName, string viscosity, string brand, string partNumber, string description, decimal price, string sourceContext, int? vehicleId, CancellationToken cancellationToken);

    /// <summary>
    /// Differs from SavePriceBookProductPriceAsync only by stockQuantity. The three package pricing
    /// values are nullable and required positionally.
    /// </summary>
    Task<ProductSummary> SaveProductPriceAsync(string productId, decimal unitPrice, decimal stockQuantity, bool taxable, bool priceLocked, string pricingMode, decimal? baseQuarts, decimal? basePrice, decimal? extraQuartPrice, CancellationToken cancellationToken);

    Task<ProductSummary> SavePriceBookProductPriceAsync(string productId, decimal unitPrice, bool taxable, bool priceLocked, string pricingMode, decimal? baseQuarts, decimal? basePrice, decimal? extraQuartPrice, CancellationToken cancellationToken);

    /// <summary>
    /// customer and fleetAccount are optional and default to null, so a bare call creates an order
    /// with neither attached.
    /// </summary>
    Task<OrderCreateResult> CreateQuickOrderAsync(int? odometer, CancellationToken cancellationToken, CustomerSummary? customer = null, FleetAccountSummary? fleetAccount = null);

    /// <summary>
    /// Every option after the token is optional. Nothing is updated or cleared unless its flag is
    /// set, and fleetAccountClientKey defaults to an empty string.
    /// </summary>
    Task<OrderCreateResult> AttachOrderContextAsync(int orderId, int? customerId, int? vehicleId, CancellationToken cancellationToken, int? odometer = null, bool updateVehicleOwner = false, int? fleetAccountId = null, string fleetAccountClientKey = "", bool updateFleetAccount = false, bool clearVehicle = false, int? expectedVehicleCustomerId = null);

    Task<OrderPriceImpactResult> GetOrderPriceImpactAsync(int orderId, CancellationToken cancellationToken);

    Task<OrderCreateResult> StartOrderAsync(int vehicleId, int? customerId, int? odometer, bool isWalkIn, int? fleetAccountId, CancellationToken cancellationToken);

    /// <summary>
    /// Only the first eight values are required. The many trailing strings default to empty and the
    /// pricing decimals to null, so callers name the ones they use.
    /// </summary>
    Task<OrderCreateResult> AddItemAsync(int orderId, string name, decimal quantity, decimal price, bool taxable, string category, bool quantityLocked, bool priceLocked, CancellationToken cancellationToken, string pricingMode = "", string pricingDetail = "", decimal? baseQuarts = null, decimal? basePrice = null, decimal? extraQuartPrice = null, int? stockItemId = null, string productReference = "", bool persistEnteredPricing = false, string pricingBrand = "", string oilType = "", string viscosity = "", string receiptLabel = "", string clientMutationId = "", string listKey = "");

    /// <summary>
    /// queueOnConnectivityFailure defaults to true, so unless the caller opts out, an edit may be
    /// queued rather than failed when the connection drops.
    /// </summary>
    Task<OrderCreateResult> UpdateItemAsync(int orderId, int itemId, decimal quantity, decimal price, bool taxable, CancellationToken cancellationToken, string pricingMode = "", string pricingDetail = "", decimal? baseQuarts = null, decimal? basePrice = null, decimal? extraQuartPrice = null, bool persistEnteredPricing = false, string pricingBrand = "", string oilType = "", string viscosity = "", bool manualInvoiceEdit = false, bool queueOnConnectivityFailure = true, bool reapplyRewards = false);

    /// <summary>
    /// Shares the trailing flags and their defaults with UpdateItemAsync, but the package values
    /// are required here.
    /// </summary>
    Task<OrderCreateResult> UpdateMetricOilPackageAsync(int orderId, int itemId, decimal quantity, bool taxable, decimal baseQuarts, decimal basePrice, decimal extraQuartPrice, string pricingDetail, string pricingBrand, string oilType, string viscosity, CancellationToken cancellationToken, bool manualInvoiceEdit = false, bool queueOnConnectivityFailure = true, bool reapplyRewards = false);

    Task<OrderCreateResult> DeleteItemAsync(int orderId, int itemId, CancellationToken cancellationToken);

    Task<OrderCreateResult> DeleteMetricOilPackageAsync(int orderId, int itemId, CancellationToken cancellationToken);

    Task<OrderCreateResult> ApplyInvoiceBulkActionAsync(int orderId, string action, CancellationToken cancellationToken);

    Task<OrderCreateResult> DeleteOpenOrderAsync(int orderId, CancellationToken cancellationToken);

    Task<OrderCreateResult> SaveQuoteAsync(int orderId, CancellationToken cancellationToken);

    Task<OrderCreateResult> ConvertQuoteAsync(int orderId, CancellationToken cancellationToken);

    Task<IReadOnlyList<OrderStaffSummary>> GetOrderStaffAsync(CancellationToken cancellationToken);

    Task<OrderTotalsResult> PrepareInvoiceForPaymentAsync(int orderId, IReadOnlyList<InvoiceCloseItemSnapshot> invoiceSnapshot, CancellationToken cancellationToken);

    /// <summary>
    /// This overload takes one payment method string and an optional invoiceSnapshot that defaults
    /// to null.
    /// </summary>
    Task<PaymentResult> CloseOrderAsync(int orderId, string paymentMethod, string reference, int? terminalId, OrderStaffAssignment staff, CancellationToken cancellationToken, IReadOnlyList<InvoiceCloseItemSnapshot>? invoiceSnapshot = null);

    /// <summary>
    /// Closes the order with the tendered payment lines; change is what the cashier hands back from
    /// totalTendered.
    /// </summary>
    Task<PaymentResult> CloseOrderAsync(int orderId, IReadOnlyList<PaymentLineRequest> payments, decimal change, decimal totalTendered, OrderStaffAssignment? staff, CancellationToken cancellationToken);

    /// <summary>
    /// Takes a list of payment lines with one reference, and has the same optional snapshot as the
    /// single-method close.
    /// </summary>
    Task<PaymentResult> CloseOrderWithPaymentsAsync(int orderId, IReadOnlyList<PaymentLineRequest> payments, string reference, OrderStaffAssignment staff, CancellationToken cancellationToken, IReadOnlyList<InvoiceCloseItemSnapshot>? invoiceSnapshot = null);

    Task<AutoPrintReceiptResult> SetAutoPrintReceiptAsync(bool enabled, CancellationToken cancellationToken);

    Task<AutoPrintReceiptResult> SetAutoPrintStickerAsync(bool enabled, CancellationToken cancellationToken);

    Task<AutoPrintReceiptResult> SetCustomStickerVisibilityAsync(bool enabled, CancellationToken cancellationToken);

    Task<OrderReceiptNotesResult> SetOrderReceiptNotesAsync(int orderId, string receiptNotes, CancellationToken cancellationToken);

    Task<OrderCloseoutResult> SetOrderCloseoutAsync(int orderId, string receiptNotes, string privateComments, IReadOnlyList<OrderInspectionResult> inspectionResults, IReadOnlyList<OrderRecommendationResult> recommendations, CancellationToken cancellationToken);

    Task<ReceiptEmailResult> EmailReceiptAsync(int orderId, string email, CancellationToken cancellationToken);

    Task<FeedbackThreadsResult> GetFeedbackThreadsAsync(CancellationToken cancellationToken);

    Task<FeedbackThreadResult> GetFeedbackThreadAsync(int feedbackId, CancellationToken cancellationToken);

    Task<FeedbackThreadResult> CreateFeedbackThreadAsync(string subject, string category, string message, string screen, string appVersion, string stationName, CancellationToken cancellationToken);

    Task<FeedbackThreadResult> ReplyFeedbackThreadAsync(int feedbackId, string message, CancellationToken cancellationToken);

    Task<FeedbackResult> SubmitFeedbackAsync(string message, string screen, string appVersion, string stationName, CancellationToken cancellationToken);

    Task<RemoteSupportStatus> RequestRemoteSupportAsync(int? feedbackId, CancellationToken cancellationToken);

    /// <summary>
    /// Carries the requestId together with a clientToken. The upload and end calls need the same
    /// pair, so the caller keeps both for the session's life.
    /// </summary>
    Task<RemoteSupportStatus> WaitForRemoteSupportAsync(int requestId, string clientToken, CancellationToken cancellationToken);

    /// <summary>
    /// Frames are raw JPEG bytes sent one call at a time under the same requestId and clientToken.
    /// </summary>
    Task<RemoteSupportStatus> UploadRemoteSupportFrameAsync(int requestId, string clientToken, byte[] jpeg, CancellationToken cancellationToken);

    Task<RemoteSupportStatus> EndRemoteSupportAsync(int requestId, string clientToken, string reason, CancellationToken cancellationToken);

    Task<RemoteScreenshotStatus> PollRemoteScreenshotAsync(CancellationToken cancellationToken);

    /// <summary>
    /// approved carries the caller's answer to a request from PollRemoteScreenshotAsync. The upload
    /// call takes the same requestId.
    /// </summary>
    Task<RemoteScreenshotStatus> RespondRemoteScreenshotAsync(int requestId, bool approved, CancellationToken cancellationToken);

    Task<RemoteScreenshotStatus> UploadRemoteScreenshotAsync(int requestId, byte[] jpeg, CancellationToken cancellationToken);

    Task<OrderCreateResult> ApplyDiscountAsync(int orderId, decimal amount, decimal percent, string couponCode, string label, string reason, CancellationToken cancellationToken);

    Task<OrderCreateResult> RemoveDiscountAsync(int orderId, CancellationToken cancellationToken);

    /// <summary>
    /// Needs a managerPin and a caller-made clientRequestKey, like the refunds and recall
    /// collections.
    /// </summary>
    Task<AdjustmentResult> VoidOrderAsync(int orderId, string managerPin, string reason, string clientRequestKey, CancellationToken cancellationToken);

    /// <summary>
    /// itemId is nullable, so a refund can name one line or none.
    /// </summary>
    Task<AdjustmentResult> RefundOrderAsync(int orderId, int? itemId, decimal amount, string managerPin, string reason, string clientRequestKey, CancellationToken cancellationToken);

    /// <summary>
    /// type and category are free strings, so the accepted values are set by the implementer.
    /// </summary>
    Task<CashResult> RecordCashAsync(string type, decimal amount, string category, string reference, string notes, CancellationToken cancellationToken);

    /// <summary>
    /// Synchronous and void, with no token. Sign-out cannot be awaited or cancelled through this
    /// signature.
    /// </summary>
    void Logout();

    /// <summary>
    /// Defaults to null, meaning no verified rate. A caller must fall back to other tax sources
    /// unless the implementer overrides it.
    /// </summary>
    public decimal? VerifiedStoreTaxRate => null;

    /// <summary>
    /// False by default: completed card payments are then recorded by the close itself, and
    /// RecordCardPaymentsAsync is not called.
    /// </summary>
    public bool SupportsConvergedPayments => false;

    /// <summary>
    /// Returns a faulted task rather than throwing, so the InvalidOperationException only surfaces
    /// when the caller awaits the result.
    /// </summary>
    public Task<IReadOnlyList<PaymentResult>> RecordCardPaymentsAsync(int orderId, IReadOnlyList<PaymentLineRequest> payments, decimal change, decimal totalTendered, CancellationToken cancellationToken)
    {
        return Task.FromException<IReadOnlyList<PaymentResult>>(new InvalidOperationException("Card payments cannot be recorded before the close in this client."));
    }

    /// <summary>
    /// Completes with null despite the non-nullable result type. A caller relying on this default
    /// must check for null before reading shift fields.
    /// </summary>
    public Task<StoreShiftStatus> GetLocalShiftStatusAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult<StoreShiftStatus>(null!);
    }

    /// <summary>
    /// Does nothing, so queued refreshes are dropped unless the implementer overrides it.
    /// </summary>
    public void QueueLocalCheckoutRefresh(int localOrderId)
    {
    }

    /// <summary>
    /// Completes with null, meaning no watermark is captured. Code comparing watermarks must treat
    /// null as no baseline.
    /// </summary>
    public Task<long?> CaptureOrderOutboxWatermarkAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult<long?>(null);
    }

    /// <summary>
    /// Completes with null, meaning no local order id maps to the server order.
    /// </summary>
    public Task<int?> GetLocalOrderIdForCheckoutAsync(int orderId, CancellationToken cancellationToken)
    {
        return Task.FromResult<int?>(null);
    }

    /// <summary>
    /// Completes at once and discards the mirror, so nothing is persisted by default.
    /// </summary>
    public Task PersistVisibleOrderMirrorAsync(VisibleOrderMirror mirror, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Passes "today" explicitly, which gives the same result as calling GetShiftSummaryAsync with
    /// its default range.
    /// </summary>
    public Task<ShiftSummary> GetEndOfDaySummaryAsync(CancellationToken cancellationToken)
    {
        return GetShiftSummaryAsync(cancellationToken, "today");
    }

    /// <summary>
    /// Forwards to GetEndOfDaySummaryAsync, which itself forwards to GetShiftSummaryAsync with
    /// "today". An implementer overriding only the middle method changes both results, for example
    /// returning its own summary for each.
    /// </summary>
    public Task<ShiftSummary> GetWorkstationEndOfDaySummaryAsync(CancellationToken cancellationToken)
    {
        return GetEndOfDaySummaryAsync(cancellationToken);
    }

    /// <summary>
    /// Fails through a faulted task with InvalidOperationException, so callers see the error when
    /// awaiting.
    /// </summary>
    public Task<StockReportViewResult> CreateStockReportViewAsync(string reportType, CancellationToken cancellationToken)
    {
        return Task.FromException<StockReportViewResult>(new InvalidOperationException("Report preview is unavailable in this client."));
    }

    /// <summary>
    /// The non-generic Task is faulted, so awaiting it throws. Unlike
    /// ObserveTerminalPaymentEvidenceAsync, staging evidence is not silently skipped.
    /// </summary>
    public Task StageTerminalPaymentEvidenceAsync(LocalTerminalPaymentEvidence evidence, CancellationToken cancellationToken)
    {
        return Task.FromException(new InvalidOperationException("The workstation cannot save the payment request."));
    }

    /// <summary>
    /// Completes at once and ignores both the key and the result.
    /// </summary>
    public Task ObserveTerminalPaymentEvidenceAsync(string requestKey, TerminalPaymentResult result, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Drops orderId and forwards every other argument, in the same order and with the same
    /// defaults, to CreateVehicleAsync. By default the vehicle is therefore not bound to the order.
    /// </summary>
    public Task<VehicleSummary> CreateVehicleForOrderAsync(int orderId, int customerId, string lookup, int? odometer, string licensePlate, string state, CancellationToken cancellationToken, VehicleSummary? manualVehicle = null, bool isWalkIn = false, bool isDealerPlate = false, IReadOnlyList<int>? confirmedVehicleIds = null)
    {
        return CreateVehicleAsync(customerId, lookup, odometer, licensePlate, state, cancellationToken, manualVehicle, isWalkIn, isDealerPlate, confirmedVehicleIds);
    }

    /// <summary>
    /// Faulted with InvalidOperationException, so offline saving fails on await unless overridden.
    /// </summary>
    public Task<VehicleSummary> SaveOfflineVehicleForOrderAsync(int orderId, VehicleSummary vehicle, CancellationToken cancellationToken)
    {
        return Task.FromException<VehicleSummary>(new InvalidOperationException("Saving a new vehicle for this order is unavailable."));
    }

    /// <summary>
    /// Completes with null despite the non-nullable result type, so callers must null-check.
    /// </summary>
    public Task<VehicleSummary> GetOfflineOrderVehicleAsync(int orderId, CancellationToken cancellationToken)
    {
        return Task.FromResult<VehicleSummary>(null!);
    }

    /// <summary>
    /// A no-op that completes at once, so warming is skipped by default.
    /// </summary>
    public Task WarmVehicleServiceSnapshotAsync(int vehicleId, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Completes at once and drops the intent. ConfirmTerminalEodSaleAsync therefore has nothing
    /// staged to confirm.
    /// </summary>
    public Task StageTerminalEodSaleAsync(LocalEodTerminalIntent intent, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns false regardless of arguments, so callers should treat the sale as unconfirmed under
    /// the default.
    /// </summary>
    public Task<bool> ConfirmTerminalEodSaleAsync(int serverOrderId, PaymentResult result, CancellationToken cancellationToken)
    {
        return Task.FromResult(false);
    }
}
