/*
 * Returns the device's single identity from SQLite, decrypting its stored secret, or generates and
 * saves a new one if the row is missing or fails validation. The whole read-then-write runs under
 * the store's gate, so concurrent callers in this store get the same identity instead of each
 * creating one.
 */
using Microsoft.Data.Sqlite;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<DeviceIdentity> GetOrCreateDeviceIdentityAsync(CancellationToken cancellationToken)
    {
        // The gate is released in the finally block on every exit path, including the early
        // return.
        await this.gate.WaitAsync(cancellationToken, nameof(GetOrCreateDeviceIdentityAsync));
        try
        {
            await using var connection = this.OpenConnection();
            await using var read = connection.CreateCommand();
            read.CommandText = "SELECT device_id, encrypted_device_secret FROM device_registration WHERE id = 1 LIMIT 1";
            await using var reader = await read.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                var id = reader.GetString(0);
                var secret = Unprotect(reader.GetString(1));
                // A stored row is reused only if its id parses as a GUID and the decrypted secret
                // has at least 32 characters; otherwise a new identity replaces it.
                if (Guid.TryParse(id, out _) && secret.Length >= 32) return new DeviceIdentity(id, secret);
            }
            await reader.DisposeAsync();
            // 32 random bytes hex-encode to a 64-character lowercase secret, which passes the
            // length check above.
            var identity = new DeviceIdentity(Guid.NewGuid().ToString("D"), Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant());
            await using var command = connection.CreateCommand();
            // The row is pinned to id 1. Overwriting an existing row also clears every
            // registration field to zero or empty.
            command.CommandText = """
                INSERT INTO device_registration (id, device_id, encrypted_device_secret, updated_utc)
                VALUES (1, $deviceId, $secret, $updatedUtc)
                ON CONFLICT(id) DO UPDATE SET device_id = excluded.device_id, encrypted_device_secret = excluded.encrypted_device_secret,
                    is_registered = 0, registration_exempt = 0, first_setup_pending = 0, business_id = 0, location_id = 0, business_name = '', location_name = '',
                    registration_generation = 0, offline_valid_until = '', updated_utc = excluded.updated_utc
                """;
            command.Parameters.AddWithValue("$deviceId", identity.DeviceId);
            // Only the protected form of the secret is written; Unprotect reverses it on the next
            // read.
            command.Parameters.AddWithValue("$secret", Protect(identity.DeviceSecret));
            command.Parameters.AddWithValue("$updatedUtc", UtcNow());
            await command.ExecuteNonQueryAsync(cancellationToken);
            return identity;
        }
        finally
        {
            this.gate.Release();
        }
    }
}
