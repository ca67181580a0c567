/*
 * Two store operations each take the shared gate and open a fresh connection, after hashing the
 * intent scope. One fills in server order ids for end-of-day sales that point at locally created
 * orders. The other deletes an acknowledged vehicle-creation intent once the caller's values match
 * it. The retirement reads and deletes inside one transaction.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Security.Principal;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<IReadOnlyList<OfflineOrderPayload>> ResolveEodOrderReferencesAsync(IReadOnlyList<OfflineOrderPayload> sales,VehicleCreationIntentScope scope,CancellationToken cancellationToken)
    {
        var scopeHash=VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken,"ResolveEodOrderReferencesAsync");try{
        await using var conn=OpenConnection();
        var resolved=new List<OfflineOrderPayload>(sales.Count);
        foreach(var sale in sales)
        {
            // A sale passes through unchanged if it already has a positive server id, a
            // non-negative local id or a blank local key. Only negative local ids are looked up,
            // by absolute value, so local id -7 queries row 7.
            if(sale.OriginServerOrderId is >0 || sale.LocalOrderId >=0 || string.IsNullOrWhiteSpace(sale.LocalOrderKey)){resolved.Add(sale);continue;}
            await using var command=conn.CreateCommand();
            command.CommandText="""
SELECT o.encrypted_json, o.server_order_id
  FROM offline_orders o
  JOIN local_eod_sales e ON e.scope_hash=$scope AND e.order_key=$eodKey
 WHERE o.id=$id AND o.local_order_key=$localKey AND o.server_order_id>0
 LIMIT 1
""";
            command.Parameters.AddWithValue("$scope",scopeHash);
            // The end-of-day key is hashed from "local:" plus the local key. The join therefore
            // only finds a row when that order was registered in local_eod_sales under this scope.
            command.Parameters.AddWithValue("$eodKey",VehicleIntentHash("local:"+sale.LocalOrderKey));
            command.Parameters.AddWithValue("$id",Math.Abs(sale.LocalOrderId));
            command.Parameters.AddWithValue("$localKey",sale.LocalOrderKey);
            await using var reader=await command.ExecuteReaderAsync(cancellationToken);
            if(!await reader.ReadAsync(cancellationToken)){resolved.Add(sale);continue;}
            var order=DeserializeOfflineOrder(Unprotect(reader.GetString(0)));var serverId=reader.GetInt32(1);
            // The decrypted order must match the sale's local id and key, compared ordinally, and
            // must not carry a different server id. Otherwise the sale is kept as it was.
            resolved.Add(order is not null && order.LocalOrderId==sale.LocalOrderId && string.Equals(order.LocalOrderKey,sale.LocalOrderKey,StringComparison.Ordinal) && (order.OriginServerOrderId is null || order.OriginServerOrderId==serverId) ? sale with{OriginServerOrderId=serverId} : sale);
        }
        return resolved;
        }finally{gate.Release();}
    }

    public async Task<bool> RetireAcknowledgedVehicleCreationAsync(VehicleCreationIntentScope scope,string operationKey,string orderKey,string expectedRequestJson,int serverVehicleId,CancellationToken cancellationToken)
    {
        // A zero or negative id is rejected before the gate is taken.
        if(serverVehicleId<=0)throw new ArgumentException("A server vehicle identity is required.");
        var scopeHash=VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken,"RetireAcknowledgedVehicleCreationAsync");try{
        await using var conn=OpenConnection();
        await using var transaction=conn.BeginTransaction();
        var intent=await ReadVehicleIntentAsync(conn,transaction,scopeHash,operationKey,cancellationToken);
        // On any mismatch the method returns false, and the transaction is disposed without a
        // commit.
        if(intent is null || intent.OrderKey!=orderKey || intent.PreparedRequestJson!=expectedRequestJson || intent.AcknowledgedVehicleId!=serverVehicleId)return false;
        await using var command=conn.CreateCommand();
        command.Transaction=transaction;
        command.CommandText="DELETE FROM vehicle_creation_intents WHERE scope_hash = $scope AND operation_key = $key AND prepared_hash = $prepared AND acknowledged_vehicle_id = $vehicle";
        command.Parameters.AddWithValue("$scope",scopeHash);command.Parameters.AddWithValue("$key",operationKey);command.Parameters.AddWithValue("$prepared",VehicleIntentHash(expectedRequestJson));command.Parameters.AddWithValue("$vehicle",serverVehicleId);
        // The delete repeats the prepared-request hash and acknowledged-id checks, so the method
        // returns true only when exactly one row went. The commit runs even when nothing was
        // removed.
        var removed=await command.ExecuteNonQueryAsync(cancellationToken)==1;
        await transaction.CommitAsync(cancellationToken);
        return removed;
        }finally{gate.Release();}
    }
}
