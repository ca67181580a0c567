namespace MelreVo;

/// <summary>
/// One active reward program a customer can join. RewardValueType is "fixed_discount" or
/// "percent_off"; RewardValue is dollars or percent accordingly.
/// </summary>
public sealed record RewardProgramSummary(
    int Id,
    string Name,
    string RewardLabel,
    decimal RewardValue,
    string RewardValueType);
