/*
 * Result of one printer queue check, shown as a state label, message and flags.
 */
namespace MelreVo;

public sealed record PrinterQueueDiagnostic(
    string Kind,
    string Label,
    string PrinterName,
    string State,
    string Message,
    int QueuedJobs,
    bool HasError,
    bool IsBusy);
