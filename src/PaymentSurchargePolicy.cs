namespace MelreVo;

public static class PaymentSurchargePolicy
{
    /// <summary>
    /// A store surcharge rate in percent: missing or negative rates are 0, and the rest keep two
    /// decimals (3.456 gives 3.46).
    /// </summary>
    public static decimal NormalizePercent(decimal? percent) =>
        percent is not > 0m
            ? 0m
            : decimal.Round(percent.Value, 2, MidpointRounding.AwayFromZero);
}
