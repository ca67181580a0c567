namespace MelreVo;

public static class PaymentSurchargePolicy
{
    /// <summary>
    /// The highest card surcharge the card networks allow, in percent.
    /// </summary>
    public const decimal MaximumPercent = 4m;

    /// <summary>
    /// A store surcharge rate in percent: missing or negative rates are 0, rates above the network
    /// maximum are held at 4, and the rest keep two decimals (3.456 gives 3.46).
    /// </summary>
    public static decimal NormalizePercent(decimal? percent) =>
        percent is not > 0m
            ? 0m
            : decimal.Round(Math.Min(percent.Value, MaximumPercent), 2, MidpointRounding.AwayFromZero);
}
