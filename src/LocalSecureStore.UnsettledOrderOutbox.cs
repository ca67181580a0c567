/*
 * Reports whether any unsettled outbox command ('pending', 'failed' or 'held_final') may still
 * concern the given server order. The check leans toward true: a row counts when its order
 * aggregate id matches, when its payload names the order, or when the payload can't be read or
 * trusted to say which order it names. The shared gate is held for the whole scan.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace MelreVo
{
    public sealed partial class LocalSecureStore
    {
        async Task<bool> HasUnsettledOrderOutboxAsync(int orderId, CancellationToken cancellationToken)
        {
            // Zero or negative ids are rejected before the gate is taken.
            if (orderId <= 0) throw new ArgumentException("A server order is required.");
            // The gate is released in the finally block, so early returns and cancellation still
            // free it.
            await gate.WaitAsync(cancellationToken, nameof(HasUnsettledOrderOutboxAsync));
            try
            {
                await using var connection = OpenConnection();
                await using var command = connection.CreateCommand();
                command.CommandText = "SELECT command_type, aggregate_type, aggregate_id, encrypted_payload FROM outbox_commands WHERE status IN ('pending', 'failed', 'held_final') ORDER BY id";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var commandType = reader.GetString(0);
                    var aggregateType = reader.GetString(1);
                    var aggregateId = reader.GetString(2);
                    // NumberStyles.None rejects signs and spaces, so an id such as "+7" doesn't
                    // match here and falls through to the payload checks.
                    if (aggregateType.Equals("order", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(aggregateId, NumberStyles.None, CultureInfo.InvariantCulture, out var aggregateOrderId)
                        && aggregateOrderId == orderId)
                    {
                        return true;
                    }

                    try
                    {
                        using var document = JsonDocument.Parse(Unprotect(reader.GetString(3)));
                        var root = document.RootElement;
                        // A payload that isn't a JSON object counts as possibly related.
                        if (root.ValueKind != JsonValueKind.Object) return true;

                        var hasCamel = root.TryGetProperty("orderId", out var camelValue);
                        var hasSnake = root.TryGetProperty("order_id", out var snakeValue);
                        if (hasCamel | hasSnake)
                        {
                            var value = hasCamel ? camelValue : snakeValue;
                            // A non-numeric, out-of-range or non-positive id, such as "7" as a
                            // string or 0, counts as related.
                            if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var payloadOrderId) || payloadOrderId <= 0)
                            {
                                return true;
                            }

                            // When both keys are present they must agree:
                            // {"orderId":7,"order_id":8} returns true.
                            if (hasCamel & hasSnake
                                && (snakeValue.ValueKind != JsonValueKind.Number || !snakeValue.TryGetInt32(out var snakeOrderId) || snakeOrderId != payloadOrderId))
                            {
                                return true;
                            }

                            if (payloadOrderId == orderId) return true;
                            // A valid id for another order clears this row and skips the aggregate
                            // rule below.
                            continue;
                        }

                        // With no id in the payload, any order aggregate or attach_order_context
                        // command counts, whatever its aggregate id.
                        if (aggregateType.Equals("order", StringComparison.OrdinalIgnoreCase)
                            || commandType.Equals("attach_order_context", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    catch (Exception ex) when (ex is JsonException || ex is CryptographicException || ex is FormatException)
                    {
                        return true;
                    }
                }

                // Reached only when every unsettled row was shown to belong to another order.
                return false;
            }
            finally { gate.Release(); }
        }
    }
}
