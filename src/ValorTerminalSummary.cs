/*
 * Immutable record describing one terminal's identifiers, status, online and default flags,
 * environment and processor.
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
    string Environment,
    string Processor = "dejavoo")
{
    /// <summary>
    /// Matching ignores case, and any value but "valor" reads as "Dejavoo".
    /// </summary>
    public string ProcessorName =>
        string.Equals(Processor, "valor", StringComparison.OrdinalIgnoreCase)
            ? "Valor"
            : "Dejavoo";
}
