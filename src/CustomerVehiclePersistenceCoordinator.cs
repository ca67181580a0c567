/*
 * Forwards customer, vehicle and order-context saves to the API client. The client factory is
 * invoked on every call, and the stored cancellation token is passed along with each request.
 * Arguments are reordered to fit the client's signatures. Vehicle creation is routed to an
 * order-bound endpoint when a recovery order id is given.
 */
namespace MelreVo;

public sealed class CustomerVehiclePersistenceCoordinator
{
    /// <summary>
    /// This is a factory rather than a client instance, so each request goes to whichever client it
    /// returns at call time.
    /// </summary>
    private readonly Func<ITechApiClient> api;
    /// <summary>
    /// The token is captured at construction. Every method except the overload taking its own token
    /// passes this one.
    /// </summary>
    private readonly CancellationToken cancellationToken;

    public CustomerVehiclePersistenceCoordinator(Func<ITechApiClient> api, CancellationToken cancellationToken)
    {
        this.api = api;
        this.cancellationToken = cancellationToken;
    }

    public Task<CustomerSummary> CreateCustomerAsync(string firstName, string lastName, string? phone, string? email, string? address, string? city, string? state, string? postalCode, bool autoEmailReceipt) =>
        api.Invoke().CreateCustomerAsync(firstName, lastName, phone, email, address, cancellationToken, city, state, postalCode, autoEmailReceipt);

    public Task<CustomerSummary> UpdateCustomerAsync(int customerId, string firstName, string lastName, string? phone, string? email, string? address, string? city, string? state, string? postalCode, bool autoEmailReceipt) =>
        api.Invoke().UpdateCustomerAsync(customerId, firstName, lastName, phone, email, address, city, state, postalCode, cancellationToken, autoEmailReceipt);

    /// <summary>
    /// This overload takes a per-request token in place of the stored one, so this single update
    /// can be cancelled on its own terms.
    /// </summary>
    public Task<CustomerSummary> UpdateCustomerAsync(
        int customerId,
        string firstName,
        string lastName,
        string? phone,
        string? email,
        string? address,
        string? city,
        string? state,
        string? postalCode,
        bool autoEmailReceipt,
        CancellationToken requestCancellationToken) =>
        api.Invoke().UpdateCustomerAsync(customerId, firstName, lastName,
            phone, email, address, city, state, postalCode,
            requestCancellationToken, autoEmailReceipt);

    /// <summary>
    /// The optional parameters are forwarded as given. The order-bound path receives the same
    /// vehicle data plus the recovery order id.
    /// </summary>
    public Task<VehicleSummary> CreateVehicleAsync(int customerId, string lookup, int? odometer, string? plate, string? state, VehicleSummary? manualVehicle = null, bool isWalkIn = false, bool isDealerPlate = false, IReadOnlyList<int>? confirmedVehicleIds = null, int? recoveryOrderId = null)
    {
        // NormalizeRequested, as shown, returns the flag unchanged, so the caller's request
        // reaches the client as is.
        var requestedDealer = DealerPlateCapability.NormalizeRequested(isDealerPlate);
        // Only a positive id selects CreateVehicleForOrderAsync. A null, zero or negative
        // recoveryOrderId falls through to plain CreateVehicleAsync.
        return recoveryOrderId is > 0
            ? api.Invoke().CreateVehicleForOrderAsync(
                recoveryOrderId.Value, customerId, lookup, odometer,
                plate, state, cancellationToken, manualVehicle,
                isWalkIn, requestedDealer, confirmedVehicleIds)
            : api.Invoke().CreateVehicleAsync(
                customerId, lookup, odometer, plate, state,
                cancellationToken, manualVehicle, isWalkIn, requestedDealer,
                confirmedVehicleIds);
    }

    /// <summary>
    /// The whole summary is passed, not just an id, so the client decides which fields identify the
    /// vehicle.
    /// </summary>
    public Task<VehicleSummary> UpdateVehicleVinAsync(VehicleSummary vehicle, string? vin) =>
        api.Invoke().UpdateVehicleVinAsync(vehicle, vin, cancellationToken);

    /// <summary>
    /// The dealer-plate flag is normalized the same way as in CreateVehicleAsync before it reaches
    /// the client.
    /// </summary>
    public Task<VehicleSummary> UpdateVehiclePlateAsync(VehicleSummary vehicle, string? plate, string? state, IReadOnlyList<int>? confirmedVehicleIds = null, int? fleetAccountId = null, string? identifierValue = null, bool isDealerPlate = false) =>
        api.Invoke().UpdateVehiclePlateAsync(
            vehicle, plate, state, cancellationToken, confirmedVehicleIds,
            fleetAccountId, identifierValue,
            DealerPlateCapability.NormalizeRequested(isDealerPlate));

    /// <summary>
    /// Every default is forwarded explicitly, so a call giving only orderId, customerId and
    /// vehicleId sends false flags, null ids and an empty client key.
    /// </summary>
    public Task<OrderCreateResult> AttachOrderContextAsync(int orderId, int? customerId, int? vehicleId, int? odometer = null, bool updateVehicleOwner = false, int? fleetAccountId = null, string fleetAccountClientKey = "", bool updateFleetAccount = false, bool clearVehicle = false, int? expectedVehicleCustomerId = null) =>
        api.Invoke().AttachOrderContextAsync(
            orderId, customerId, vehicleId, cancellationToken,
            odometer, updateVehicleOwner, fleetAccountId,
            fleetAccountClientKey, updateFleetAccount, clearVehicle,
            expectedVehicleCustomerId);

}
