namespace MelreVo;

/// <summary>
/// What can still be refunded for one invoice line, tax included (RemainingTotal), and the part of
/// it that is tax (RemainingTax).
/// </summary>
public sealed record RefundLineBreakdown(decimal RemainingTotal, decimal RemainingTax);
