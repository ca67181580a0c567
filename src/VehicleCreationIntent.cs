/*
 * Record of keys and draft JSON; the prepared request and acknowledged vehicle id default to null.
 */
using System.Text.Json;

namespace MelreVo;

public sealed record VehicleCreationIntent(
    string OperationKey,
    string OrderKey,
    string CustomerReference,
    string DraftJson,
    string? PreparedRequestJson = null,
    int? AcknowledgedVehicleId = null);
