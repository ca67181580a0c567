using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    /// <summary>
    /// The order edits that a closed continuation may leave half replayed; only these can be
    /// drained against the closed invoice's write watermark.
    /// </summary>
    private static readonly HashSet<string> ClosedShadowPartialCommands = new(StringComparer.Ordinal)
    {
        "add_item",
        "update_item",
        "delete_item",
        "apply_discount_idempotent",
        "remove_discount_idempotent",
        "update_metric_oil_package",
        "delete_metric_oil_package"
    };

    /// <summary>
    /// Whether the order still belongs to the customer an intent names: "walkin" for a walk-in
    /// without customer, "server:ID" for that customer, "local:KEY" for the customer saved on this
    /// workstation under that client key.
    /// </summary>
    private async Task<bool> OfflineVehicleCustomerMatchesAsync(
        SqliteConnection connection,
        OfflineOrderPayload order,
        string customerReference,
        CancellationToken cancellationToken)
    {
        if (customerReference == "walkin")
        {
            return order.IsWalkIn && order.CustomerId is null or 0;
        }
        if (customerReference.StartsWith("server:", StringComparison.Ordinal))
        {
            return int.TryParse(customerReference.AsSpan(7), NumberStyles.None, CultureInfo.InvariantCulture, out var serverCustomer) &&
                order.CustomerId == serverCustomer;
        }
        if (!customerReference.StartsWith("local:", StringComparison.Ordinal))
        {
            return false;
        }
        var clientKey = customerReference[6..];
        if (string.Equals(order.CustomerProfile?.ClientKey, clientKey, StringComparison.Ordinal))
        {
            return true;
        }
        return order.CustomerId is < 0 &&
            string.Equals((await ReadCustomerProfileAsync(connection, order.CustomerId.Value, cancellationToken))?.ClientKey, clientKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// A stored intent is the same request when it names the same customer and its draft holds the
    /// same vehicle.
    /// </summary>
    private static bool OnlineVehicleIntentMatches(VehicleCreationIntent existing, VehicleSummary vehicle, string customerReference)
    {
        if (existing.CustomerReference != customerReference)
        {
            return false;
        }
        var draft = JsonSerializer.Deserialize<OfflineVehicleOrderDraft>(existing.DraftJson);
        return draft is not null && JsonSerializer.Serialize(draft.Vehicle) == JsonSerializer.Serialize(vehicle);
    }

    /// <summary>
    /// A local vehicle id is the negated row id of its creation intent; once the server has
    /// acknowledged that intent its vehicle id replaces the local one.
    /// </summary>
    private async Task<int?> ResolveAcknowledgedVehicleForContextAsync(
        SqliteConnection connection,
        OfflineOrderPayload payload,
        int localVehicleId,
        VehicleCreationIntentScope scope,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT encrypted_json FROM vehicle_creation_intents WHERE scope_hash = $scope AND rowid = $rowid";
        command.Parameters.AddWithValue("$scope", VehicleIntentScopeHash(scope));
        command.Parameters.AddWithValue("$rowid", -(long)localVehicleId);
        if (await command.ExecuteScalarAsync(cancellationToken) is not string encrypted)
        {
            return localVehicleId;
        }
        var intent = JsonSerializer.Deserialize<VehicleCreationIntent>(Unprotect(encrypted));
        var draft = intent is null ? null : JsonSerializer.Deserialize<OfflineVehicleOrderDraft>(intent.DraftJson);
        var orderKey = payload.OriginServerOrderId is > 0
            ? "server:" + payload.OriginServerOrderId.Value.ToString(CultureInfo.InvariantCulture)
            : "local:" + payload.LocalOrderKey;
        return intent is { AcknowledgedVehicleId: > 0 } && intent.OrderKey == orderKey && draft?.LocalVehicleId == localVehicleId
            ? intent.AcknowledgedVehicleId
            : localVehicleId;
    }

    /// <summary>Every saved customer snapshot, newest first.</summary>
    private async Task<IReadOnlyList<NativeSyncSnapshot>> ReadSnapshotsAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT encrypted_json FROM offline_snapshots ORDER BY updated_utc DESC";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var snapshots = new List<NativeSyncSnapshot>();
        while (await reader.ReadAsync(cancellationToken))
        {
            if (JsonSerializer.Deserialize<NativeSyncSnapshot>(Unprotect(reader.GetString(0)), OfflineOrderJson) is { } snapshot)
            {
                snapshots.Add(snapshot);
            }
        }
        return snapshots;
    }

    private async Task<CustomerSummary?> ReadCustomerByIdAsync(
        SqliteConnection connection,
        int customerId,
        CancellationToken cancellationToken) =>
        (await ReadSnapshotsAsync(connection, cancellationToken))
            .SelectMany(snapshot => snapshot.Customers ?? [])
            .FirstOrDefault(customer => customer.Id == customerId);

    /// <summary>The client key of a customer saved on this workstation, or null for any other.</summary>
    private async Task<OfflineCustomerPayload?> ReadCustomerProfileAsync(
        SqliteConnection connection,
        int customerId,
        CancellationToken cancellationToken) =>
        await ReadCustomerByIdAsync(connection, customerId, cancellationToken) is { ClientKey.Length: > 0 } customer
            ? new OfflineCustomerPayload(customer.ClientKey)
            : null;

    /// <summary>
    /// Reads local_id, client_key, server_id, name, contact, customer_id, balance, pending_sync and
    /// profile_json. An account the server has not confirmed yet carries its negated local id.
    /// </summary>
    private static FleetAccountSummary ReadFleetAccount(SqliteDataReader reader)
    {
        var localId = reader.GetInt32(0);
        var serverId = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
        var pending = reader.GetInt32(7) == 1;
        var profile = reader.IsDBNull(8) || string.IsNullOrWhiteSpace(reader.GetString(8))
            ? null
            : JsonSerializer.Deserialize<FleetAccountProfile>(reader.GetString(8));
        return new FleetAccountSummary(
            serverId > 0 ? serverId : -localId,
            reader.GetString(3),
            reader.GetString(4),
            pending ? "Saved on this workstation" : "",
            reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
            reader.GetDecimal(6),
            reader.GetString(1),
            pending,
            profile);
    }

    /// <summary>
    /// "•LABEL - NAME - PHONE - VEHICLE PLATE INK", leaving out blank parts; the label comes right
    /// after the bullet and before the first dash.
    /// </summary>
    private static string BuildAttentionBullet(string? name, string? phone, string? label, string? vehicle, string? plate, string? ink)
    {
        var vehicleText = string.Join(" ", new[] { vehicle, plate, ink }
            .Select(part => (part ?? "").Trim())
            .Where(part => part.Length > 0));
        return "•" + string.Join(" - ", new[] { label, name, phone, vehicleText }
            .Select(part => (part ?? "").Trim())
            .Where(part => part.Length > 0));
    }
}
