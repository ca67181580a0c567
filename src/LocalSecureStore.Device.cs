using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<bool> HasRegistrationExemptionAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, nameof(HasRegistrationExemptionAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT registration_exempt FROM device_registration WHERE id = 1";
            return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken) ?? 0, CultureInfo.InvariantCulture) == 1;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The local lease lets a registered workstation start while the registration service cannot
    /// be reached; it holds only until the offline validity the server last granted.
    /// </summary>
    public async Task<bool> HasValidDeviceLeaseAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, nameof(HasValidDeviceLeaseAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT is_registered, offline_valid_until FROM device_registration WHERE id = 1";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            return await reader.ReadAsync(cancellationToken) &&
                reader.GetInt32(0) == 1 &&
                ParseProtectedDate(reader.GetString(1)) > DateTimeOffset.UtcNow;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Records what the registration service said about this workstation. A workstation that
    /// becomes registered starts with first-device setup pending; the offline validity is kept
    /// protected as the local lease.
    /// </summary>
    public async Task SaveDeviceRegistrationAsync(
        bool registered,
        bool registrationExempt,
        long businessId,
        long locationId,
        string businessName,
        string locationName,
        long registrationGeneration,
        string offlineValidUntil,
        CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, nameof(SaveDeviceRegistrationAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO device_registration
                    (id, is_registered, registration_exempt, first_setup_pending, business_id, location_id,
                     business_name, location_name, registration_generation, offline_valid_until, updated_utc)
                VALUES (1, $registered, $exempt, $registered, $businessId, $locationId,
                        $businessName, $locationName, $generation, $validUntil, $now)
                ON CONFLICT(id) DO UPDATE SET
                    first_setup_pending = CASE
                        WHEN excluded.is_registered = 0 THEN 0
                        WHEN device_registration.is_registered = 0 THEN 1
                        ELSE device_registration.first_setup_pending END,
                    is_registered = excluded.is_registered,
                    registration_exempt = excluded.registration_exempt,
                    business_id = excluded.business_id,
                    location_id = excluded.location_id,
                    business_name = excluded.business_name,
                    location_name = excluded.location_name,
                    registration_generation = excluded.registration_generation,
                    offline_valid_until = excluded.offline_valid_until,
                    updated_utc = excluded.updated_utc
                """;
            command.Parameters.AddWithValue("$registered", registered ? 1 : 0);
            command.Parameters.AddWithValue("$exempt", registrationExempt ? 1 : 0);
            command.Parameters.AddWithValue("$businessId", businessId);
            command.Parameters.AddWithValue("$locationId", locationId);
            command.Parameters.AddWithValue("$businessName", (businessName ?? "").Trim());
            command.Parameters.AddWithValue("$locationName", (locationName ?? "").Trim());
            command.Parameters.AddWithValue("$generation", registrationGeneration);
            command.Parameters.AddWithValue("$validUntil", registered ? Protect((offlineValidUntil ?? "").Trim()) : "");
            command.Parameters.AddWithValue("$now", UtcNow());
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<bool> IsFirstDeviceSetupPendingAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, nameof(IsFirstDeviceSetupPendingAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT first_setup_pending FROM device_registration WHERE id = 1";
            return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken) ?? 0, CultureInfo.InvariantCulture) == 1;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task CompleteFirstDeviceSetupAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, nameof(CompleteFirstDeviceSetupAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = "UPDATE device_registration SET first_setup_pending = 0, updated_utc = $now WHERE id = 1";
            command.Parameters.AddWithValue("$now", UtcNow());
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Keeps the account that signed in for automatic sign-in at this back-office address when
    /// rememberAccount is on, and the answer it got for offline sign-in with the same user name and
    /// secret (password or PIN). Both are stored protected; the offline entry is found through a
    /// keyed hash of the user name and holds a keyed hash of the secret, so a new secret replaces
    /// the old one.
    /// </summary>
    public async Task CacheLoginAsync(
        string baseUrl,
        string username,
        string password,
        bool rememberAccount,
        LoginResult result,
        CancellationToken cancellationToken)
    {
        var normalizedBaseUrl = NormalizeBaseUrl(baseUrl);
        if (normalizedBaseUrl.Length == 0 || string.IsNullOrEmpty(password))
        {
            throw new ArgumentException("A back-office address and a password are required.");
        }
        if (rememberAccount && !string.IsNullOrWhiteSpace(username))
        {
            await SavePreferenceAsync(
                SavedLoginPreferenceKey(normalizedBaseUrl),
                JsonSerializer.Serialize(new SavedLoginCredentials(username.Trim(), password)),
                cancellationToken);
        }
        await SavePreferenceAsync(
            OfflineLoginPreferenceKey(username),
            JsonSerializer.Serialize(new OfflineLogin(OfflineLoginVerifier(username, password), result)),
            cancellationToken);
    }

    public async Task<SavedLoginCredentials?> TryGetSavedLoginCredentialsAsync(string baseUrl, CancellationToken cancellationToken)
    {
        var normalizedBaseUrl = NormalizeBaseUrl(baseUrl);
        if (normalizedBaseUrl.Length == 0)
        {
            return null;
        }
        var saved = await LoadPreferenceAsync(SavedLoginPreferenceKey(normalizedBaseUrl), cancellationToken);
        return string.IsNullOrWhiteSpace(saved)
            ? null
            : JsonSerializer.Deserialize<SavedLoginCredentials>(saved) is { Username.Length: > 0, Password.Length: > 0 } credentials
                ? credentials
                : null;
    }

    /// <summary>
    /// Signs in from the answer cached for this user name and secret; null when none was cached,
    /// the secret is not the last one cached for the name, or it was not a successful sign-in.
    /// </summary>
    public async Task<LoginResult?> TryLoginOfflineAsync(string username, string pin, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(pin))
        {
            return null;
        }
        var cached = await LoadPreferenceAsync(OfflineLoginPreferenceKey(username), cancellationToken);
        return string.IsNullOrWhiteSpace(cached)
            ? null
            : JsonSerializer.Deserialize<OfflineLogin>(cached) is { Result.Success: true } entry && entry.Verifier == OfflineLoginVerifier(username, pin)
                ? entry.Result
                : null;
    }

    public async Task<long> LoadLastBroadcastIdAsync(string scopeKey, CancellationToken cancellationToken)
    {
        var saved = await LoadPreferenceAsync(BroadcastPreferenceKey(scopeKey), cancellationToken);
        return long.TryParse(saved, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : 0;
    }

    /// <summary>The read checkpoint only moves forward; an older id leaves it as it is.</summary>
    public async Task SaveLastBroadcastIdAsync(string scopeKey, long broadcastId, CancellationToken cancellationToken)
    {
        if (broadcastId <= await LoadLastBroadcastIdAsync(scopeKey, cancellationToken))
        {
            return;
        }
        await SavePreferenceAsync(
            BroadcastPreferenceKey(scopeKey),
            broadcastId.ToString(CultureInfo.InvariantCulture),
            cancellationToken);
    }

    private static string SavedLoginPreferenceKey(string normalizedBaseUrl) => "saved-login:" + normalizedBaseUrl;

    private static string BroadcastPreferenceKey(string scopeKey) => "last-broadcast:" + NormalizeScopeKey(scopeKey);

    private string OfflineLoginPreferenceKey(string username) => "offline-login:" + OfflineLoginVerifier(username, "");

    /// <summary>A user name matches trimmed and in any case.</summary>
    private string OfflineLoginVerifier(string username, string secret)
    {
        var key = dataKey ?? throw new InvalidOperationException("The local store has not been initialized.");
        return Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes("offline-login|" + username.Trim().ToLowerInvariant() + "|" + secret)));
    }

    private sealed record OfflineLogin(string Verifier, LoginResult Result);
}
