/*
 * Writes one action's JSON response into the SQLite response_cache table under the key that
 * CacheKey builds from the action and profile key, together with created and expiry timestamps.
 * The whole read-then-write runs while holding gate, so concurrent callers cannot interleave the
 * product-content check with the upsert. Returns true only when a row is inserted or replaced;
 * non-cacheable actions, stale vehicle decodes and unchanged product content all return false.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using QRCoder;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    /// <summary>Caches a response under the given time to live.</summary>
    public async Task<bool> CacheResponseAsync(
        string action,
        string? profileKey,
        string json,
        TimeSpan ttl,
        CancellationToken cancellationToken,
        long? expectedIdentityRevision = null)
    {
        // Rejected actions touch neither the gate nor the database.
        if (!IsCacheableAction(action))
            return false;
        // The timestamp is taken once, before waiting on the gate, so the created and expiry
        // values come from the same instant even if the wait delays the write.
        var now = DateTimeOffset.UtcNow;
        var key = CacheKey(action, profileKey);
        await gate.WaitAsync(cancellationToken, "CacheResponseAsync");
        try
        {
            // Checked inside the gate so the revision compared is the one current at write time;
            // callers that omit expectedIdentityRevision skip this check.
            if (action.StartsWith("decode_vehicle", StringComparison.OrdinalIgnoreCase) &&
                expectedIdentityRevision.HasValue &&
                expectedIdentityRevision.Value != VehicleIdentityRevision)
            {
                return false;
            }

            await using var connection = OpenConnection();
            await using var selectCommand = connection.CreateCommand();
            selectCommand.CommandText = "SELECT encrypted_json FROM response_cache WHERE cache_key = $key";
            selectCommand.Parameters.AddWithValue("$key", key);
            // The select is only executed for product actions; other actions go straight to the
            // upsert.
            if (NativeProductRefreshPolicy.IsProductAction(action))
            {
                var existing = await selectCommand.ExecuteScalarAsync(cancellationToken) as string;
                // A missing row passes null instead of calling Unprotect.
                if (NativeProductRefreshPolicy.SameContent(existing is null ? null : Unprotect(existing), json))
                {
                    await using var refreshCommand = connection.CreateCommand();
                    refreshCommand.CommandText = "UPDATE response_cache SET created_utc = $created, expires_utc = $expires WHERE cache_key = $key";
                    refreshCommand.Parameters.AddWithValue("$created", now.ToString("O", CultureInfo.InvariantCulture));
                    refreshCommand.Parameters.AddWithValue("$expires", now.Add(ttl).ToString("O", CultureInfo.InvariantCulture));
                    refreshCommand.Parameters.AddWithValue("$key", key);
                    await refreshCommand.ExecuteNonQueryAsync(cancellationToken);
                    // Returns false even though the row's lifetime was extended, because no new
                    // content was stored.
                    return false;
                }
            }

            await using var command = connection.CreateCommand();
            command.CommandText = """
INSERT INTO response_cache (cache_key, profile_key, action, encrypted_json, created_utc, expires_utc)
VALUES ($cacheKey, $profileKey, $action, $json, $createdUtc, $expiresUtc)
ON CONFLICT(cache_key) DO UPDATE SET
    profile_key = excluded.profile_key,
    action = excluded.action,
    encrypted_json = excluded.encrypted_json,
    created_utc = excluded.created_utc,
    expires_utc = excluded.expires_utc
""";
            command.Parameters.AddWithValue("$cacheKey", key);
            command.Parameters.AddWithValue("$profileKey", profileKey);
            command.Parameters.AddWithValue("$action", action);
            // Only the Protect output is persisted, never the raw json.
            command.Parameters.AddWithValue("$json", Protect(json));
            command.Parameters.AddWithValue("$createdUtc", now.ToString("O", CultureInfo.InvariantCulture));
            // With a ttl of 30 minutes, expires_utc is 30 minutes after created_utc; both use the
            // invariant round-trip "O" format.
            command.Parameters.AddWithValue("$expiresUtc", now.Add(ttl).ToString("O", CultureInfo.InvariantCulture));
            await command.ExecuteNonQueryAsync(cancellationToken);
            return true;
        }
        finally
        {
            // Runs on every exit once the wait has succeeded, including the early returns and
            // exceptions.
            gate.Release();
        }
    }
}
