/*
 * Records and updates the shadow evidence kept on an offline order. Capture stores version 1 with
 * a copy of the request, whose Lines array is rebuilt from per-line copies, and all seven flags
 * false. Touch then sets one flag by kind.
 */
namespace MelreVo;

public static class OfflineShadowEvidencePolicy
{
    public const int CurrentVersion = 1;

    public static OfflineShadowEvidence Capture(
        OfflineOrderShadowRequest request) =>
        new(
            CurrentVersion,
            request with
            {
                Lines = request.Lines.Select(line => line with { }).ToArray()
            },
            false,
            false,
            false,
            false,
            false,
            false,
            false);

    public static OfflineOrderPayload Touch(
        OfflineOrderPayload order,
        string kind)
    {
        var evidence = order.ShadowEvidence;
        // Orders with no evidence, or with evidence of another version, are returned unchanged.
        if (evidence is not { Version: CurrentVersion })
            return order;
        // Only five of the seven flags can be set here, and an unknown kind throws.
        evidence = kind switch
        {
            "invoice" => evidence with { InvoiceTouched = true },
            "context" => evidence with { ContextTouched = true },
            "discount" => evidence with { DiscountTouched = true },
            "closeout" => evidence with { CloseoutTouched = true },
            "lifecycle" => evidence with { LifecycleOrPaymentTouched = true },
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
        return order with { ShadowEvidence = evidence };
    }
}
