/*
 * Builds a print batch with a new GUID id, copies clamped to 1–2, and a trimmed source.
 */
namespace MelreVo;

internal sealed record ReceiptPrintBatch(string Id, int CopyLimit, string Source)
{
    internal static ReceiptPrintBatch Create(int copyLimit, string source) =>
        new(Guid.NewGuid().ToString("N"), Math.Clamp(copyLimit, 1, 2), source.Trim());
}
