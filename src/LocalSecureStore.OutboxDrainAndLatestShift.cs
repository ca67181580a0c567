/*
 * Scans the outbox for one order's qualifying commands and fetches a scope's newest shift journal
 * entry. Both run on the caller's connection and optional transaction. The drain's first result is
 * true when the scan stops early at a blocking row, and false after a full scan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    async Task<(bool Clean, List<(long Id,string Key)> Rows)> DrainAsync(SqliteConnection connection, SqliteTransaction? transaction, int orderId, long watermark, CancellationToken cancellationToken)
    {
        var rows=new List<(long,string)>(); await using var command=connection.CreateCommand(); command.Transaction=transaction;
        command.CommandText="SELECT commands.id, commands.idempotency_key, commands.command_type,\n       commands.aggregate_type, commands.aggregate_id, commands.status,\n       commands.encrypted_payload, revisions.revision\n  FROM outbox_commands commands\n  LEFT JOIN outbox_write_revisions revisions ON revisions.outbox_id=commands.id\n WHERE commands.status IN ('pending','failed','held_final') ORDER BY commands.id";
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        while(await reader.ReadAsync(cancellationToken)){var type=reader.GetString(3); var aggregateId=reader.GetString(4); var orderRow=type.Equals("order",StringComparison.OrdinalIgnoreCase)&&int.TryParse(aggregateId,NumberStyles.None,CultureInfo.InvariantCulture,out var aggregate)&&aggregate==orderId;
            int payloadId;
            // An unidentifiable payload halts the drain on order rows but is skipped on other
            // types; decode failures always halt it.
            try{if(!OrderOutboxIdentityPolicy.TryRead(Unprotect(reader.GetString(6)),out payloadId))
                {if(type.Equals("order",StringComparison.OrdinalIgnoreCase))return(true,rows); continue;}}
            catch(Exception ex)when(ex is JsonException||ex is CryptographicException||ex is FormatException){return(true,rows);}
            // A row belongs to the order if either its aggregate or its payload names it, and then
            // both must agree. The row must also not be held_final, must have an allowed command
            // type, and must have a revision from 1 to watermark. With watermark 5, revision 6
            // halts the drain.
            if(orderRow||payloadId==orderId)
            {if(!orderRow||payloadId!=orderId||reader.GetString(5)=="held_final"||!ClosedShadowPartialCommands.Contains(reader.GetString(2))||reader.IsDBNull(7)||reader.GetInt64(7)<=0||reader.GetInt64(7)>watermark)return(true,rows);
                rows.Add((reader.GetInt64(0),reader.GetString(1)));}}
        // Every candidate row was read without halting.
        return(false,rows);
    }
    async Task<(long Id,LocalStoreShiftEntry Entry)?> LatestShiftByScopeAsync(SqliteConnection connection, SqliteTransaction? transaction, string scopeHash, CancellationToken cancellationToken)
    {
        await using var command=connection.CreateCommand(); command.Transaction=transaction;
        command.CommandText="SELECT id, encrypted_json FROM local_store_shift_journal WHERE scope_hash=$scope ORDER BY id DESC LIMIT 1";
        command.Parameters.AddWithValue("$scope",scopeHash);
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        // The highest id is the newest entry; null when the scope has none.
        return await reader.ReadAsync(cancellationToken)?(reader.GetInt64(0),DecodeLocalShift(reader.GetString(1))):null;
    }
}
