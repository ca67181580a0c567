/*
 * Checks a server snapshot of offline Settings PIN verifiers and replaces the stored set for one
 * base URL, business and location in SQLite. All validation runs before the gate is taken, so bad
 * input throws without touching the database. Under the gate, a single transaction deletes the old
 * rows and inserts the new ones, so the set is swapped as a whole.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task ReplaceOfflineManagerPinSnapshotAsync(string baseUrl, string businessName, string locationName, ManagerPinSnapshotResult snapshot, CancellationToken cancellationToken)
    {
        // These three trimmed or normalized values are the key for both the DELETE and the
        // INSERTs, so rows written here match rows cleared here.
        var normalizedBaseUrl = NormalizeBaseUrl(baseUrl);
        businessName = businessName.Trim();
        locationName = locationName.Trim();

        // The snapshot is rejected when it is not Ok, any key is blank, the generation is zero or
        // negative, or OfflineValidUntil does not parse or is already past.
        if (!snapshot.Ok || normalizedBaseUrl.Length == 0 || businessName.Length == 0 || locationName.Length == 0
            || snapshot.RegistrationGeneration <= 0 || !DateTimeOffset.TryParse(snapshot.OfflineValidUntil, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var validUntil)
            || validUntil <= DateTimeOffset.UtcNow)
        {
            throw new InvalidOperationException("The server did not provide a valid offline Settings PIN snapshot.");
        }

        // Entries with a non-positive id or a blank name are dropped, and duplicates keep the last
        // one; ids 7, 7, 9 give two rows, using the second entry for 7.
        var managers = (snapshot.Managers ?? Array.Empty<OfflineManagerPinVerifier>())
            .Where(manager => manager.UserId > 0 && !string.IsNullOrWhiteSpace(manager.UserName))
            .GroupBy(manager => manager.UserId)
            .Select(group => group.Last())
            .ToArray();
        foreach (var manager in managers)
        {
            // A verifier must be base64 that decodes to exactly 32 bytes; bad base64 and a wrong
            // length both end up as the same InvalidOperationException.
            try { if (Convert.FromBase64String(manager.Verifier).Length != 32) throw new InvalidOperationException(); }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException)
            {
                throw new InvalidOperationException("The server returned an invalid offline Settings PIN verifier.");
            }
        }

        await gate.WaitAsync(cancellationToken, "ReplaceOfflineManagerPinSnapshotAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            // Clearing first removes managers missing from the new snapshot; an empty list leaves
            // the location with no verifiers once committed.
            await using (var clear = connection.CreateCommand())
            {
                clear.Transaction = transaction;
                clear.CommandText = """
DELETE FROM offline_manager_pin_verifiers
 WHERE base_url = $baseUrl
   AND business_name = $businessName
   AND location_name = $locationName
""";
                clear.Parameters.AddWithValue("$baseUrl", normalizedBaseUrl);
                clear.Parameters.AddWithValue("$businessName", businessName);
                clear.Parameters.AddWithValue("$locationName", locationName);
                await clear.ExecuteNonQueryAsync(cancellationToken);
            }

            foreach (var manager in managers)
            {
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = """
INSERT INTO offline_manager_pin_verifiers
    (base_url, business_name, location_name, user_id, user_name, verifier,
     offline_valid_until, registration_generation, updated_utc)
VALUES
    ($baseUrl, $businessName, $locationName, $userId, $userName, $verifier,
     $offlineValidUntil, $registrationGeneration, $updatedUtc)
""";
                command.Parameters.AddWithValue("$baseUrl", normalizedBaseUrl);
                command.Parameters.AddWithValue("$businessName", businessName);
                command.Parameters.AddWithValue("$locationName", locationName);
                command.Parameters.AddWithValue("$userId", manager.UserId);
                command.Parameters.AddWithValue("$userName", manager.UserName.Trim());
                command.Parameters.AddWithValue("$verifier", manager.Verifier);
                // The original timestamp string is stored as received, not the parsed value.
                command.Parameters.AddWithValue("$offlineValidUntil", snapshot.OfflineValidUntil);
                command.Parameters.AddWithValue("$registrationGeneration", snapshot.RegistrationGeneration);
                command.Parameters.AddWithValue("$updatedUtc", UtcNow());
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            // If any step before this fails, the transaction is disposed uncommitted and the old
            // rows stay in place.
            await transaction.CommitAsync(cancellationToken);
        }
        finally
        { gate.Release(); }
    }
}
