/*
 * Holds a print queue's media name plus optional width and height; the queue name may be null.
 */
namespace MelreVo;

internal sealed record PrinterMediaSnapshot(
    string? QueueName,
    string MediaName,
    double? WidthDips,
    double? HeightDips);
