/*
 * Matches returns true only when due, tax and discount are each exactly equal between the two
 * snapshots.
 */
namespace MelreVo;

public sealed record LocalCheckoutAmounts(decimal Due, decimal Tax, decimal Discount);

public static class LocalCheckoutTotalsPolicy
{
    public static bool Matches(LocalCheckoutAmounts before, LocalCheckoutAmounts after)
        => before.Due == after.Due
            && before.Tax == after.Tax
            && before.Discount == after.Discount;
}
