/*
 * Immutable terminal summary; all nine positional values are required, none have defaults.
 */
namespace MelreVo;

public sealed record ValorTerminalSummary(
    int Id,
    string Name,
    string TerminalIdentifier,
    string RuntimeIdentifier,
    string Status,
    bool IsOnline,
    bool IsActive,
    bool IsDefault,
    string Environment);
