namespace MelreVo;

/// <summary>
/// Result of enumerating every open batch on every enabled Dejavoo terminal.
/// </summary>
public sealed record DejavooOpenBatchResult(
    string RefreshedAt,
    IReadOnlyList<DejavooOpenBatchTerminal>? Terminals = null);
