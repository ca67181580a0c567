using System.Text.Json;

namespace MelreVo;

public static class OrderOutboxIdentityPolicy
{
    /// <summary>
    /// Reads the order an outbox payload is for, from "orderId" or "order_id". The id must be a
    /// positive whole number, and when both keys are present they must agree. A payload that is
    /// not a JSON object, or names no readable order, gives false; nothing is thrown.
    /// </summary>
    public static bool TryRead(string? payloadJson, out int orderId)
    {
        orderId = 0;
        try
        {
            using var document = JsonDocument.Parse(payloadJson ?? "");
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            var hasCamel = root.TryGetProperty("orderId", out var camel);
            var hasSnake = root.TryGetProperty("order_id", out var snake);
            if (!hasCamel && !hasSnake)
            {
                return false;
            }

            var camelId = 0;
            var snakeId = 0;
            if (hasCamel && !TryReadId(camel, out camelId)
                || hasSnake && !TryReadId(snake, out snakeId)
                || hasCamel && hasSnake && snakeId != camelId)
            {
                return false;
            }

            orderId = hasCamel ? camelId : snakeId;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool TryReadId(JsonElement value, out int id)
    {
        id = 0;
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out id) && id > 0;
    }
}
