/*
 * Both methods record that a locally created order is now known to the server, inside one SQLite
 * transaction taken under the shared gate. One stores a scope-keyed link between a keyed local
 * order and its server id. The other rewrites a synced order's encrypted payload and marks it
 * 'synced_open'. Each validates its input, re-reads the stored state and commits only when every
 * check and write succeeds. Any failure returns false without committing.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Colors = System.Windows.Media.Colors;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;

namespace MelreVo
{
    public sealed partial class LocalSecureStore
    {
        /// <summary>
        /// Links a server order id to a keyed local order within the hashed scope. Returns true
        /// only when exactly that four-column mapping exists after the insert.
        /// </summary>
        public async Task<bool> RegisterAuthoritativeOrderMappingAsync(OfflineOrderPayload expected, int serverOrderId, VehicleCreationIntentScope scope, CancellationToken cancellationToken = default)
        {
            // Only negative (local) ids qualify, with keyed start required, no origin server id, a
            // non-blank key and a positive server id. Anything else returns false before the gate
            // is taken.
            if (expected.LocalOrderId >= 0 || !expected.RequiresKeyedStart || expected.OriginServerOrderId.HasValue || string.IsNullOrWhiteSpace(expected.LocalOrderKey) || serverOrderId <= 0) return false;
            // The scope hash is computed outside the gate, so the lock is not held while it runs.
            string hash = VehicleIntentScopeHash(scope);
            // The gate is released in the finally block on every path, including early returns and
            // cancellation.
            await gate.WaitAsync(cancellationToken, nameof(RegisterAuthoritativeOrderMappingAsync));
            try
            {
                await using var connection = OpenConnection(); await using var tx = connection.BeginTransaction();
                // The stored payload is reloaded inside the transaction, so the checks run against
                // current data rather than the caller's copy.
                var current = await LoadOfflineOrderPayloadAsync(connection, expected.LocalOrderId, cancellationToken, tx);
                // A missing row, a changed key, a cleared keyed-start flag or an origin id set
                // since the caller read the order all reject the call.
                if (current == null || current.LocalOrderKey != expected.LocalOrderKey || !current.RequiresKeyedStart || current.OriginServerOrderId.HasValue) return false;
                await using var insert = connection.CreateCommand();
                insert.Transaction = tx;
                // OR IGNORE turns a conflicting insert into a no-op, so the following count
                // decides the outcome.
                insert.CommandText = "INSERT OR IGNORE INTO local_authoritative_order_maps\n    (scope_hash, server_order_id, local_order_id, local_order_key)\nVALUES ($scope, $server, $local, $key)";
                insert.Parameters.AddWithValue("$scope", hash); insert.Parameters.AddWithValue("$server", serverOrderId); insert.Parameters.AddWithValue("$local", expected.LocalOrderId); insert.Parameters.AddWithValue("$key", expected.LocalOrderKey);
                await insert.ExecuteNonQueryAsync(cancellationToken);
                await using var verify = connection.CreateCommand();
                verify.Transaction = tx;
                verify.CommandText = "SELECT COUNT(*) FROM local_authoritative_order_maps\n WHERE scope_hash=$scope AND server_order_id=$server AND local_order_id=$local AND local_order_key=$key";
                verify.Parameters.AddWithValue("$scope", hash); verify.Parameters.AddWithValue("$server", serverOrderId); verify.Parameters.AddWithValue("$local", expected.LocalOrderId); verify.Parameters.AddWithValue("$key", expected.LocalOrderKey);
                // If the same mapping already exists, the count is 1 and the call succeeds again.
                // If a conflicting row blocked the insert, the count is 0 and the uncommitted
                // transaction is rolled back when disposed.
                if (Convert.ToInt32(await verify.ExecuteScalarAsync(cancellationToken)) != 1) return false;
                await tx.CommitAsync(cancellationToken); return true;
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Converts a synced server-imported order into 'synced_open' by storing the caller's
        /// payload, but only if it differs from the stored one in just two fields.
        /// </summary>
        public async Task<bool> PromoteSyncedImportedOpenOrderAsync(OfflineOrderPayload expected, CancellationToken cancellationToken = default)
        {
            // The payload must carry a local (negative) id, a positive origin server id and JSON
            // status "open".
            if (expected.LocalOrderId >= 0 || !expected.OriginServerOrderId.HasValue || expected.OriginServerOrderId.Value <= 0 || expected.Status != "open") return false;
            await gate.WaitAsync(cancellationToken, nameof(PromoteSyncedImportedOpenOrderAsync));
            try
            {
                await using var connection = OpenConnection(); await using var tx = connection.BeginTransaction();
                // Rows are keyed by the absolute id, so a LocalOrderId of -17 reads row 17. The
                // row must still be 'synced', have a synced time and match the server id.
                await using var current = connection.CreateCommand(); current.Transaction = tx; current.CommandText = "SELECT encrypted_json FROM offline_orders WHERE id=$id AND status='synced' AND synced_utc IS NOT NULL AND server_order_id=$serverId LIMIT 1"; current.Parameters.AddWithValue("$id", Math.Abs(expected.LocalOrderId)); current.Parameters.AddWithValue("$serverId", expected.OriginServerOrderId.Value);
                var secret = await current.ExecuteScalarAsync(cancellationToken); var canonical = secret == null ? null : DeserializeOfflineOrder(Unprotect(secret.ToString() ?? ""));
                var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
                // With the origin id and ShadowContextTouched=true applied to the decrypted order,
                // its web-style JSON must equal the caller's JSON. Any other difference rejects
                // the promotion.
                if (canonical == null || canonical.Status != "open" || canonical.OriginServerOrderId.HasValue || JsonSerializer.Serialize(canonical with{OriginServerOrderId=expected.OriginServerOrderId,ShadowContextTouched=true},jsonOptions)!=JsonSerializer.Serialize(expected,jsonOptions)) return false;
                // The update repeats the read's WHERE guards, so a row changed after the read is
                // left untouched.
                await using var update = connection.CreateCommand(); update.Transaction = tx; update.CommandText = "UPDATE offline_orders SET encrypted_json=$payload,status='synced_open',updated_utc=$now WHERE id=$id AND status='synced' AND synced_utc IS NOT NULL AND server_order_id=$serverId"; update.Parameters.AddWithValue("$payload", Protect(JsonSerializer.Serialize(expected,jsonOptions))); update.Parameters.AddWithValue("$now", UtcNow()); update.Parameters.AddWithValue("$id", Math.Abs(expected.LocalOrderId)); update.Parameters.AddWithValue("$serverId", expected.OriginServerOrderId.Value);
                // Anything other than exactly one updated row returns false without committing.
                if(await update.ExecuteNonQueryAsync(cancellationToken)!=1)return false;
                await tx.CommitAsync(cancellationToken); return true;
            }
            finally
            {
                gate.Release();
            }
        }

    }
}
