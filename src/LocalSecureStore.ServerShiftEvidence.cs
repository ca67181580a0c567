/*
 * Folds a shift status reported by the server into the local encrypted shift journal for one
 * scope. Under the store's gate it opens a transaction and finds the single journal row tied to
 * that server shift. It then inserts a new entry or updates the matching one, keeping the locally
 * known details and bumping its revision.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Printing;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO.Ports;
using Microsoft.Win32;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using System.Runtime.CompilerServices;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
  public async Task CaptureServerShiftEvidenceAsync(VehicleCreationIntentScope scope,
    StoreShiftStatus server, DateTimeOffset observed, CancellationToken cancellationToken = default)
  {
    // Returns without any change if the server shift has no positive id, is neither open nor
    // closed, is closed with no counted cash, or has a business date not in yyyy-MM-dd.
    if (server.ShiftId <= 0 || !(server.IsOpen || server.IsClosed)
        || server.IsClosed && server.ClosingCash is null
        || !DateTime.TryParseExact(server.BusinessDate, "yyyy-MM-dd",
          CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
      return;
    string scopeHash = VehicleIntentScopeHash(scope);
    await gate.WaitAsync(cancellationToken, "CaptureServerShiftEvidenceAsync");
    try
    {
      await using var connection = OpenConnection();
      await using var transaction = connection.BeginTransaction();
      await using var read = connection.CreateCommand();
      read.Transaction = transaction;
      // The left join keeps journal rows that have no projection-map entry, so a row matches
      // either through its decrypted origin server id or through its mapped server id.
      read.CommandText = "SELECT j.id,j.encrypted_json,m.server_shift_id FROM " +
        "local_store_shift_journal j LEFT JOIN local_shift_projection_map m " +
        "ON m.scope_hash=j.scope_hash AND m.shift_key=j.shift_key WHERE j.scope_hash=$scope";
      read.Parameters.AddWithValue("$scope", scopeHash);
      await using var reader = await read.ExecuteReaderAsync(cancellationToken);
      var matches = new List<(long Id, LocalStoreShiftEntry Entry)>();
      while (await reader.ReadAsync(cancellationToken))
      {
        var entry = DecodeLocalShift(reader.GetString(1));
        if (entry.OriginServerShiftId == server.ShiftId
            || !reader.IsDBNull(2) && reader.GetInt64(2) == server.ShiftId)
          matches.Add((reader.GetInt64(0), entry));
      }
      // Closes the reader before the write command runs on the same connection and transaction.
      await reader.DisposeAsync();
      if (matches.Count > 1) throw new InvalidDataException(
        "Multiple local shifts match one server shift.");
      // A locally closed shift is never reopened by an open server report; returning here skips
      // the commit.
      if (matches.Count == 1 && matches[0].Entry.Status.IsClosed && server.IsOpen)
        return;
      // If both sides are closed, their counted cash must agree, or the capture throws.
      if (matches.Count == 1 && matches[0].Entry.Status.IsClosed
          && server.IsClosed && server.ClosingCash != matches[0].Entry.Status.ClosingCash)
        throw new InvalidDataException("A saved shift has a different counted cash amount.");
      // A timestamp without an offset is read as local time; if OpenedAt cannot be parsed, the
      // observed time is used.
      var serverOpenedUtc = DateTimeOffset.TryParse(server.OpenedAt,
        CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var opened)
        ? opened.ToUniversalTime() : observed.ToUniversalTime();
      DateTimeOffset? serverClosedUtc = DateTimeOffset.TryParse(server.ClosedAt,
        CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var closed)
        ? closed.ToUniversalTime() : null;
      var existing = matches.Count == 1 ? matches[0].Entry : null;
      string localKey = existing?.LocalKey ?? Guid.NewGuid().ToString("N");
      var status = server with { IsLocalJournal = true };
      // An existing entry keeps its local key, actor ids and opened time, and its revision goes up
      // by one (for example 3 becomes 4). A new entry starts at revision 1 with open actor 0.
      var journalEntry = new LocalStoreShiftEntry(localKey, status, existing?.OpenActorId ?? 0,
        existing?.CloseActorId, server.ShiftId, existing?.OpenedUtc ?? serverOpenedUtc,
        server.IsClosed ? serverClosedUtc : null, existing is null ? 1 : existing.Revision + 1);
      await using var write = connection.CreateCommand();
      write.Transaction = transaction;
      if (existing is null)
        write.CommandText = "INSERT INTO local_store_shift_journal(scope_hash,shift_key,"
          + "encrypted_json,state,updated_utc,synced_revision) VALUES($scope,$key,$json,"
          + "$state,$now,$revision)";
      else
      {
        // Updates by row id, so the stored shift key and scope stay unchanged.
        write.CommandText = "UPDATE local_store_shift_journal SET encrypted_json=$json,"
          + "state=$state,updated_utc=$now,synced_revision=$revision WHERE id=$id";
        write.Parameters.AddWithValue("$id", matches[0].Id);
      }
      write.Parameters.AddWithValue("$scope", scopeHash);
      write.Parameters.AddWithValue("$key", journalEntry.LocalKey);
      write.Parameters.AddWithValue("$json", Protect(JsonSerializer.Serialize(journalEntry)));
      write.Parameters.AddWithValue("$state", server.IsClosed ? "closed" : "open");
      write.Parameters.AddWithValue("$now", UtcNow());
      write.Parameters.AddWithValue("$revision", journalEntry.Revision);
      await write.ExecuteNonQueryAsync(cancellationToken);
      // This is the only commit, so every early return or exception leaves the journal untouched.
      await transaction.CommitAsync(cancellationToken);
    }
    finally { gate.Release(); }
  }
}
