/*
 * A terminal filter choice, where a null id stands for all terminals.
 */
namespace MelreVo;

public sealed record DejavooBatchTerminalFilter(int? TerminalId, string Label);
