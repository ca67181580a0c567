/*
 * Keeps a per-scope journal of cash-drawer shifts in SQLite, along with retry bookkeeping for
 * sending each journaled revision, a map from local shift keys to server shift ids, and a
 * protected copy of the authenticated store identity. Each public method hashes the scope with
 * VehicleIntentScopeHash, waits on the gate, opens its own connection and releases the gate in a
 * finally block. Entries are stored as JSON passed through Protect and read back through
 * DecodeLocalShift, and the newest row by id is treated as the scope's current shift. An entry is
 * pending while its Revision exceeds the row's synced_revision. ReserveLocalShiftRetryAsync hands
 * out attempt numbers that FinishLocalShiftRetryFailureAsync and CancelUnsentLocalShiftRetryAsync
 * must echo back, and AcknowledgeLocalShiftEventAsync advances synced_revision.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MelreVo;

/// <summary>Local encrypted operational store.</summary>
public sealed partial class LocalSecureStore
{
    /// <summary>
    /// Every database method here calls WaitAsync with its own name before opening a connection and
    /// calls Release in finally, so the gate is returned even when a query or a check throws.
    /// </summary>
    private readonly LocalDataExecutionGate gate;

    /// <summary>
    /// Claims one send attempt for one exact revision of a shift in a single transaction and
    /// reports the outcome as a status string: "stale" when the row is gone, already synced or
    /// differs from entry; "exhausted" once 11 attempts are counted; "waiting" with the due time
    /// while the delay runs; otherwise "reserved" with the new attempt number. Only the reserved
    /// path commits, and every early return leaves the transaction to be disposed uncommitted.
    /// </summary>
    public async Task<LocalShiftRetryReservation> ReserveLocalShiftRetryAsync(
        VehicleCreationIntentScope scope,
        LocalStoreShiftEntry entry,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        var scopeHash = VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken, "ReserveLocalShiftRetryAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            await using var find = connection.CreateCommand();
            find.Transaction = transaction;
            find.CommandText = "SELECT encrypted_json,synced_revision FROM local_store_shift_journal WHERE scope_hash=$scope AND shift_key=$key";
            find.Parameters.AddWithValue("$scope", scopeHash);
            find.Parameters.AddWithValue("$key", entry.LocalKey);
            await using var reader = await find.ExecuteReaderAsync(cancellationToken);
            if (!await reader.ReadAsync(cancellationToken))
            {
                return new LocalShiftRetryReservation("stale", 0);
            }
            var saved = DecodeLocalShift(reader.GetString(0));
            var synced = reader.GetInt32(1);
            // Closes the reader here rather than at the end of the scope, so it is not still open
            // on this connection while the insert, select and update below run.
            await reader.DisposeAsync();
            // Equality is judged on the serialized JSON, so the caller's entry must match the
            // stored one field for field. Example: with synced_revision 2, an entry at revision 2
            // is stale, and one at revision 3 whose JSON matches the stored row goes on.
            if (synced >= entry.Revision ||
                JsonSerializer.Serialize(saved) != JsonSerializer.Serialize(entry))
            {
                return new LocalShiftRetryReservation("stale", 0);
            }
            await using var create = connection.CreateCommand();
            create.Transaction = transaction;
            // Creates the state row for this revision when none exists yet, relying on the table's
            // column defaults for attempts and next_attempt_utc; the select that follows reads
            // whichever row is present.
            create.CommandText = "INSERT OR IGNORE INTO local_shift_retry_state(scope_hash,shift_key,revision) VALUES($scope,$key,$revision)";
            create.Parameters.AddWithValue("$scope", scopeHash);
            create.Parameters.AddWithValue("$key", entry.LocalKey);
            create.Parameters.AddWithValue("$revision", entry.Revision);
            await create.ExecuteNonQueryAsync(cancellationToken);
            await using var query = connection.CreateCommand();
            query.Transaction = transaction;
            query.CommandText =
                "SELECT attempts,next_attempt_utc FROM local_shift_retry_state " +
                "WHERE scope_hash=$scope AND shift_key=$key AND revision=$revision";
            query.Parameters.AddWithValue("$scope", scopeHash);
            query.Parameters.AddWithValue("$key", entry.LocalKey);
            query.Parameters.AddWithValue("$revision", entry.Revision);
            await using var state = await query.ExecuteReaderAsync(cancellationToken);
            if (!await state.ReadAsync(cancellationToken))
            {
                // The row was just inserted or already existed inside this transaction, so its
                // absence is treated as corrupt data and not as a retry outcome.
                throw new InvalidDataException("Local shift retry state is missing.");
            }
            var attempts = state.GetInt32(0);
            var nextText = state.GetString(1);
            await state.DisposeAsync();
            // attempts counts reservations already made for this revision. Example: at 10 the call
            // reserves attempt 11, and the next call returns "exhausted" with 11.
            if (attempts >= 11)
            {
                return new LocalShiftRetryReservation("exhausted", attempts);
            }
            // A blank or unparseable next_attempt_utc counts as no wait, which is why
            // CancelUnsentLocalShiftRetryAsync writes '' there. Example: due 12:00:05 and now
            // 12:00:03 returns "waiting" with 12:00:05.
            if (DateTimeOffset.TryParse(nextText, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var next) && now < next)
            {
                return new LocalShiftRetryReservation("waiting", attempts, next);
            }
            // Last cancellation check before anything is written; past this point the update and
            // commit run together.
            cancellationToken.ThrowIfCancellationRequested();
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText =
                "UPDATE local_shift_retry_state SET attempts=attempts+1,next_attempt_utc=$next " +
                "WHERE scope_hash=$scope AND shift_key=$key AND revision=$revision";
            update.Parameters.AddWithValue("$scope", scopeHash);
            update.Parameters.AddWithValue("$key", entry.LocalKey);
            update.Parameters.AddWithValue("$revision", entry.Revision);
            // Written in UTC with the "O" round-trip format that the RoundtripKind parse above
            // reads back, so even a successful reservation blocks another reservation of the same
            // revision for five seconds.
            update.Parameters.AddWithValue("$next", now.AddSeconds(5).ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            await update.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return new LocalShiftRetryReservation("reserved", attempts + 1);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Marks a failed send of a reserved attempt by setting the due time to now plus five seconds.
    /// The attempts=$attempt condition makes the single update a no-op when the row no longer holds
    /// that attempt number or the revision differs.
    /// </summary>
    public async Task FinishLocalShiftRetryFailureAsync(VehicleCreationIntentScope scope, LocalStoreShiftEntry entry, int attempt, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var scopeHash = VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken, "FinishLocalShiftRetryFailureAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText =
                "UPDATE local_shift_retry_state SET next_attempt_utc=$next " +
                "WHERE scope_hash=$scope AND shift_key=$key AND revision=$revision AND attempts=$attempt";
            command.Parameters.AddWithValue("$scope", scopeHash);
            command.Parameters.AddWithValue("$key", entry.LocalKey);
            command.Parameters.AddWithValue("$revision", entry.Revision);
            command.Parameters.AddWithValue("$attempt", attempt);
            command.Parameters.AddWithValue("$next", now.AddSeconds(5).ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Returns an attempt that was reserved but never sent: attempts drops by one and the due time
    /// is cleared to '', so the next reservation is not delayed. Example: a reservation returned 3,
    /// and canceling with 3 leaves attempts at 2. Passing any other number, or a row already at 0,
    /// changes nothing.
    /// </summary>
    public async Task CancelUnsentLocalShiftRetryAsync(VehicleCreationIntentScope scope, LocalStoreShiftEntry entry, int attempt, CancellationToken cancellationToken)
    {
        var scopeHash = VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken, "CancelUnsentLocalShiftRetryAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText =
                "UPDATE local_shift_retry_state SET attempts=attempts-1,next_attempt_utc='' " +
                "WHERE scope_hash=$scope AND shift_key=$key AND revision=$revision " +
                "AND attempts=$attempt AND attempts>0";
            command.Parameters.AddWithValue("$scope", scopeHash);
            command.Parameters.AddWithValue("$key", entry.LocalKey);
            command.Parameters.AddWithValue("$revision", entry.Revision);
            command.Parameters.AddWithValue("$attempt", attempt);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Two identities match only when both are present and business id, location id and base URL
    /// agree, with the URL compared ordinally and so case-sensitively; tax rate and timezone play
    /// no part.
    /// </summary>
    private static bool SameAuthenticatedStore(
        AuthenticatedStoreIdentity? left,
        AuthenticatedStoreIdentity? right) =>
        left is not null && right is not null &&
        left.BusinessId == right.BusinessId &&
        left.LocationId == right.LocationId &&
        string.Equals(left.BaseUrl, right.BaseUrl, StringComparison.Ordinal);

    /// <summary>
    /// Returns "" for rejected input: a non-positive business or location id, a base URL that is
    /// not an absolute http or https URI, or one that carries user info, a query or a fragment.
    /// Otherwise it protects JSON holding the normalized absolute URI with trailing slashes
    /// trimmed, so a URL with and without a final slash compares equal in SameAuthenticatedStore. A
    /// negative or missing tax rate becomes null, and a null timezone becomes "".
    /// </summary>
    private string ProtectAuthenticatedStoreIdentity(string baseUrl, LoginResult result)
    {
        if (result.BusinessId <= 0 || result.LocationId <= 0 ||
            !Uri.TryCreate(baseUrl?.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
        {
            return "";
        }
        return Protect(JsonSerializer.Serialize(new AuthenticatedStoreIdentity(
            result.BusinessId,
            result.LocationId,
            uri.AbsoluteUri.TrimEnd('/'),
            result.TaxRate is >= 0 ? result.TaxRate : null,
            (result.LocationTimezone ?? "").Trim())));
    }

    /// <summary>
    /// Returns null for blank input, for JSON that deserializes to null, for an identity lacking
    /// positive ids or a base URL, and for malformed JSON. Only JsonException is caught here, so an
    /// exception thrown by Unprotect reaches the caller.
    /// </summary>
    private AuthenticatedStoreIdentity? ReadAuthenticatedStoreIdentity(string encrypted)
    {
        if (string.IsNullOrWhiteSpace(encrypted)) return null;
        try
        {
            var value = JsonSerializer.Deserialize<AuthenticatedStoreIdentity>(Unprotect(encrypted));
            return value is { BusinessId: > 0, LocationId: > 0 } &&
                !string.IsNullOrWhiteSpace(value.BaseUrl)
                    ? value : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps a timezone already known for the same business/location/API origin
    /// when the incoming identity carries none, but never adopts a timezone from
    /// a different store.
    /// </summary>
    private string PreserveKnownStoreTimezone(string incomingEncoded, AuthenticatedStoreIdentity? current)
    {
        // The incoming value comes back unchanged when it names a different store, already carries
        // a timezone, or the current identity has none. Example: the same store with an incoming
        // blank timezone and a current nonblank one yields the incoming identity with the current
        // timezone.
        var incoming = ReadAuthenticatedStoreIdentity(incomingEncoded);
        if (!SameAuthenticatedStore(current, incoming) ||
            (!string.IsNullOrWhiteSpace(incoming?.LocationTimezone)) ||
            string.IsNullOrWhiteSpace(current?.LocationTimezone))
        {
            return incomingEncoded;
        }
        // incoming is known to be non-null here because SameAuthenticatedStore returned true.
        return Protect(JsonSerializer.Serialize(incoming! with
        {
            LocationTimezone = current!.LocationTimezone,
        }));
    }

    /// <summary>Refreshes the tax rate on the already accepted private store identity.
    /// No-op unless that exact business, location, and operator-entered API origin is present.</summary>
    public async Task RefreshAuthenticatedStoreTaxRateAsync(
        string baseUrl,
        LoginResult session,
        decimal rate,
        CancellationToken cancellationToken)
    {
        // A negative rate ends the call before any work, matching
        // ProtectAuthenticatedStoreIdentity, which would otherwise store it as null.
        if (rate < 0)
        {
            return;
        }
        // Validation comes from protecting and then reading back: a rejected URL or ids gives "",
        // which reads as null, so the method returns without waiting on the gate.
        var encoded = ProtectAuthenticatedStoreIdentity(
            baseUrl, session with { TaxRate = rate });
        var incoming = ReadAuthenticatedStoreIdentity(encoded);
        if (incoming is null)
        {
            return;
        }
        await gate.WaitAsync(cancellationToken, "RefreshAuthenticatedStoreTaxRateAsync");
        try
        {
            await using var connection = OpenConnection();
            await using (var read = connection.CreateCommand())
            {
                read.CommandText = "SELECT encrypted_store_identity FROM device_registration WHERE id = 1";
                // A missing registration row yields a null scalar, which becomes "" and then a
                // null identity, so SameAuthenticatedStore fails and nothing is written.
                var current = ReadAuthenticatedStoreIdentity(
                    (await read.ExecuteScalarAsync(cancellationToken))?.ToString() ?? "");
                if (SameAuthenticatedStore(current, incoming))
                {
                    // The session may carry a blank timezone, and this keeps the one already
                    // stored for the same store instead of clearing it.
                    encoded = PreserveKnownStoreTimezone(encoded, current);
                    await using var update = connection.CreateCommand();
                    update.CommandText =
                        "UPDATE device_registration SET encrypted_store_identity = $identity WHERE id = 1";
                    update.Parameters.AddWithValue("$identity", encoded);
                    await update.ExecuteNonQueryAsync(cancellationToken);
                }
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Returns every journal entry for the scope in ascending id order, closed shifts included. A
    /// row that cannot be decoded makes the whole call throw instead of being skipped.
    /// </summary>
    public async Task<IReadOnlyList<LocalStoreShiftEntry>> LoadLocalStoreShiftHistoryAsync(
        VehicleCreationIntentScope scope,
        CancellationToken cancellationToken)
    {
        var scopeHash = VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken, "LoadLocalStoreShiftHistoryAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT encrypted_json FROM local_store_shift_journal WHERE scope_hash=$scope ORDER BY id";
            command.Parameters.AddWithValue("$scope", scopeHash);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var entries = new List<LocalStoreShiftEntry>();
            while (await reader.ReadAsync(cancellationToken))
            {
                entries.Add(DecodeLocalShift(reader.GetString(0)));
            }
            return entries;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// JSON that deserializes to null raises InvalidDataException, and malformed JSON throws from
    /// the deserializer.
    /// </summary>
    private LocalStoreShiftEntry DecodeLocalShift(string encrypted) =>
        JsonSerializer.Deserialize<LocalStoreShiftEntry>(Unprotect(encrypted)) ??
        throw new InvalidDataException("The saved shift could not be read.");

    /// <summary>
    /// Reads the highest-id journal row for the scope and returns its row id with the decoded
    /// entry, or null when the scope has no rows. It takes the caller's transaction, or null, so
    /// callers can check the current shift and write in the same transaction.
    /// </summary>
    private async Task<(long RowId, LocalStoreShiftEntry Entry)?> LatestLocalShiftAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string scopeHash,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT id,encrypted_json FROM local_store_shift_journal " +
            "WHERE scope_hash=$scope ORDER BY id DESC LIMIT 1";
        command.Parameters.AddWithValue("$scope", scopeHash);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken)
            ? (reader.GetInt64(0), DecodeLocalShift(reader.GetString(1))) : null;
    }

    /// <summary>
    /// Returns the newest entry whether it is open or closed, so callers must check Status.IsOpen
    /// themselves; null means the scope has never had a shift.
    /// </summary>
    public async Task<LocalStoreShiftEntry?> GetLocalStoreShiftAsync(
        VehicleCreationIntentScope scope,
        CancellationToken cancellationToken)
    {
        var scopeHash = VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken, "GetLocalStoreShiftAsync");
        try
        {
            await using var connection = OpenConnection();
            var current = await LatestLocalShiftAsync(connection, transaction: null, scopeHash, cancellationToken);
            return current?.Entry;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// An entry is pending while synced_revision is below its Revision. Example: synced 0 and
    /// revision 1 is returned, and once an acknowledgement lifts synced_revision to 1 it is left
    /// out.
    /// </summary>
    public async Task<IReadOnlyList<LocalStoreShiftEntry>> LoadPendingLocalShiftEventsAsync(
        VehicleCreationIntentScope scope,
        CancellationToken cancellationToken)
    {
        var scopeHash = VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken, "LoadPendingLocalShiftEventsAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT encrypted_json,synced_revision FROM local_store_shift_journal " +
                "WHERE scope_hash=$scope ORDER BY id";
            command.Parameters.AddWithValue("$scope", scopeHash);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var result = new List<LocalStoreShiftEntry>();
            while (await reader.ReadAsync(cancellationToken))
            {
                var entry = DecodeLocalShift(reader.GetString(0));
                if (reader.GetInt32(1) < entry.Revision)
                {
                    result.Add(entry);
                }
            }
            return result;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Acknowledges the exact stored shift revision;
    /// a close acknowledgement archives only that revision.</summary>
    public async Task<bool> AcknowledgeLocalShiftEventAsync(
        VehicleCreationIntentScope scope,
        LocalStoreShiftEntry acknowledged,
        CancellationToken cancellationToken,
        long? projectedServerShiftId = null)
    {
        // Only the scope's newest row can be acknowledged. The method returns false when there is
        // none, when the acknowledged entry differs from the stored one, or when an open shift
        // gets a non-positive server id; otherwise it commits and returns true.
        var scopeHash = VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken, "AcknowledgeLocalShiftEventAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            var current = await LatestLocalShiftAsync(connection, transaction, scopeHash, cancellationToken);
            // Returning here leaves the transaction to be disposed uncommitted; nothing has been
            // written yet.
            if (!current.HasValue)
            {
                return false;
            }
            var stored = current.Value.Entry;
            // The acknowledgement must describe exactly the stored entry, so one made against an
            // older copy of the shift is refused.
            if (JsonSerializer.Serialize(stored) != JsonSerializer.Serialize(acknowledged) ||
                stored.Revision < acknowledged.Revision)
            {
                await transaction.RollbackAsync(cancellationToken);
                return false;
            }
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            // A null projectedServerShiftId skips this check, so an open shift can be acknowledged
            // without recording a server id.
            if (stored.Status.IsOpen && projectedServerShiftId is <= 0)
            {
                // An open shift acknowledgement refuses a non-positive server shift id and rolls
                // back.
                await transaction.RollbackAsync(cancellationToken);
                return false;
            }
            if (stored.Status.IsOpen)
            {
                // The open shift's JSON is rewritten with ServerProjectionOrdinal taken from the
                // acknowledged NextSaleServerOrdinal while its state stays open. MAX keeps
                // synced_revision from moving backward when an older revision is acknowledged
                // late.
                stored = stored with { ServerProjectionOrdinal = acknowledged.NextSaleServerOrdinal };
                update.CommandText =
                    "UPDATE local_store_shift_journal SET encrypted_json=$json,updated_utc=$now,synced_revision=MAX(synced_revision,$revision) " +
                    "WHERE id=$id AND scope_hash=$scope";
            }
            else if (stored.Revision == acknowledged.Revision)
            {
                // A closed entry only has its state column set to 'closed'; its JSON is left as
                // stored.
                update.CommandText =
                    "UPDATE local_store_shift_journal SET state='closed',updated_utc=$now,synced_revision=MAX(synced_revision,$revision) WHERE id=$id AND scope_hash=$scope";
            }
            // Either acknowledgement moves synced_revision forward, so the event is not sent
            // again, and keeps the server's shift id when it names one.
            if (projectedServerShiftId is > 0)
            {
                // Upserts one map row per scope and shift key with the server id and
                // NextSaleServerOrdinal as the row number. It shares the transaction, so it is
                // committed or discarded together with the journal update.
                await using var projection = connection.CreateCommand();
                projection.Transaction = transaction;
                projection.CommandText =
                    "INSERT INTO local_shift_projection_map(scope_hash,shift_key,server_shift_id,server_row_number,updated_utc) " +
                    "VALUES($scope,$key,$server,$number,$now) ON CONFLICT(scope_hash,shift_key) DO UPDATE SET " +
                    "server_shift_id=$server,server_row_number=$number,updated_utc=$now";
                projection.Parameters.AddWithValue("$scope", scopeHash);
                projection.Parameters.AddWithValue("$key", acknowledged.LocalKey);
                projection.Parameters.AddWithValue("$server", projectedServerShiftId.Value);
                projection.Parameters.AddWithValue("$number", acknowledged.NextSaleServerOrdinal);
                projection.Parameters.AddWithValue("$now", UtcNow());
                await projection.ExecuteNonQueryAsync(cancellationToken);
            }
            // Parameters are bound after the branch above has chosen the SQL; the row id pins the
            // update to the exact row read at the start.
            update.Parameters.AddWithValue("$id", current.Value.RowId);
            update.Parameters.AddWithValue("$revision", acknowledged.Revision);
            update.Parameters.AddWithValue("$scope", scopeHash);
            // For an open shift this writes the copy that already carries the new
            // ServerProjectionOrdinal.
            update.Parameters.AddWithValue("$json", Protect(JsonSerializer.Serialize(stored)));
            update.Parameters.AddWithValue("$now", UtcNow());
            await update.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Returns null when no map row exists for the key; otherwise the stored value is converted to
    /// long with the invariant culture.
    /// </summary>
    public async Task<long?> GetProjectedLocalShiftServerIdAsync(
        VehicleCreationIntentScope scope,
        string localKey,
        CancellationToken cancellationToken)
    {
        var scopeHash = VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken, "GetProjectedLocalShiftServerIdAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var query = connection.CreateCommand();
            query.CommandText =
                "SELECT server_shift_id FROM local_shift_projection_map " +
                "WHERE scope_hash=$scope AND shift_key=$key";
            query.Parameters.AddWithValue("$scope", scopeHash);
            query.Parameters.AddWithValue("$key", localKey);
            var value = await query.ExecuteScalarAsync(cancellationToken);
            return value is null ? null : Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Opening cash must lie between 0 and 1,000,000 and have no more than two decimal places;
    /// 12.345 differs from its rounded value and is rejected. When the newest row is already open
    /// with the same amount, that entry is returned and nothing is written; a different amount
    /// throws. Otherwise a fresh entry at revision 1 is inserted.
    /// </summary>
    public async Task<LocalStoreShiftEntry> OpenLocalStoreShiftAsync(
        VehicleCreationIntentScope scope,
        decimal openingCash,
        int actorId,
        string actorName,
        string locationName,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        if (openingCash < 0 || openingCash > 1000000 || decimal.Round(openingCash, 2) != openingCash)
        {
            throw new InvalidOperationException("Enter a valid starting cash amount.");
        }
        var scopeHash = VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken, "OpenLocalStoreShiftAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            var current = await LatestLocalShiftAsync(connection, transaction, scopeHash, cancellationToken);
            // With no row, or a closed newest row, the comparison is false and a new shift is
            // opened.
            if (current?.Entry.Status.IsOpen == true)
            {
                if (current.Value.Entry.Status.OpeningCash != openingCash)
                {
                    throw new InvalidOperationException(
                        "The shift is already open with a different starting cash amount.");
                }
                // Returned without committing; nothing was written in this transaction.
                return current.Value.Entry;
            }
            // The "N" format gives 32 hex digits without hyphens; the key is the journal's
            // shift_key and the projection map's key.
            var localKey = Guid.NewGuid().ToString("N");
            // The date string comes from now in its own offset rather than UTC, so a shift opened
            // near midnight takes the local calendar day. The opening cash is passed in two
            // positions.
            var status = new StoreShiftStatus(
                0,
                now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                locationName, "", "", true, false, false, true, false,
                openingCash, openingCash, null, 0,
                now.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                "",
                actorName,
                "",
                "Open Shift completed. The drawer is ready.",
                true);
            // The entry's opening time is kept in UTC, while the status above stores the time with
            // now's own offset.
            var entry = new LocalStoreShiftEntry(
                localKey,
                status,
                actorId,
                CloseActorId: null,
                OriginServerShiftId: null,
                now.ToUniversalTime(),
                ClosedUtc: null,
                Revision: 1);
            // The new row starts in state 'open' and becomes the newest row, so it is the current
            // shift for later calls.
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText =
                "INSERT INTO local_store_shift_journal(scope_hash,shift_key,encrypted_json,state,updated_utc) " +
                "VALUES($scope,$key,$json,'open',$now)";
            insert.Parameters.AddWithValue("$scope", scopeHash);
            insert.Parameters.AddWithValue("$key", localKey);
            insert.Parameters.AddWithValue("$json", Protect(JsonSerializer.Serialize(entry)));
            insert.Parameters.AddWithValue("$now", UtcNow());
            await insert.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return entry;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Adopts a server-open shift created outside this station
    /// when no local shift exists yet for the scope.</summary>
    public async Task<LocalStoreShiftEntry?> AdoptOpenServerShiftAsync(
        VehicleCreationIntentScope scope,
        StoreShiftStatus server,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // Only an open server shift with a positive id can be adopted; anything else returns null
        // without touching the store.
        if (!server.IsOpen || server.ShiftId <= 0)
        {
            return null;
        }
        var scopeHash = VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken, "AdoptOpenServerShiftAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            var current = await LatestLocalShiftAsync(connection, transaction, scopeHash, cancellationToken);
            // Any existing row, open or closed, is returned unchanged, so adoption only happens on
            // a scope with no journal history.
            if (current.HasValue)
            {
                return current.Value.Entry;
            }
            var localKey = Guid.NewGuid().ToString("N");
            // OpenedAt strings without an offset are read as machine-local time; an unparseable
            // value falls back to now, and either result is converted to UTC.
            var openedUtc = DateTimeOffset.TryParse(
                server.OpenedAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal, out var parsed)
                    ? parsed.ToUniversalTime() : now.ToUniversalTime();
            // The server status is copied with IsLocalJournal set, actor id 0, OriginServerShiftId
            // set to the server's shift id, and revision 1.
            var entry = new LocalStoreShiftEntry(
                localKey, server with { IsLocalJournal = true }, 0, null,
                server.ShiftId, openedUtc, null, 1);
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText =
                "INSERT INTO local_store_shift_journal(scope_hash,shift_key,encrypted_json,state,updated_utc) " +
                "VALUES($scope,$key,$json,'open',$now)";
            insert.Parameters.AddWithValue("$scope", scopeHash);
            insert.Parameters.AddWithValue("$key", localKey);
            insert.Parameters.AddWithValue("$json", Protect(JsonSerializer.Serialize(entry)));
            insert.Parameters.AddWithValue("$now", UtcNow());
            await insert.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return entry;
        }
        finally
        {
            gate.Release();
        }
    }
}
