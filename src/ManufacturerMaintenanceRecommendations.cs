/*
 * Sealed positional record holding a vehicle id, a generated-at string and a read-only list of
 * sections.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace MelreVo;

public sealed record VehicleServiceSnapshotResult(
    int VehicleId,
    string GeneratedAt,
    IReadOnlyList<VehicleServiceSnapshotSection> Sections);
