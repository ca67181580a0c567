/*
 * Each method resolves the client by calling the factory at request time, so whichever client the
 * factory returns at that moment receives the call. Apart from one UpdateCustomerAsync overload,
 * every method sends the token captured in the constructor. Dealer-plate flags pass through
 * DealerPlateCapability.NormalizeRequested before reaching the client. The methods return the
 * client's tasks directly and add no error handling.
 */
namespace MelreVo;

/// <summary>
/// Forwards customer/vehicle persistence calls to the current API client
/// with the shared cancellation token.
/// </summary>
public sealed class CustomerVehiclePersistenceCoordinator
{
    /// <summary>
    /// The factory is invoked on every call instead of once at construction.
    /// </summary>
    private readonly Func<ITechApiClient> api;
    /// <summary>
    /// This token is captured once; a caller needing a different token must use the overload that
    /// accepts one.
    /// </summary>
    private readonly CancellationToken cancellationToken;

    public CustomerVehiclePersistenceCoordinator(Func<ITechApiClient> api, CancellationToken cancellationToken)
    {
        this.api = api;
        this.cancellationToken = cancellationToken;
    }

    /// <summary>
    /// The client's CreateCustomerAsync takes the token after address and before city, while
    /// UpdateCustomerAsync takes it after postalCode, so argument order differs between the two.
    /// </summary>
    public Task<CustomerSummary> CreateCustomerAsync(string firstName, string lastName, string? phone, string? email, string? address, string? city, string? state, string? postalCode, bool autoEmailReceipt)
        => api().CreateCustomerAsync(firstName, lastName, phone, email, address, cancellationToken, city, state, postalCode, autoEmailReceipt);

    public Task<CustomerSummary> UpdateCustomerAsync(int customerId, string firstName, string lastName, string? phone, string? email, string? address, string? city, string? state, string? postalCode, bool autoEmailReceipt)
        => api().UpdateCustomerAsync(customerId, firstName, lastName, phone, email, address, city, state, postalCode, cancellationToken, autoEmailReceipt);

    /// <summary>
    /// This overload replaces the shared token with the caller's per-request token.
    /// </summary>
    public Task<CustomerSummary> UpdateCustomerAsync(int customerId, string firstName, string lastName, string? phone, string? email, string? address, string? city, string? state, string? postalCode, bool autoEmailReceipt, CancellationToken requestCancellationToken)
        => api().UpdateCustomerAsync(customerId, firstName, lastName, phone, email, address, city, state, postalCode, requestCancellationToken, autoEmailReceipt);

    /// <summary>
    /// The requested dealer-plate flag is normalized before sending, so the client may receive a
    /// different value than the caller passed.
    /// </summary>
    public Task<VehicleSummary> CreateVehicleAsync(int customerId, string? lookup, int? odometer, string? plate, string? state, VehicleSummary? manualVehicle = null, bool isWalkIn = false, bool isDealerPlate = false, IReadOnlyList<int>? confirmedVehicleIds = null)
        => api().CreateVehicleAsync(customerId, lookup, odometer, plate, state, cancellationToken, manualVehicle, isWalkIn, DealerPlateCapability.NormalizeRequested(isDealerPlate), confirmedVehicleIds);

    public Task<VehicleSummary> UpdateVehicleVinAsync(VehicleSummary vehicle, string? vin)
        => api().UpdateVehicleVinAsync(vehicle, vin, cancellationToken);

    public Task<VehicleSummary> UpdateVehiclePlateAsync(VehicleSummary vehicle, string? plate, string? state, IReadOnlyList<int>? confirmedVehicleIds = null, int? fleetAccountId = null, string? identifierValue = null, bool isDealerPlate = false)
        => api().UpdateVehiclePlateAsync(vehicle, plate, state, cancellationToken, confirmedVehicleIds, fleetAccountId, identifierValue, DealerPlateCapability.NormalizeRequested(isDealerPlate));

    /// <summary>
    /// Defaults here leave updateVehicleOwner, updateFleetAccount and clearVehicle false; the
    /// selection controller sets these explicitly when it needs them.
    /// </summary>
    public Task<OrderCreateResult> AttachOrderContextAsync(int orderId, int? customerId, int? vehicleId, int? odometer = null, bool updateVehicleOwner = false, int? fleetAccountId = null, string fleetAccountClientKey = "", bool updateFleetAccount = false, bool clearVehicle = false, int? expectedVehicleCustomerId = null)
        => api().AttachOrderContextAsync(orderId, customerId, vehicleId, cancellationToken, odometer, updateVehicleOwner, fleetAccountId, fleetAccountClientKey, updateFleetAccount, clearVehicle, expectedVehicleCustomerId);
}
