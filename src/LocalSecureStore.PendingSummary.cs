/*
 * Reads pending sync state from the local SQLite store for display and for order-revival checks.
 * GetPendingSummaryAsync runs several count and lookup queries on one connection and packs the
 * results, with formatted text, into a SyncPendingSummary. HasUnsettledOrderContextAsync scans
 * unacknowledged attach_order_context outbox payloads, unprotecting each and reading its order id.
 * Both methods hold gate for all their queries and release it in finally, including on failure or
 * cancellation.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    /// <summary>
    /// Summarises the unsynced offline orders, the queued outbox work and the
    /// open sync conflicts held in this store.
    /// </summary>
    public async Task<SyncPendingSummary> GetPendingSummaryAsync(
        CancellationToken cancellationToken)
    {
        // The wait sits before try, so a cancelled wait throws without reaching the finally that
        // would release a slot never taken.
        await gate.WaitAsync(cancellationToken, nameof(GetPendingSummaryAsync));
        try
        {
            await using var connection = OpenConnection();
            // Counts every unsynced order whatever its status, so offline can exceed open plus
            // closed when other statuses exist.
            var offline = await ScalarIntAsync(connection,
                """
                SELECT COUNT(*) FROM offline_orders WHERE synced_utc IS NULL
                """,
                cancellationToken);
            var open = await ScalarIntAsync(connection,
                """
                SELECT COUNT(*) FROM offline_orders WHERE synced_utc IS NULL AND status = 'open'
                """,
                cancellationToken);
            var closed = await ScalarIntAsync(connection,
                """
                SELECT COUNT(*) FROM offline_orders WHERE synced_utc IS NULL AND status = 'closed'
                """,
                cancellationToken);
            // Only pending and failed commands count as queued work here; held_final rows are not
            // included.
            var work = await ScalarIntAsync(connection,
                """
                SELECT COUNT(*) FROM outbox_commands WHERE status IN ('pending', 'failed')
                """,
                cancellationToken);

            var workTypes = new List<string>();
            await using (var command = connection.CreateCommand())
            {
                // Fetching four groups, not three, lets the code tell whether more than three
                // types exist; ties in count fall back to command_type so the order is stable.
                command.CommandText =
                    """
                    SELECT command_type, COUNT(*)
                      FROM outbox_commands
                     WHERE status IN ('pending', 'failed')
                     GROUP BY command_type
                     ORDER BY COUNT(*) DESC, command_type
                     LIMIT 4
                    """;
                await using var reader =
                    await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    // For example a type "attach_order_context" with 3 rows becomes "3 attach
                    // order context"; names over 40 characters are cut to 40 plus an ellipsis.
                    var type = reader.GetString(0).Replace('_', ' ');
                    if (type.Length > 40)
                    {
                        type = type[..40] + "…";
                    }
                    workTypes.Add($"{reader.GetInt32(1)} {type}");
                }
            }
            // With groups a:5, b:2, c:1, d:1 the text is "5 a · 2 b · 1 c · more types"; with no
            // queued work it is the fixed message.
            var workSummary = work == 0
                ? "No queued changes"
                : string.Join(" · ", workTypes.Take(3)) +
                  (workTypes.Count > 3 ? " · more types" : "");
            var conflicts = await ScalarIntAsync(connection,
                """
                SELECT COUNT(*) FROM sync_conflicts WHERE status = 'open'
                """,
                cancellationToken);

            string readyText;
            await using (var command = connection.CreateCommand())
            {
                // Takes the oldest unsynced order's creation time; with no unsynced orders the
                // scalar is null and readyText becomes empty.
                command.CommandText =
                    """
                    SELECT created_utc FROM offline_orders WHERE synced_utc IS NULL ORDER BY created_utc LIMIT 1
                    """;
                readyText =
                    (await command.ExecuteScalarAsync(cancellationToken))?
                        .ToString()
                    ?? "";
            }
            string issue;
            await using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    """
                    SELECT message FROM sync_conflicts WHERE status = 'open' ORDER BY updated_utc DESC LIMIT 1
                    """;
                // Uses the message of the most recently updated open conflict, or empty text when
                // none is open.
                issue =
                    (await command.ExecuteScalarAsync(cancellationToken))?.ToString()
                    ?? "";
            }
            var readyLocal = "None";
            // Empty or unparsable text leaves "None"; a parsed time is shown in local time with
            // the current culture's short date and time pattern.
            if (DateTimeOffset.TryParse(
                    readyText,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out var readyAt))
            {
                readyLocal = readyAt.ToLocalTime()
                    .ToString("g", System.Globalization.CultureInfo.CurrentCulture);
            }
            return new SyncPendingSummary(
                offline, open, closed, work, readyLocal, conflicts, issue,
                workSummary);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Whether any unacknowledged order-context outbox command is
    /// bound to the supplied server order. Payloads that cannot be read or
    /// identified count as bound.</summary>
    public async Task<bool> HasUnsettledOrderContextAsync(
        int orderId,
        CancellationToken cancellationToken)
    {
        // Zero or negative ids are rejected before the gate is taken, so no release is needed.
        if (orderId <= 0)
        {
            throw new ArgumentException("A server order is required.");
        }
        await gate.WaitAsync(cancellationToken, nameof(HasUnsettledOrderContextAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            // Unlike the summary count, held_final commands are included, and rows are read oldest
            // first by id.
            command.CommandText =
                """
                SELECT encrypted_payload FROM outbox_commands WHERE command_type = 'attach_order_context' AND status IN ('pending', 'failed', 'held_final') ORDER BY id
                """;
            await using var reader =
                await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                try
                {
                    // An unreadable identity or a matching order id ends the scan with true; only
                    // a payload bound to a different order lets the loop continue.
                    if (!OrderOutboxIdentityPolicy.TryRead(
                            Unprotect(reader.GetString(0)),
                            out var protectedOrderId)
                        || protectedOrderId == orderId)
                    {
                        return true;
                    }
                }
                catch (Exception exception) when (exception is
                    CryptographicException or FormatException)
                {
                    // Fail closed: unreadable context cannot prove this
                    // device owns a different order safe to revive.
                    return true;
                }
            }
            // Reached only when there are no such commands or every one was read and bound to
            // another order.
            return false;
        }
        finally
        {
            gate.Release();
        }
    }
}
