/*
 * Stores and reads local SQLite data: cached API responses, per-scope cache version markers,
 * vehicle profile keys, vehicle notes, offline orders and preferences. Every method that reaches
 * the database first waits on the shared gate, opens a fresh connection through OpenConnection,
 * and releases the gate in a finally block. Guard clauses run before the gate is taken, so blank
 * or invalid input returns at once without opening a connection. Response bodies, notes and
 * preference values are passed through Protect before they are written and through Unprotect after
 * they are read.
 */
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    /// <summary>
    /// Deletes the cached responses under one exact profile key whose action starts with the given
    /// prefix. Both arguments are trimmed first, so whitespace-only input becomes empty and the
    /// call does nothing.
    /// </summary>
    public async Task ClearCachedResponsesByPrefixAsync(
        string actionPrefix,
        string profileKey,
        CancellationToken cancellationToken)
    {
        actionPrefix = actionPrefix.Trim();
        profileKey = profileKey.Trim();

        if (actionPrefix.Length == 0 || profileKey.Length == 0)
        {
            return;
        }

        // The gate is held until the finally block releases it, including when the SQL throws or
        // the token is cancelled.
        await gate.WaitAsync(cancellationToken, "ClearCachedResponsesByPrefixAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
DELETE FROM response_cache
 WHERE profile_key = $profileKey
   AND action LIKE $actionPrefix
""";
            command.Parameters.AddWithValue("$profileKey", profileKey);
            // The trailing % turns the LIKE into a starts-with match: prefix "orders" matches
            // "orders" and "ordersList". Any % or _ already inside the prefix also acts as a LIKE
            // wildcard.
            command.Parameters.AddWithValue("$actionPrefix", actionPrefix + "%");

            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Returns the area-to-version map saved for a normalized scope. An empty scope gets an empty
    /// map without a database call. Keys compare case-insensitively, so a lookup for "Orders" finds
    /// the row stored as "orders".
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> LoadCacheVersionsAsync(
        string scopeKey,
        CancellationToken cancellationToken)
    {
        scopeKey = NormalizeScopeKey(scopeKey);

        if (scopeKey.Length == 0)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        await gate.WaitAsync(cancellationToken, "LoadCacheVersionsAsync");
        try
        {
            var versions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT area, version FROM cache_versions WHERE scope_key = $scopeKey";
            command.Parameters.AddWithValue("$scopeKey", scopeKey);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // The indexer is used instead of Add, so two rows whose areas differ only in case
                // don't throw; the row read last wins.
                versions[reader.GetString(0)] = reader.GetString(1);
            }

            return versions;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Upserts one cache_versions row per area for the scope. It does nothing for an empty scope or
    /// an empty map, skips blank area names, and stores a null version as an empty string.
    /// </summary>
    public async Task SaveCacheVersionsAsync(
        string scopeKey,
        IReadOnlyDictionary<string, string> versions,
        CancellationToken cancellationToken)
    {
        scopeKey = NormalizeScopeKey(scopeKey);

        if (scopeKey.Length == 0 || versions.Count == 0)
        {
            return;
        }

        await gate.WaitAsync(cancellationToken, "SaveCacheVersionsAsync");
        try
        {
            await using var connection = OpenConnection();
            // All the upserts share one transaction, so the batch lands together. If a command
            // fails or is cancelled before CommitAsync, the uncommitted transaction is rolled back
            // when it is disposed.
            await using var transaction = connection.BeginTransaction();

            foreach (var item in versions.Where(x => !string.IsNullOrWhiteSpace(x.Key)))
            {
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = """
INSERT INTO cache_versions (scope_key, area, version, updated_utc)
VALUES ($scopeKey, $area, $version, $updatedUtc)
ON CONFLICT(scope_key, area) DO UPDATE SET
    version = excluded.version,
    updated_utc = excluded.updated_utc
""";
                command.Parameters.AddWithValue("$scopeKey", scopeKey);
                // Areas are trimmed and lowercased so "Orders " and "orders" hit the same
                // (scope_key, area) conflict target and update one row.
                command.Parameters.AddWithValue("$area", item.Key.Trim().ToLowerInvariant());
                command.Parameters.AddWithValue("$version", item.Value ?? "");
                command.Parameters.AddWithValue("$updatedUtc", UtcNow());
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Deletes cached responses in the given areas for a scope and all of its sub-scopes, and
    /// returns the number of rows removed. The area is not a column: it is derived from each row's
    /// action by CacheAreaForAction, so matching is done in C# after a broad select.
    /// </summary>
    public async Task<int> ClearCachedResponsesByAreasAsync(
        string scopeKey,
        IEnumerable<string> areas,
        CancellationToken cancellationToken)
    {
        scopeKey = NormalizeScopeKey(scopeKey);
        var expandedAreas = ExpandCacheAreas(areas)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (scopeKey.Length == 0 || expandedAreas.Count == 0)
        {
            return 0;
        }

        await gate.WaitAsync(cancellationToken, "ClearCachedResponsesByAreasAsync");
        try
        {
            var deleted = 0;
            await using var connection = OpenConnection();
            // All candidate rows are read into this list, and the reader is closed, before any
            // DELETE runs on the same connection.
            var rows = new List<(string CacheKey, string Action)>();

            await using (var select = connection.CreateCommand())
            {
                select.CommandText = """
SELECT cache_key, action
  FROM response_cache
 WHERE profile_key = $scopeKey
    OR profile_key LIKE $scopePrefix
""";
                select.Parameters.AddWithValue("$scopeKey", scopeKey);
                // A scope "user42" matches profile key "user42" exactly and
                // "user42::offlineToken:abc" through this pattern, but not "user420".
                select.Parameters.AddWithValue("$scopePrefix", scopeKey + "::%");

                await using var reader = await select.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    rows.Add((reader.GetString(0), reader.GetString(1)));
                }
            }

            foreach (var row in rows)
            {
                var area = CacheAreaForAction(row.Action);
                // An action that maps to no area, or to an area outside the expanded set, is left
                // in place.
                if (area.Length == 0 || !expandedAreas.Contains(area))
                {
                    continue;
                }

                await using var delete = connection.CreateCommand();
                delete.CommandText = "DELETE FROM response_cache WHERE cache_key = $cacheKey";
                delete.Parameters.AddWithValue("$cacheKey", row.CacheKey);
                // Each matching row is deleted by its cache_key with its own command and no
                // enclosing transaction, and the affected-row counts are summed into the return
                // value.
                deleted += await delete.ExecuteNonQueryAsync(cancellationToken);
            }

            return deleted;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Lists up to limit distinct (method, action, token) targets for cached responses in the given
    /// areas. Rows stored under the exact scope come first, then rows under "scope::" sub-keys,
    /// each newest saved_utc first with action as the tie-break. An empty scope, an empty area set
    /// or a limit of zero or less returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<CachedResponseRefreshTarget>> ListCachedResponseRefreshTargetsAsync(
        string scopeKey,
        IEnumerable<string> areas,
        int limit,
        CancellationToken cancellationToken)
    {
        scopeKey = NormalizeScopeKey(scopeKey);
        var expandedAreas = ExpandCacheAreas(areas)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (scopeKey.Length == 0 || expandedAreas.Count == 0 || limit <= 0)
        {
            return Array.Empty<CachedResponseRefreshTarget>();
        }

        await gate.WaitAsync(cancellationToken, "ListCachedResponseRefreshTargetsAsync");
        try
        {
            await using var connection = OpenConnection();
            var targets = new List<CachedResponseRefreshTarget>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // AddRowsAsync captures targets, seen, limit and the connection, so both passes fill
            // one shared result and one shared dedup set.
            await AddRowsAsync("profile_key = $profileValue", scopeKey);

            if (targets.Count < limit)
            {
                // The sub-scope pass runs only when the exact-scope pass left room under the
                // limit.
                await AddRowsAsync("profile_key LIKE $profileValue", scopeKey + "::%");
            }

            return targets;

            async Task AddRowsAsync(string predicate, string value)
            {
                await using var command = connection.CreateCommand();
                command.CommandText =
                    "SELECT action, profile_key FROM response_cache WHERE " +
                    predicate + " ORDER BY saved_utc DESC, action";
                command.Parameters.AddWithValue("$profileValue", value);

                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var action = reader.GetString(0);
                    var profileKey = reader.GetString(1);
                    var area = CacheAreaForAction(action);
                    // A row is kept only if its action has both an area in the requested set and a
                    // non-blank method from CacheableActionMethod.
                    var method = CacheableActionMethod(action);
                    if (area.Length == 0 ||
                        string.IsNullOrWhiteSpace(method) ||
                        !expandedAreas.Contains(area))
                    {
                        continue;
                    }

                    var identityToken = "";
                    var marker = "::offlineToken:";
                    var markerIndex = profileKey.IndexOf(marker, StringComparison.Ordinal);
                    if (markerIndex >= 0)
                    {
                        // The token is everything after the marker: "user42::offlineToken:abc"
                        // yields "abc". A profile key without the marker yields "".
                        identityToken = profileKey[(markerIndex + marker.Length)..];
                    }

                    var identity = method + ":" + action + ":" + identityToken;
                    // The identity uses method, action and token. Because the seen set spans both
                    // passes, a target found under the exact scope is not added again from a
                    // sub-scope, and the newest row is the one kept.
                    if (!seen.Add(identity))
                    {
                        continue;
                    }

                    targets.Add(new CachedResponseRefreshTarget(method, action, identityToken));
                    if (targets.Count >= limit)
                    {
                        // The break ends only the current pass. The guard before the second pass
                        // stops it from running once the list is full.
                        break;
                    }
                }
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Returns the decrypted cached body for an action and profile key. It returns null for actions
    /// that IsCacheableAction rejects, for keys with no row, and for expired rows. The row is
    /// located by CacheKey(action, profileKey).
    /// </summary>
    public async Task<string?> TryGetCachedResponseAsync(string action, string profileKey, CancellationToken cancellationToken)
    {
        if (!IsCacheableAction(action))
        {
            return null;
        }

        await gate.WaitAsync(cancellationToken, "TryGetCachedResponseAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
SELECT encrypted_json, expires_utc
  FROM response_cache
 WHERE cache_key = $cacheKey
 LIMIT 1
""";
            command.Parameters.AddWithValue("$cacheKey", CacheKey(action, profileKey));

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            if (!await reader.ReadAsync(cancellationToken))
            {
                return null;
            }

            // An expires_utc value that does not parse is treated as not expired, so the body is
            // returned. An expired row is only skipped here, not deleted.
            if (DateTimeOffset.TryParse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var expires) &&
                expires < DateTimeOffset.UtcNow)
            {
                return null;
            }

            return Unprotect(reader.GetString(0));
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Records the profile key for a vehicle. A non-positive Id or a blank key from
    /// VehicleProfileKey writes nothing.
    /// </summary>
    public async Task CacheVehicleProfileAsync(VehicleSummary vehicle, CancellationToken cancellationToken)
    {
        if (vehicle.Id <= 0)
        {
            return;
        }

        var profileKey = VehicleProfileKey(vehicle);

        if (string.IsNullOrWhiteSpace(profileKey))
        {
            return;
        }

        await gate.WaitAsync(cancellationToken, "CacheVehicleProfileAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
INSERT INTO vehicle_profiles (vehicle_id, profile_key, display_name, updated_utc)
VALUES ($vehicleId, $profileKey, $displayName, $updatedUtc)
ON CONFLICT(vehicle_id) DO UPDATE SET
    profile_key = excluded.profile_key,
    display_name = excluded.display_name,
    updated_utc = excluded.updated_utc
""";
            command.Parameters.AddWithValue("$vehicleId", vehicle.Id);
            command.Parameters.AddWithValue("$profileKey", profileKey);
            command.Parameters.AddWithValue("$displayName", vehicle.DisplayName);
            command.Parameters.AddWithValue("$updatedUtc", UtcNow());
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Looks up the stored profile key for a vehicle id. It returns "" for a null or non-positive
    /// id without a database call, and also when no row exists, because ExecuteScalarAsync then
    /// yields null.
    /// </summary>
    public async Task<string> ProfileKeyForVehicleIdAsync(int? vehicleId, CancellationToken cancellationToken)
    {
        if (vehicleId is not > 0)
        {
            return "";
        }

        await gate.WaitAsync(cancellationToken, "ProfileKeyForVehicleIdAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT profile_key FROM vehicle_profiles WHERE vehicle_id = $vehicleId LIMIT 1";
            command.Parameters.AddWithValue("$vehicleId", vehicleId.Value);
            return (await command.ExecuteScalarAsync(cancellationToken))?.ToString() ?? "";
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Appends a note for a vehicle key; notes are never updated in place. A blank key or note is
    /// ignored, and both values are trimmed, with the note passed through Protect before insert.
    /// </summary>
    public async Task SaveVehicleNoteAsync(string vehicleKey, string note, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(vehicleKey) || string.IsNullOrWhiteSpace(note))
        {
            return;
        }

        await gate.WaitAsync(cancellationToken, "SaveVehicleNoteAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
INSERT INTO vehicle_notes (vehicle_key, encrypted_note, created_utc)
VALUES ($vehicleKey, $note, $createdUtc)
""";
            command.Parameters.AddWithValue("$vehicleKey", vehicleKey.Trim());
            command.Parameters.AddWithValue("$note", Protect(note.Trim()));
            command.Parameters.AddWithValue("$createdUtc", UtcNow());
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Returns at most the 50 newest notes for a trimmed vehicle key. Notes with the same
    /// created_utc are ordered by descending id, so the later insert comes first.
    /// </summary>
    public async Task<IReadOnlyList<VehicleNoteRecord>> LoadVehicleNotesAsync(string vehicleKey, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(vehicleKey))
        {
            return Array.Empty<VehicleNoteRecord>();
        }

        await gate.WaitAsync(cancellationToken, "LoadVehicleNotesAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
SELECT id, vehicle_key, encrypted_note, created_utc
  FROM vehicle_notes
 WHERE vehicle_key = $vehicleKey
 ORDER BY created_utc DESC, id DESC
 LIMIT 50
""";
            command.Parameters.AddWithValue("$vehicleKey", vehicleKey.Trim());

            var rows = new List<VehicleNoteRecord>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // A timestamp without an offset is read as UTC, and one with an offset is
                // converted to UTC. A value that does not parse is reported with the current time
                // instead.
                if (!DateTimeOffset.TryParse(reader.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var created))
                {
                    created = DateTimeOffset.UtcNow;
                }

                rows.Add(new VehicleNoteRecord(reader.GetInt32(0), reader.GetString(1), Unprotect(reader.GetString(2)), created));
            }

            return rows;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Loads one offline order under the gate by delegating to LoadOfflineOrderPayloadAsync on a
    /// fresh connection. Unlike the other methods, it has no argument guard.
    /// </summary>
    public async Task<OfflineOrderPayload?> LoadOfflineOrderAsync(int orderId, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, "LoadOfflineOrderAsync");
        try
        {
            await using var connection = OpenConnection();
            return await LoadOfflineOrderPayloadAsync(connection, orderId, cancellationToken, null);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Upserts a preference keyed by the trimmed key, so " theme" and "theme" share one row. A
    /// blank key throws ArgumentException instead of returning quietly. A null value is saved the
    /// same as an empty string.
    /// </summary>
    public async Task SavePreferenceAsync(string key, string? value, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("A preference key is required.", nameof(key));
        }

        await gate.WaitAsync(cancellationToken, "SavePreferenceAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
INSERT INTO local_preferences (preference_key, encrypted_value, updated_utc)
VALUES ($key, $value, $updatedUtc)
ON CONFLICT(preference_key) DO UPDATE SET
    encrypted_value = excluded.encrypted_value,
    updated_utc = excluded.updated_utc
""";
            command.Parameters.AddWithValue("$key", key.Trim());
            command.Parameters.AddWithValue("$value", Protect(value ?? ""));
            command.Parameters.AddWithValue("$updatedUtc", UtcNow());
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Returns the stored preference after Unprotect, or null when the key is blank or has no row.
    /// The key is trimmed the same way SavePreferenceAsync trims it, so both methods address the
    /// same row.
    /// </summary>
    public async Task<string?> LoadPreferenceAsync(string key, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        await gate.WaitAsync(cancellationToken, "LoadPreferenceAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
SELECT encrypted_value
  FROM local_preferences
 WHERE preference_key = $key
 LIMIT 1
""";
            command.Parameters.AddWithValue("$key", key.Trim());
            var result = await command.ExecuteScalarAsync(cancellationToken);
            return result is null ? null : Unprotect(result.ToString() ?? "");
        }
        finally
        {
            gate.Release();
        }
    }
}
