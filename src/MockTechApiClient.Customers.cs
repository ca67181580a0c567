/*
 * Keeps the back office's customers, vehicles, fleet accounts and reward enrollments in in-memory
 * lists and answers each lookup or change at once, wrapping the result in a completed task.
 * Vehicles point to their owner through CustomerId and to a fleet through FleetAccountId. Most
 * vehicle edits go through UpdateVehicle, which rereads the saved record by id, replaces it and
 * attaches the vehicle's open order. TakePlate and RefuseVinOfAnotherVehicle run before writes so
 * that a plate and state, or a VIN, sit on one vehicle only. Fleet balances and reward counts are
 * never stored: they are recomputed on every call from the fleet ledger and from the orders
 * collection.
 */
namespace MelreVo;

/// <summary>
/// Customers, vehicles, fleet accounts and rewards of the in-process back office. A vehicle is
/// decoded only as far as its VIN tells (the program's local VIN reference); no outside vehicle
/// data service is reachable from here.
/// </summary>
public sealed partial class MockTechApiClient : ITechApiClient
{
    /// <summary>
    /// Holds the fleet account profiles. The Balance a stored entry carries is not kept current;
    /// FleetAccountOf fills it from the ledger whenever an account is handed out.
    /// </summary>
    private readonly List<FleetAccountSummary> fleetAccounts = [];
    /// <summary>
    /// The fleet ledger: every charge and payment, tagged with the account it belongs to. Account
    /// balances and per-order balances are both sums over this list, so an entry must never be
    /// edited or removed once added.
    /// </summary>
    private readonly List<(int FleetAccountId, FleetAccountTransactionSummary Entry)> fleetTransactions = [];

    /// <summary>
    /// Throws for an unknown id, so a caller that passes this check can rely on FindIndex finding
    /// the same customer later.
    /// </summary>
    private CustomerSummary FindCustomer(int customerId) =>
        customers.FirstOrDefault(customer => customer.Id == customerId)
            ?? throw new InvalidOperationException("The customer was not found.");

    /// <summary>
    /// Throws for an unknown id. Callers use it both to read a vehicle and as a plain existence
    /// check before doing anything else.
    /// </summary>
    private VehicleSummary FindVehicle(int vehicleId) =>
        vehicles.FirstOrDefault(vehicle => vehicle.Id == vehicleId)
            ?? throw new InvalidOperationException("The vehicle was not found.");

    /// <summary>
    /// Replaces the saved record that has the same id. Vehicle records are immutable, so every
    /// change is a new record put in the old slot. The vehicle must already be saved: for an
    /// unknown id FindIndex gives -1 and the list indexer throws.
    /// </summary>
    private VehicleSummary SaveVehicle(VehicleSummary vehicle)
    {
        vehicles[vehicles.FindIndex(saved => saved.Id == vehicle.Id)] = vehicle;
        return vehicle;
    }

    /// <summary>
    /// The vehicle with the open order it has, if any, as the lookup lists show it.
    /// </summary>
    private VehicleSummary WithOpenOrder(VehicleSummary vehicle)
    {
        // Takes the first open order found for the vehicle. The open-order fields are cleared when
        // there is none, so values left on a stored record never show an order that has since
        // closed.
        var open = orders.Values.FirstOrDefault(order => order.Status == "open" && order.VehicleId == vehicle.Id);
        return open is null
            ? vehicle with { OpenOrderId = null, OpenOrderNumber = "", OpenOrderTotal = 0m, OpenOrderIsWalkIn = false }
            : vehicle with { OpenOrderId = open.Id, OpenOrderNumber = open.Number, OpenOrderTotal = Totals(open).Total, OpenOrderIsWalkIn = open.IsWalkIn };
    }

    /// <summary>
    /// Keeps only ASCII letters and digits, upper-cased, so spacing, dashes and case do not affect
    /// plate comparisons: "ab-12 3" and "AB123" both give "AB123". A null plate gives an empty key.
    /// </summary>
    private static string PlateKey(string? plate) =>
        new((plate ?? "").Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Uses the year, make, model and trim when JoinName makes a non-empty name from them.
    /// Otherwise it falls back to the first non-blank fallback, trimmed, and to an empty string
    /// when every part is blank.
    /// </summary>
    private static string VehicleName(string? year, string? make, string? model, string? trim, params string?[] fallbacks) =>
        JoinName(year, make, model, trim) is { Length: > 0 } name
            ? name
            : fallbacks.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

    /// <summary>
    /// What the VIN itself gives: year and make by the program's local VIN reference.
    /// </summary>
    private static (string Year, string Make) FromVin(string vin)
    {
        // Decodes a placeholder vehicle that has id 0 and nothing but the VIN, so the result
        // depends on the VIN alone, and reads the rows of the "spec-vehicle" section.
        var rows = LocalVinReferenceCatalog.Decode(new VehicleSummary(0, "", "", vin, "", null)).Sections["spec-vehicle"];
        // A row whose value is "Not found" counts as missing, so the caller gets an empty year or
        // make instead of that text.
        string Row(string label) =>
            rows.FirstOrDefault(row => row.Label == label && row.Value != "Not found")?.Value ?? "";
        return (Row("Model year"), Row("Manufacturer"));
    }

    /// <summary>
    /// A customer matches by name, email, phone digits, or the plate or VIN of a vehicle they own.
    /// </summary>
    public Task<IReadOnlyList<CustomerSummary>> SearchCustomersAsync(string query, CancellationToken cancellationToken)
    {
        // An empty or null query matches every customer, so the search then lists them all, sorted
        // by name.
        var text = (query ?? "").Trim();
        // Only the query's digits are used for the phone test, so "(555) 12" and "55512" both look
        // for "55512" among a phone's digits. A query with fewer than three digits never matches
        // by phone.
        var digits = new string(text.Where(char.IsAsciiDigit).ToArray());
        // The plate key is compared whole against a vehicle's plate key, and against the VIN
        // through Has. Only vehicles whose CustomerId is this customer count.
        var key = PlateKey(text);
        return Task.FromResult<IReadOnlyList<CustomerSummary>>(customers
            .Where(customer => text.Length == 0
                || Has(customer.DisplayName, text)
                || Has(customer.Email, text)
                || (digits.Length >= 3 && new string(customer.Phone.Where(char.IsAsciiDigit).ToArray()).Contains(digits, StringComparison.Ordinal))
                || vehicles.Any(vehicle => vehicle.CustomerId == customer.Id && key.Length > 0
                    && (PlateKey(vehicle.Plate) == key || Has(vehicle.Vin, key))))
            .OrderBy(customer => customer.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray());
    }

    /// <summary>
    /// Throws for an unknown customer instead of returning null.
    /// </summary>
    public Task<CustomerSummary> GetCustomerAsync(int customerId, CancellationToken cancellationToken) =>
        Task.FromResult(FindCustomer(customerId));

    /// <summary>
    /// Builds the record from raw input with every field trimmed and null taken as empty. The
    /// contact field holds the phone, or the email when the phone is blank. The display name comes
    /// from JoinName of first and last name.
    /// </summary>
    private static CustomerSummary Customer(int id, string firstName, string lastName, string phone, string email, string address, string city, string state, string postalCode, bool autoEmailReceipt) =>
        new(
            id,
            JoinName(firstName, lastName),
            string.IsNullOrWhiteSpace(phone) ? (email ?? "").Trim() : phone.Trim(),
            ProductNavigationPolicy.CompactJoin(city, state),
            (firstName ?? "").Trim(),
            (lastName ?? "").Trim(),
            (phone ?? "").Trim(),
            (email ?? "").Trim(),
            (address ?? "").Trim(),
            (city ?? "").Trim(),
            (state ?? "").Trim(),
            (postalCode ?? "").Trim(),
            AutoEmailReceipt: autoEmailReceipt);

    public Task<CustomerSummary> CreateCustomerAsync(string firstName, string lastName, string phone, string email, string address, CancellationToken cancellationToken, string city = "", string state = "", string postalCode = "", bool autoEmailReceipt = false)
    {
        // Rejects a customer only when both name parts are blank; one name part is enough. Phone,
        // email and address may all be empty.
        if (JoinName(firstName, lastName).Length == 0)
        {
            throw new InvalidOperationException("Enter the customer's name.");
        }

        var customer = Customer(NextId(), firstName, lastName, phone, email, address, city, state, postalCode, autoEmailReceipt);
        customers.Add(customer);
        return Task.FromResult(customer);
    }

    /// <summary>
    /// The customer's vehicles take the new name too.
    /// </summary>
    public Task<CustomerSummary> UpdateCustomerAsync(int customerId, string firstName, string lastName, string phone, string email, string address, string city, string state, string postalCode, CancellationToken cancellationToken, bool autoEmailReceipt = false)
    {
        // FindCustomer runs first, so an unknown id throws before FindIndex could return -1 on the
        // next line. The record is rebuilt whole from the arguments, so a field passed blank is
        // cleared, not kept.
        var updated = Customer(FindCustomer(customerId).Id, firstName, lastName, phone, email, address, city, state, postalCode, autoEmailReceipt);
        customers[customers.FindIndex(customer => customer.Id == customerId)] = updated;
        // Copies the matching vehicles to an array before the loop. SaveVehicle writes into the
        // same list, and changing a List<T> while enumerating it directly throws.
        foreach (var vehicle in vehicles.Where(vehicle => vehicle.CustomerId == customerId).ToArray())
        {
            SaveVehicle(vehicle with { CustomerName = updated.DisplayName });
        }

        return Task.FromResult(updated);
    }

    /// <summary>
    /// The lookup matches a plate (spaces and dashes aside; a plate of another state does not
    /// match), a VIN or the end of one (six characters or more), or the vehicle or owner name. An
    /// empty lookup lists every vehicle.
    /// </summary>
    public Task<IReadOnlyList<VehicleSummary>> SearchVehiclesAsync(string lookup, string state, CancellationToken cancellationToken, bool resolvePlate = false, int? fleetAccountId = null, bool requireFresh = false, bool savedOnly = false, bool includeOpenOrderStatus = true, bool allowHistory = false)
    {
        // An empty lookup matches every vehicle through the first test below.
        var text = (lookup ?? "").Trim();
        // The plate key also serves the VIN-ending test, so dashes or spaces typed in a VIN
        // fragment are ignored there.
        var key = PlateKey(text);
        // A blank state leaves plates of every state in play. A vehicle with no saved state also
        // matches any state asked for.
        var plateState = VehicleIdentityPolicy.NormalizeOptionalUsState(state);
        var found = vehicles.Where(vehicle => text.Length == 0
            || (key.Length > 0 && PlateKey(vehicle.Plate) == key
                && (plateState.Length == 0 || vehicle.PlateState.Length == 0 || vehicle.PlateState == plateState))
            || (key.Length >= 6 && vehicle.Vin.EndsWith(key, StringComparison.OrdinalIgnoreCase))
            || Has(vehicle.DisplayName, text)
            || Has(vehicle.CustomerName, text));
        // The open-order fields are filled only when asked. Otherwise the records come back as
        // stored, with whatever open-order values they last had.
        return Task.FromResult<IReadOnlyList<VehicleSummary>>(found
            .Select(vehicle => includeOpenOrderStatus ? WithOpenOrder(vehicle) : vehicle)
            .ToArray());
    }

    /// <summary>
    /// A VIN already saved gives that vehicle; a new one gives an unsaved vehicle whose profile
    /// still has to be completed.
    /// </summary>
    public Task<VehicleSummary> DecodeVehicleAsync(string vin, string plate, CancellationToken cancellationToken)
    {
        // Upper-cases before the VIN check and the saved-vehicle lookup, so a VIN typed in lower
        // case finds the same saved vehicle.
        var normalizedVin = (vin ?? "").Trim().ToUpperInvariant();
        if (!ProductNavigationPolicy.LooksLikeVin(normalizedVin))
        {
            throw new InvalidOperationException("Enter a complete 17-character VIN.");
        }

        var saved = vehicles.FirstOrDefault(vehicle => string.Equals(vehicle.Vin, normalizedVin, StringComparison.OrdinalIgnoreCase));
        // A known VIN returns the saved vehicle with its open order, and the plate argument is
        // then ignored.
        if (saved is not null)
        {
            return Task.FromResult(WithOpenOrder(saved));
        }

        // The unsaved vehicle keeps id 0. Its name falls back to the VIN when the reference gives
        // neither year nor make, and RequiresProfileCompletion asks the caller to fill in the rest
        // before saving.
        var (year, make) = FromVin(normalizedVin);
        return Task.FromResult(new VehicleSummary(
            0,
            VehicleName(year, make, "", "", normalizedVin),
            (plate ?? "").Trim().ToUpperInvariant(),
            normalizedVin,
            "",
            null,
            Year: year,
            Make: make,
            RequiresProfileCompletion: true,
            LookupSource: "Local VIN reference"));
    }

    /// <summary>
    /// The choices are the makes, models, years, trims and engines of the vehicles the shop has
    /// saved, each step narrowed by the choices made before it.
    /// </summary>
    public Task<IReadOnlyList<VehicleCatalogOption>> GetVehicleCatalogOptionsAsync(string step, string make, string model, string year, string engine, CancellationToken cancellationToken)
    {
        // A blank choice narrows nothing, so a step with no earlier choices lists values from
        // every saved vehicle.
        static bool Same(string value, string? chosen) =>
            string.IsNullOrWhiteSpace(chosen) || string.Equals(value, chosen.Trim(), StringComparison.OrdinalIgnoreCase);
        // The engine choice narrows only the trim step; the other steps ignore it. For example,
        // step "model" with make "Ford" gives the distinct models of saved Ford vehicles.
        var matching = vehicles.Where(vehicle => Same(vehicle.Make, make) && Same(vehicle.Model, model) && Same(vehicle.Year, year)
            && (step != "trim" || Same(vehicle.Engine, engine)));
        // Blank values are dropped. Values that differ only in case collapse into one, kept in the
        // first spelling met, and the list is sorted without regard to case.
        return Task.FromResult<IReadOnlyList<VehicleCatalogOption>>(matching
            .Select(vehicle => (step ?? "").Trim().ToLowerInvariant() switch
            {
                "make" => vehicle.Make,
                "model" => vehicle.Model,
                "year" => vehicle.Year,
                "engine" => vehicle.Engine,
                "trim" => vehicle.Trim,
                _ => ""
            })
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(value => new VehicleCatalogOption(
                value,
                value,
                "",
                "",
                step == "year" ? value : year ?? "",
                step == "make" ? value : make ?? "",
                step == "model" ? value : model ?? "",
                step == "trim" ? value : "",
                step == "engine" ? value : engine ?? ""))
            .ToArray());
    }

    /// <summary>
    /// The same lookup with no engine chosen, so the trim step is not narrowed by engine.
    /// </summary>
    public Task<IReadOnlyList<VehicleCatalogOption>> GetVehicleCatalogOptionsAsync(string step, string make, string model, string year, CancellationToken cancellationToken) =>
        GetVehicleCatalogOptionsAsync(step, make, model, year, "", cancellationToken);

    public Task<IReadOnlyList<VehicleSummary>> GetCustomerVehiclesAsync(int customerId, CancellationToken cancellationToken, int? fleetAccountId = null, string search = "", int limit = 0, int offset = 0)
    {
        var text = (search ?? "").Trim();
        // When a fleet account id is given it replaces the owner test entirely, so the customer id
        // is ignored and every vehicle of that fleet is listed.
        var owned = vehicles
            .Where(vehicle => fleetAccountId is { } fleetId ? vehicle.FleetAccountId == fleetId : vehicle.CustomerId == customerId)
            .Where(vehicle => text.Length == 0 || Has(vehicle.Plate, text) || Has(vehicle.Vin, text) || Has(vehicle.DisplayName, text))
            .Select(WithOpenOrder)
            .Skip(Math.Max(0, offset));
        // A limit of zero or less returns every vehicle after the offset.
        return Task.FromResult<IReadOnlyList<VehicleSummary>>((limit > 0 ? owned.Take(limit) : owned).ToArray());
    }

    /// <summary>
    /// The vehicle leaves the customer, unless it has service history: then it stays and the
    /// answer tells of the history.
    /// </summary>
    public Task<VehicleAssociationResult> DeleteCustomerVehicleAsync(int customerId, int vehicleId, CancellationToken cancellationToken)
    {
        // An unknown vehicle id throws instead of returning a failed result.
        var vehicle = FindVehicle(vehicleId);
        if (vehicle.CustomerId != customerId)
        {
            return Task.FromResult(new VehicleAssociationResult(false, vehicleId, customerId, "The vehicle does not belong to this customer."));
        }

        // Counts finalized orders of any customer for this vehicle. Any count above zero keeps the
        // vehicle attached.
        var history = orders.Values.Count(order => order.IsFinalized && order.VehicleId == vehicleId);
        if (history > 0)
        {
            return Task.FromResult(new VehicleAssociationResult(false, vehicleId, customerId, "The vehicle has service history and stays with the customer.", true, history));
        }

        // The vehicle is not deleted; it stays saved with no owner (CustomerId 0), so its plate
        // and VIN still block reuse by another vehicle.
        SaveVehicle(vehicle with { CustomerId = 0, CustomerName = "" });
        return Task.FromResult(new VehicleAssociationResult(true, vehicleId, customerId, "The vehicle was removed from the customer.", history > 0, history));
    }

    /// <summary>
    /// Another saved vehicle with the same plate and state must be confirmed (by its id) before
    /// the plate moves to this vehicle; a VIN already saved gives that vehicle back.
    /// </summary>
    private void TakePlate(int vehicleId, string plate, string plateState, IReadOnlyList<int>? confirmedVehicleIds, string description)
    {
        // An empty plate has no holders, so clearing a plate never needs confirmation. The state
        // must match exactly: a holder saved with no state and a new plate with a state are not
        // the same plate here.
        var holders = vehicles
            .Where(vehicle => vehicle.Id != vehicleId && plate.Length > 0 && PlateKey(vehicle.Plate) == PlateKey(plate) && vehicle.PlateState == plateState)
            .ToArray();
        // Every holder must be in the confirmed ids. If one is missing the exception lists all
        // holders, so the caller can ask again with their ids confirmed.
        if (holders.Any(holder => confirmedVehicleIds?.Contains(holder.Id) != true))
        {
            throw new VehiclePlateReassignmentRequiredException(
                $"Plate {plate} ({plateState}) is saved on another vehicle. Confirm to move it to {description}.",
                holders.Select(holder => holder.Id).ToArray(),
                string.Join(", ", holders.Select(holder => holder.DisplayName)));
        }

        // Runs only after every holder is confirmed. Each holder loses its plate before the caller
        // saves the plate on the new vehicle, so two vehicles never share it.
        foreach (var holder in holders)
        {
            SaveVehicle(holder with { Plate = "" });
        }
    }

    public Task<VehicleSummary> CreateVehicleAsync(int customerId, string lookup, int? odometer, string licensePlate, string state, CancellationToken cancellationToken, VehicleSummary? manualVehicle = null, bool isWalkIn = false, bool isDealerPlate = false, IReadOnlyList<int>? confirmedVehicleIds = null)
    {
        // The lookup can be a VIN or a plate. With a VIN the plate comes from licensePlate, else
        // from the manual vehicle; with anything else the lookup itself is the plate unless
        // licensePlate is given. For example, lookup "abc123" with a blank licensePlate gives
        // plate "ABC123" and takes the VIN from the manual vehicle.
        var text = (lookup ?? "").Trim().ToUpperInvariant();
        var vin = ProductNavigationPolicy.LooksLikeVin(text) ? text : (manualVehicle?.Vin ?? "").Trim().ToUpperInvariant();
        var plate = (!string.IsNullOrWhiteSpace(licensePlate) ? licensePlate : ProductNavigationPolicy.LooksLikeVin(text) ? manualVehicle?.Plate : text)?.Trim().ToUpperInvariant() ?? "";
        var plateState = VehicleIdentityPolicy.NormalizeOptionalUsState(state);
        // A VIN already saved returns that vehicle unchanged and with no ownership check, so the
        // customer, plate and odometer passed in are not applied to it.
        var saved = vehicles.FirstOrDefault(vehicle => vin.Length > 0 && string.Equals(vehicle.Vin, vin, StringComparison.OrdinalIgnoreCase));
        if (saved is not null)
        {
            return Task.FromResult(WithOpenOrder(saved));
        }

        // A walk-in or a customer id of zero gives an unowned vehicle. Any other id must belong to
        // a saved customer or FindCustomer throws.
        var owner = customerId > 0 && !isWalkIn ? FindCustomer(customerId) : null;
        var decoded = vin.Length > 0 ? FromVin(vin) : ("", "");
        // Year and make typed on the manual vehicle win over what the VIN decode gives.
        var year = FirstText(manualVehicle?.Year, decoded.Item1);
        var make = FirstText(manualVehicle?.Make, decoded.Item2);
        var vehicle = new VehicleSummary(
            NextId(),
            VehicleName(year, make, manualVehicle?.Model, manualVehicle?.Trim, manualVehicle?.DisplayName, plate, vin),
            plate,
            vin,
            owner?.DisplayName ?? "",
            odometer,
            Year: year,
            Make: make,
            Model: manualVehicle?.Model ?? "",
            Trim: manualVehicle?.Trim ?? "",
            Engine: manualVehicle?.Engine ?? "",
            CustomerId: owner?.Id ?? 0,
            PlateState: plateState,
            DriveType: manualVehicle?.DriveType ?? "",
            IsDealerPlate: isDealerPlate);
        // The plate check runs before the vehicle is added. If confirmation is needed it throws
        // and the vehicle is never saved.
        TakePlate(vehicle.Id, plate, plateState, confirmedVehicleIds, vehicle.DisplayName);
        vehicles.Add(vehicle);
        return Task.FromResult(vehicle);
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string. Callers list the preferred
    /// value first.
    /// </summary>
    private static string FirstText(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

    /// <summary>
    /// Only the passed vehicle's id is used: the change applies to the saved record, so other
    /// fields the caller passes are ignored. The result comes back with its open-order fields
    /// filled.
    /// </summary>
    private Task<VehicleSummary> UpdateVehicle(VehicleSummary vehicle, Func<VehicleSummary, VehicleSummary> change) =>
        Task.FromResult(WithOpenOrder(SaveVehicle(change(FindVehicle(vehicle.Id)))));

    public Task<VehicleSummary> UpdateVehicleVinAsync(VehicleSummary vehicle, string vin, CancellationToken cancellationToken)
    {
        // Trims and upper-cases the VIN before checking it, so it is saved the same way
        // DecodeVehicleAsync and CreateVehicleAsync compare VINs.
        var normalizedVin = (vin ?? "").Trim().ToUpperInvariant();
        if (!ProductNavigationPolicy.LooksLikeVin(normalizedVin))
        {
            throw new InvalidOperationException("Enter a complete 17-character VIN.");
        }

        // Refuses before any change, so a VIN already on another vehicle leaves this vehicle
        // untouched.
        RefuseVinOfAnotherVehicle(vehicle.Id, normalizedVin);
        return UpdateVehicle(vehicle, saved => saved with { Vin = normalizedVin });
    }

    private void RefuseVinOfAnotherVehicle(int vehicleId, string vin)
    {
        // Compares without regard to case and skips the vehicle itself, so saving a vehicle's own
        // VIN again passes. An empty VIN is never refused.
        if (vin.Length > 0 && vehicles.Any(saved => saved.Id != vehicleId && string.Equals(saved.Vin, vin, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("This VIN is already saved on another vehicle.");
        }
    }

    /// <summary>
    /// Stores only the reporting flag, through UpdateVehicle, so the vehicle must already be saved.
    /// </summary>
    public Task<VehicleSummary> UpdateVehicleCarfaxReportingAsync(VehicleSummary vehicle, bool enabled, CancellationToken cancellationToken) =>
        UpdateVehicle(vehicle, saved => saved with { CarfaxMileageReportingEnabled = enabled });

    /// <summary>
    /// Sets the fleet link, its name and a unit number in one step. The label is always "Unit", and
    /// an unknown fleet id still saves, with an empty fleet name.
    /// </summary>
    public Task<VehicleSummary> UpdateVehicleIdentifierAsync(VehicleSummary vehicle, int fleetAccountId, string value, CancellationToken cancellationToken) =>
        UpdateVehicle(vehicle, saved => saved with
        {
            FleetAccountId = fleetAccountId,
            FleetAccountName = FleetAccountOf(fleetAccountId)?.Name ?? "",
            VehicleIdentifierLabel = "Unit",
            VehicleIdentifierValue = (value ?? "").Trim()
        });

    /// <summary>
    /// When the candidate is the same physical vehicle, its identity fills what the saved vehicle
    /// lacks.
    /// </summary>
    public Task<VehicleSummary> ResolveCarfaxVehicleIdentityAsync(VehicleSummary sourceVehicle, VehicleSummary candidate, bool samePhysicalVehicle, CancellationToken cancellationToken) =>
        UpdateVehicle(sourceVehicle, saved => samePhysicalVehicle
            ? saved with
            {
                Vin = FirstText(saved.Vin, candidate.Vin),
                Year = FirstText(saved.Year, candidate.Year),
                Make = FirstText(saved.Make, candidate.Make),
                Model = FirstText(saved.Model, candidate.Model),
                Trim = FirstText(saved.Trim, candidate.Trim),
                Engine = FirstText(saved.Engine, candidate.Engine),
                CarfaxVerificationStatus = "verified"
            }
            : saved with { CarfaxVerificationStatus = "rejected" });

    /// <summary>
    /// The order moves to the replacement vehicle (saved first when new, for the same owner); the
    /// closed history stays with the original.
    /// </summary>
    public async Task<VehicleSummary> ReplaceOrderVehicleIdentityAsync(int orderId, VehicleSummary sourceVehicle, string mode, VehicleSummary replacement, CancellationToken cancellationToken)
    {
        // Both lookups throw for an unknown order or vehicle before anything changes.
        var order = EditableOrder(orderId);
        var source = FindVehicle(sourceVehicle.Id);
        // A replacement with no id is created for the source's owner with the order's odometer and
        // walk-in flag. The source's id is passed as confirmed, so the plate may move off the
        // original without asking; any other holder still needs confirmation. A replacement whose
        // VIN is already saved gives back that saved vehicle.
        var target = replacement.Id > 0
            ? FindVehicle(replacement.Id)
            : await CreateVehicleAsync(source.CustomerId, replacement.Vin, order.Odometer, replacement.Plate, replacement.PlateState, cancellationToken, replacement, order.IsWalkIn, replacement.IsDealerPlate, [source.Id]);
        // Only the order's vehicle id moves. Closed orders keep pointing at the original vehicle,
        // so its history stays where it was.
        order.VehicleId = target.Id;
        return WithOpenOrder(target);
    }

    public Task<VehicleSummary> UpdateVehiclePlateAsync(VehicleSummary vehicle, string plate, string state, CancellationToken cancellationToken, IReadOnlyList<int>? confirmedVehicleIds = null, int? fleetAccountId = null, string? identifierValue = null, bool isDealerPlate = false)
    {
        // The plate and state are normalized before the holder check, so the check and the saved
        // values agree.
        var normalizedPlate = (plate ?? "").Trim().ToUpperInvariant();
        var plateState = VehicleIdentityPolicy.NormalizeOptionalUsState(state);
        // Holders are cleared before this vehicle is written. If confirmation is missing the
        // exception leaves both vehicles as they were.
        TakePlate(vehicle.Id, normalizedPlate, plateState, confirmedVehicleIds, vehicle.DisplayName);
        return UpdateVehicle(vehicle, saved => saved with
        {
            Plate = normalizedPlate,
            PlateState = plateState,
            IsDealerPlate = isDealerPlate,
            FleetAccountId = fleetAccountId ?? saved.FleetAccountId,
            VehicleIdentifierValue = identifierValue ?? saved.VehicleIdentifierValue
        });
    }

    public Task<VehicleSummary> CompleteVehicleProfileAsync(VehicleSummary vehicle, string year, string make, string model, string trim, string engine, string driveType, string vin, CancellationToken cancellationToken)
    {
        // The VIN is checked against other vehicles before anything is written. A blank VIN is
        // never refused and keeps the saved one, through FirstText below.
        RefuseVinOfAnotherVehicle(vehicle.Id, (vin ?? "").Trim());
        return UpdateVehicle(vehicle, saved => saved with
        {
            DisplayName = VehicleName(year, make, model, trim, saved.DisplayName),
            Year = (year ?? "").Trim(),
            Make = (make ?? "").Trim(),
            Model = (model ?? "").Trim(),
            Trim = (trim ?? "").Trim(),
            Engine = (engine ?? "").Trim(),
            DriveType = (driveType ?? "").Trim(),
            Vin = FirstText(vin, saved.Vin).ToUpperInvariant(),
            RequiresProfileCompletion = false
        });
    }

    /// <summary>
    /// Keeps the drive type already saved on the vehicle, since this overload takes none.
    /// </summary>
    public Task<VehicleSummary> CompleteVehicleProfileAsync(VehicleSummary vehicle, string year, string make, string model, string trim, string engine, string vin, CancellationToken cancellationToken) =>
        CompleteVehicleProfileAsync(vehicle, year, make, model, trim, engine, FindVehicle(vehicle.Id).DriveType, vin, cancellationToken);

    /// <summary>
    /// The engine comes from the option's Engine, or from its Title when that is blank. A blank
    /// drive type on the option keeps the saved one, and the profile counts as complete afterwards.
    /// </summary>
    public Task<VehicleSummary> ConfirmMissingVehicleEngineAsync(VehicleSummary vehicle, VehicleCatalogOption engineOption, CancellationToken cancellationToken) =>
        UpdateVehicle(vehicle, saved => saved with
        {
            Engine = FirstText(engineOption.Engine, engineOption.Title),
            DriveType = FirstText(engineOption.DriveType, saved.DriveType),
            RequiresProfileCompletion = false
        });

    /// <summary>
    /// Only what the VIN and the saved vehicle tell; no specification data is on file here.
    /// </summary>
    public Task<VehicleSpecsResult> GetVehicleSpecsAsync(int vehicleId, CancellationToken cancellationToken, VehicleSummary? draftVehicle = null) =>
        Task.FromResult(LocalVinReferenceCatalog.Decode(draftVehicle ?? FindVehicle(vehicleId)));

    public Task<IReadOnlyList<ManufacturerMaintenanceRecommendation>> GetManufacturerRecommendationsAsync(int vehicleId, CancellationToken cancellationToken)
    {
        // Used only to throw for an unknown vehicle; the list returned is always empty.
        FindVehicle(vehicleId);
        return Task.FromResult<IReadOnlyList<ManufacturerMaintenanceRecommendation>>([]);
    }

    /// <summary>
    /// Always an empty list, whatever vehicle is passed.
    /// </summary>
    public Task<IReadOnlyList<ManufacturerMaintenanceRecommendation>> GetManufacturerRecommendationsForIdentityAsync(VehicleSummary vehicle, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<ManufacturerMaintenanceRecommendation>>([]);

    /// <summary>
    /// No fitment data is on file, so no product is verified to fit.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> GetSpecFitmentProductsAsync(int vehicleId, CancellationToken cancellationToken, VehicleSummary? draftVehicle = null) =>
        Task.FromResult<IReadOnlyList<ProductSummary>>(catalog.Where(product => product.FitmentVerified).ToArray());

    public Task<OilResetResult> GetOilResetAsync(int vehicleId, int? orderId, CancellationToken cancellationToken, VehicleSummary? draftVehicle = null)
    {
        // A draft vehicle is used as given; otherwise the id must name a saved vehicle. The answer
        // always says no procedure is on file.
        var vehicle = draftVehicle ?? FindVehicle(vehicleId);
        return Task.FromResult(new OilResetResult(vehicle.DisplayName, "Oil life reset", "", "", false, false, "", "", "", $"No oil reset procedure is on file for {vehicle.DisplayName}."));
    }

    /// <summary>
    /// Returns a faulted task instead of throwing, so the error reaches the caller only when it
    /// awaits the result.
    /// </summary>
    public Task<DiagramImageResult> GetVehicleDiagramAsync(int vehicleId, string kind, CancellationToken cancellationToken, VehicleSummary? draftVehicle = null) =>
        Task.FromException<DiagramImageResult>(new InvalidOperationException("No diagram is on file for this vehicle."));

    /// <summary>
    /// The vehicle's history is the lines of its closed orders, newest first.
    /// </summary>
    public Task<IReadOnlyList<VehicleHistoryLine>> GetVehicleHistoryAsync(int vehicleId, CancellationToken cancellationToken, int? customerId = null) =>
        Task.FromResult<IReadOnlyList<VehicleHistoryLine>>(orders.Values
            .Where(order => order.Status == "closed" && order.VehicleId == vehicleId)
            .OrderByDescending(order => order.ClosedAt)
            .SelectMany(order => order.Lines.Select(line => new VehicleHistoryLine
            {
                Date = order.ClosedAt!.Value.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture),
                Item = line.Name,
                InvoiceNumber = order.InvoiceNumber,
                Amount = line.LineTotal,
                Category = line.Category,
                Quantity = line.Quantity,
                Viscosity = line.Viscosity,
                ProductReference = line.ProductReference,
                Odometer = order.Odometer
            }))
            .ToArray());

    public Task<VehicleHistoryReportResult> GetVehicleHistoryReportAsync(int vehicleId, CancellationToken cancellationToken, int? customerId = null)
    {
        // Throws for an unknown vehicle before building any visits.
        var vehicle = FindVehicle(vehicleId);
        // One visit per closed order, newest first. Each visit holds its lines and the labels of
        // its recommendations; only closed orders count, so open and void ones never show.
        var visits = orders.Values
            .Where(order => order.Status == "closed" && order.VehicleId == vehicleId)
            .OrderByDescending(order => order.ClosedAt)
            .Select(order => new VehicleHistoryReportVisit(
                order.Id,
                order.ClosedAt!.Value.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture),
                order.InvoiceNumber,
                order.Odometer,
                order.ReceiptNotes,
                order.Lines.Select(line => new VehicleHistoryReportItem(line.Name, line.Quantity, line.Category, line.ProductReference, line.Viscosity, line.LineTotal)).ToArray(),
                order.Recommendations.Select(recommendation => recommendation.ItemLabel).ToArray()))
            .ToArray();
        // The report is stamped with the time it was built, from Now().
        return Task.FromResult(new VehicleHistoryReportResult(vehicle.DisplayName, vehicle.Plate, vehicle.Vin, Now(), visits));
    }

    /// <summary>
    /// No code library is on file; the answer names the code's system by its first letter.
    /// </summary>
    public Task<Obd2CodeResult> LookupObd2CodeAsync(string code, CancellationToken cancellationToken)
    {
        // An empty code has no first character, so it falls to "Unknown". Only the first letter is
        // read, so the rest of the code is never checked.
        var normalized = (code ?? "").Trim().ToUpperInvariant();
        var system = normalized.FirstOrDefault() switch
        {
            'P' => "Powertrain",
            'B' => "Body",
            'C' => "Chassis",
            'U' => "Network",
            _ => "Unknown"
        };
        // The answer always reports the code as not found, with its lists empty.
        return Task.FromResult(new Obd2CodeResult(normalized, false, system, normalized, $"{normalized} is not in the code library on file.", [], [], "", "", "", "", []));
    }

    private FleetAccountSummary? FleetAccountOf(int? fleetAccountId)
    {
        // A null id matches no account. The returned copy has Balance filled from the ledger, so
        // callers always see a current balance while the stored record keeps its old one.
        var account = fleetAccounts.FirstOrDefault(account => account.Id == fleetAccountId);
        return account is null ? null : account with { Balance = FleetBalance(account.Id) };
    }

    /// <summary>
    /// Charges count up and every other entry type counts down. For example, a charge of 120 and a
    /// payment of 50 give a balance of 70; more paid than charged gives a negative balance.
    /// </summary>
    private decimal FleetBalance(int fleetAccountId) =>
        fleetTransactions.Where(entry => entry.FleetAccountId == fleetAccountId).Sum(entry => Signed(entry.Entry));

    private static decimal Signed(FleetAccountTransactionSummary entry) => entry.Type == "charge" ? entry.Amount : -entry.Amount;

    /// <summary>
    /// The order is optional. Without one the entry has no order id and an empty order number, so
    /// it counts toward the account balance but toward no order's balance.
    /// </summary>
    private void AddFleetTransaction(int fleetAccountId, MockOrder? order, string type, decimal amount, string paymentMethod, string reference) =>
        fleetTransactions.Add((fleetAccountId, new FleetAccountTransactionSummary(NextId(), order?.Id, order?.Number ?? "", type, amount, paymentMethod ?? "", reference ?? "", "", Now())));

    /// <summary>
    /// What is still owed on one fleet-billed order: its charges less the payments made for it.
    /// </summary>
    private decimal FleetOrderBalance(int orderId) =>
        fleetTransactions.Where(entry => entry.Entry.ServiceOrderId == orderId).Sum(entry => Signed(entry.Entry));

    /// <summary>
    /// The contact shown is the phone, or the email when the phone is blank. The whole profile is
    /// kept alongside for editing.
    /// </summary>
    private static FleetAccountSummary FleetAccount(int id, FleetAccountProfile profile) =>
        new(
            id,
            (profile.CompanyName ?? "").Trim(),
            FirstText(profile.Phone, profile.Email),
            ProductNavigationPolicy.CompactJoin(profile.AccountNumber, profile.City),
            Profile: profile);

    public Task<FleetAccountSummary> CreateFleetAccountAsync(FleetAccountProfile profile, CancellationToken cancellationToken)
    {
        // Only the company name is required; every other profile field may be blank.
        if (string.IsNullOrWhiteSpace(profile.CompanyName))
        {
            throw new InvalidOperationException("Enter the fleet company name.");
        }

        var account = FleetAccount(NextId(), profile);
        fleetAccounts.Add(account);
        return Task.FromResult(account);
    }

    public Task<FleetAccountSummary> UpdateFleetAccountAsync(int fleetAccountId, string clientKey, FleetAccountProfile profile, CancellationToken cancellationToken)
    {
        var index = fleetAccounts.FindIndex(account => account.Id == fleetAccountId);
        if (index < 0)
        {
            throw new InvalidOperationException("The fleet account was not found.");
        }

        // The record is rebuilt from the new profile under the same id, and the result goes
        // through FleetAccountOf so it carries the current balance.
        fleetAccounts[index] = FleetAccount(fleetAccountId, profile);
        return Task.FromResult(FleetAccountOf(fleetAccountId)!);
    }

    /// <summary>
    /// An account with orders or an open balance is kept.
    /// </summary>
    public Task<FleetAccountDeleteResult> DeleteFleetAccountAsync(int fleetAccountId, string clientKey, CancellationToken cancellationToken)
    {
        // Any order linked to the account blocks deletion, whatever its status, and so does any
        // non-zero balance, a credit included.
        if (orders.Values.Any(order => order.FleetAccountId == fleetAccountId) || FleetBalance(fleetAccountId) != 0m)
        {
            return Task.FromResult(new FleetAccountDeleteResult(false, "This fleet account has orders or a balance and cannot be deleted.", fleetAccountId));
        }

        // Reports not found when the id matched nothing; no exception is thrown.
        var removed = fleetAccounts.RemoveAll(account => account.Id == fleetAccountId) > 0;
        return Task.FromResult(new FleetAccountDeleteResult(removed, removed ? "Fleet account deleted." : "The fleet account was not found.", fleetAccountId));
    }

    private IEnumerable<FleetAccountSummary> MatchingFleetAccounts(string query)
    {
        var text = (query ?? "").Trim();
        // An empty query lists every account. Matches are sorted by name without regard to case,
        // and each is handed out through FleetAccountOf so it carries a current balance.
        return fleetAccounts
            .Where(account => text.Length == 0 || Has(account.Name, text) || Has(account.Contact, text) || Has(account.Profile?.AccountNumber, text))
            .OrderBy(account => account.Name, StringComparer.OrdinalIgnoreCase)
            .Select(account => FleetAccountOf(account.Id)!);
    }

    public Task<IReadOnlyList<FleetAccountSummary>> SearchFleetAccountsAsync(string query, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<FleetAccountSummary>>(MatchingFleetAccounts(query).ToArray());

    public Task<FleetAccountPage> SearchFleetAccountsPageAsync(string query, int offset, int limit, CancellationToken cancellationToken)
    {
        // Takes everything after the offset first, so the page can tell whether more remain.
        var matching = MatchingFleetAccounts(query).Skip(Math.Max(0, offset)).ToArray();
        // The limit is at least 1. More is reported when more than the limit remain after the
        // offset: with 25 matches, offset 20 and limit 10, five remain, so the page holds five and
        // reports no more.
        return Task.FromResult(new FleetAccountPage(matching.Take(Math.Max(1, limit)).ToArray(), matching.Length > Math.Max(1, limit)));
    }

    public Task<FleetAccountDetailResult> GetFleetAccountDetailAsync(int fleetAccountId, CancellationToken cancellationToken)
    {
        var account = FleetAccountOf(fleetAccountId) ?? throw new InvalidOperationException("The fleet account was not found.");
        // Only finalized orders count as the account's orders here, while any linked order counts
        // as history for the delete test.
        var fleetOrders = orders.Values.Where(order => order.FleetAccountId == fleetAccountId && order.IsFinalized).ToArray();
        // An order is outstanding while its own ledger sum is above zero.
        var outstanding = fleetOrders.Where(order => FleetOrderBalance(order.Id) > 0m).ToArray();
        var hasHistory = orders.Values.Any(order => order.FleetAccountId == fleetAccountId);
        return Task.FromResult(new FleetAccountDetailResult(
            account,
            account.Balance,
            fleetTransactions.Where(entry => entry.FleetAccountId == fleetAccountId).Select(entry => entry.Entry).OrderByDescending(entry => entry.Id).ToArray(),
            fleetOrders.OrderByDescending(order => order.ClosedAt).Select(Summary).ToArray(),
            fleetOrders.Length,
            outstanding.Length,
            outstanding.Sum(order => FleetOrderBalance(order.Id)),
            vehicles.Count(vehicle => vehicle.FleetAccountId == fleetAccountId),
            !hasHistory && account.Balance == 0m,
            hasHistory || account.Balance != 0m ? "This fleet account has orders or a balance." : ""));
    }

    /// <summary>
    /// "outstanding" lists the orders still owed; any other view lists the account's recent orders.
    /// </summary>
    public Task<FleetOrderPage> GetFleetAccountOrdersPageAsync(int fleetAccountId, string view, int offset, int limit, FleetInvoiceFilterCriteria filter, CancellationToken cancellationToken)
    {
        // Any view other than "outstanding", compared without regard to case, lists every
        // finalized order of the account.
        var outstanding = string.Equals(view, "outstanding", StringComparison.OrdinalIgnoreCase);
        var matching = orders.Values
            .Where(order => order.FleetAccountId == fleetAccountId && order.IsFinalized && (!outstanding || FleetOrderBalance(order.Id) > 0m))
            .Where(order =>
            {
                var vehicle = VehicleOf(order);
                // An order that has not closed is dated by when it opened, and only the day is
                // compared, so a filter date includes the whole of that day.
                var date = (order.ClosedAt ?? order.OpenedAt).Date;
                return (filter.DateFrom is null || date >= filter.DateFrom.Value.Date)
                    && (filter.DateTo is null || date <= filter.DateTo.Value.Date)
                    && (filter.Year.Length == 0 || string.Equals(vehicle?.Year, filter.Year, StringComparison.OrdinalIgnoreCase))
                    && (filter.Make.Length == 0 || string.Equals(vehicle?.Make, filter.Make, StringComparison.OrdinalIgnoreCase))
                    && (filter.Model.Length == 0 || string.Equals(vehicle?.Model, filter.Model, StringComparison.OrdinalIgnoreCase))
                    && (filter.PlateOrVin.Length == 0 || Has(vehicle?.Plate, filter.PlateOrVin) || Has(vehicle?.Vin, filter.PlateOrVin));
            })
            .OrderByDescending(order => order.ClosedAt)
            .ToArray();
        // A negative offset counts as zero and the limit is at least 1.
        var page = matching.Skip(Math.Max(0, offset)).Take(Math.Max(1, limit)).ToArray();
        // More is reported while matches lie past this page: 25 matches, offset 10 and limit 10
        // give a page of 10, and 25 is more than 20. The count and the total owed cover every
        // match, not just this page.
        return Task.FromResult(new FleetOrderPage(
            page.Select(order => Summary(order) with { BalanceDue = FleetOrderBalance(order.Id) }).ToArray(),
            matching.Length > Math.Max(0, offset) + page.Length,
            matching.Length,
            matching.Sum(order => FleetOrderBalance(order.Id))));
    }

    public Task<FleetAccountPaymentResult> AddFleetAccountPaymentAsync(int fleetAccountId, decimal amount, string paymentMethod, string reference, CancellationToken cancellationToken, int? serviceOrderId = null)
    {
        // Refuses an unknown account or an amount of zero or less and returns the balance as it
        // stands, without recording anything.
        if (FleetAccountOf(fleetAccountId) is null || amount <= 0m)
        {
            return Task.FromResult(new FleetAccountPaymentResult(false, "Enter a payment above zero for a saved fleet account.", FleetBalance(fleetAccountId)));
        }

        // A payment tied to an order also lowers that order's own balance; without an order it
        // lowers only the account balance.
        AddFleetTransaction(fleetAccountId, serviceOrderId is { } orderId ? FindOrder(orderId) : null, "payment", amount, paymentMethod, reference);
        return Task.FromResult(new FleetAccountPaymentResult(true, "Fleet payment recorded.", FleetBalance(fleetAccountId)));
    }

    /// <summary>
    /// The expected amount must be exactly what the chosen orders still owe.
    /// </summary>
    public Task<FleetAccountPaymentResult> AddFleetAccountBatchPaymentAsync(int fleetAccountId, IReadOnlyList<int> serviceOrderIds, decimal expectedAmount, string paymentMethod, string reference, CancellationToken cancellationToken)
    {
        // Sums what each chosen order still owes from the ledger.
        var owed = serviceOrderIds.Sum(FleetOrderBalance);
        // The expected amount must equal that sum to the cent, and nothing is recorded when the
        // orders owe nothing.
        if (FleetAccountOf(fleetAccountId) is null || owed <= 0m || owed != expectedAmount)
        {
            return Task.FromResult(new FleetAccountPaymentResult(false, $"The selected orders owe {owed:C}; the payment was not recorded.", FleetBalance(fleetAccountId)));
        }

        // Each order is paid exactly what it owes, so every chosen order ends at zero. For
        // example, orders owing 40 and 60 with 100 expected record payments of 40 and 60. Orders
        // already at zero get no entry.
        foreach (var orderId in serviceOrderIds)
        {
            var due = FleetOrderBalance(orderId);
            if (due > 0m)
            {
                AddFleetTransaction(fleetAccountId, FindOrder(orderId), "payment", due, paymentMethod, reference);
            }
        }

        return Task.FromResult(new FleetAccountPaymentResult(true, "Fleet payment recorded.", FleetBalance(fleetAccountId)));
    }

    /// <summary>
    /// The store's one reward program: a $10 discount earned every fifth closed visit.
    /// </summary>
    private static readonly RewardProgramSummary RewardProgram = new(1, "Visit Rewards", "$10 Reward Discount every 5 visits", 10m, "fixed_discount");

    /// <summary>
    /// The reward program each enrolled customer is in.
    /// </summary>
    private readonly Dictionary<int, RewardProgramSummary> rewardEnrollments = [];

    /// <summary>
    /// The customer's visits are counted from the closed orders; each reward earned is available
    /// until an order of the customer takes it.
    /// </summary>
    private RewardStatus Rewards(int customerId, int orderId = 0)
    {
        // Visits are counted from closed orders whether or not the customer is enrolled, so
        // enrolling late still counts earlier visits.
        var visits = orders.Values.Count(order => order.Status == "closed" && order.CustomerId == customerId);
        // An order id of zero or one not found leaves the order null, so the status then carries
        // no order number and cannot apply a reward.
        orders.TryGetValue(orderId, out var order);
        if (!rewardEnrollments.TryGetValue(customerId, out var program))
        {
            const string message = "The customer is not enrolled in the reward program.";
            return new RewardStatus(customerId, false, 0, null, visits, 5, 5, 0, false, message, false, false, message, [RewardProgram], OrderId: orderId,
                OrderNumber: order?.Number ?? "");
        }

        // Rewards earned are whole fifths of the visits, less the rewards already on non-void
        // orders, the current open order included. For example, 12 closed visits and one applied
        // reward give 12 / 5 - 1 = 1 available.
        var available = visits / 5 - orders.Values.Count(row => row.RewardApplied && row.CustomerId == customerId && row.Status != "void");
        var applied = order?.RewardApplied == true;
        // A reward can be applied only to an open order that does not already carry one.
        var canApply = available > 0 && order is { Status: "open", RewardApplied: false };
        // With 12 visits the progress is 2, so three more visits are needed and the progress
        // figure is 40; it runs from 0 to 80 and resets at each fifth visit.
        var progress = visits % 5;
        return new RewardStatus(customerId, true, customerId, program, visits, 5, 5 - progress, progress * 20, available > 0,
            $"{progress} of 5 visits toward the next reward.", applied, canApply,
            canApply ? "Apply the $10 reward to this invoice." : applied ? "The reward is applied to this invoice." : "No reward is available for this invoice.",
            [RewardProgram], OrderId: orderId, OrderNumber: order?.Number ?? "", AvailableRewards: Math.Max(0, available), ProgressVisits: progress);
    }

    public Task<RewardStatus> GetRewardStatusAsync(int customerId, int? vehicleId, int? orderId, CancellationToken cancellationToken) =>
        Task.FromResult(Rewards(customerId, orderId ?? 0));

    public Task<RewardStatus> EnrollRewardAsync(int customerId, int? vehicleId, int programId, bool replaceExisting, int? orderId, CancellationToken cancellationToken)
    {
        // Throws for an unknown customer before any enrollment is saved, and an unknown program id
        // throws without changing an earlier enrollment.
        FindCustomer(customerId);
        rewardEnrollments[customerId] = programId == RewardProgram.Id
            ? RewardProgram
            : throw new InvalidOperationException("The reward program was not found.");
        return Task.FromResult(Rewards(customerId, orderId ?? 0));
    }

    /// <summary>
    /// Applying takes an available reward as the order's discount; unapplying gives it back for a
    /// later visit.
    /// </summary>
    private RewardApplyResult SetReward(int customerId, int orderId, bool apply)
    {
        // EditableOrder runs first, and the status is read for this order before the change so the
        // check sees the order as it stands.
        var order = EditableOrder(orderId);
        var status = Rewards(customerId, orderId);
        // Applying needs CanApply, so an order that is not open, already carries a reward, or has
        // no reward available throws with the status message. Removing needs a reward already on
        // the order.
        if (apply ? !status.CanApply : !status.RewardApplied)
        {
            throw new InvalidOperationException(apply ? status.ApplyMessage : "No reward is applied to this invoice.");
        }

        // Sets the flag and a fixed discount of the program's value together, so the order's
        // totals and the reward count agree. Removing clears both, and the reward becomes
        // available again.
        order.RewardApplied = apply;
        order.DiscountIntentType = apply ? "fixed" : "";
        order.DiscountIntentValue = apply ? RewardProgram.RewardValue : 0m;
        order.DiscountLabel = apply ? "Reward Discount" : "";
        // The status is read again after the change so the answer shows the new available count
        // and order total.
        status = Rewards(customerId, orderId);
        return new RewardApplyResult(order.Id, order.Number, Totals(order).Total, apply ? "Reward applied." : "Reward saved for a later visit.", status, order.InvoiceNumber);
    }

    public Task<RewardApplyResult> ApplyRewardAsync(int customerId, int? vehicleId, int orderId, CancellationToken cancellationToken) =>
        Task.FromResult(SetReward(customerId, orderId, apply: true));

    public Task<RewardApplyResult> UnapplyRewardAsync(int customerId, int? vehicleId, int orderId, CancellationToken cancellationToken) =>
        Task.FromResult(SetReward(customerId, orderId, apply: false));

    public Task<RewardStatus> GetRewardVisitResultAsync(int orderId, CancellationToken cancellationToken) =>
        Task.FromResult(Rewards(FindOrder(orderId).CustomerId ?? 0, orderId));
}
