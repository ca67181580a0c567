/*
 * Defines the records for a queued print job and its worker result, and turns a result into the
 * user-facing title and message for a failed print.
 */
using System;

namespace MelreVo
{
internal sealed record IsolatedPrintJob(string JobId, string PackagePath, string ResultPath, string Title, string PrinterKind, string ConfiguredPrinter, string PaperFormat, double? CustomWidthInches, double? CustomHeightInches, string Screen);
/// <summary>
/// `Title` recognises the stages "printer_preflight" and "timed_out"; `Queue` also uses
/// "preparing".
/// </summary>
internal sealed record PrintWorkerResult(bool Submitted, bool OutcomeUncertain, string Stage, string Message);

public static class PrintFailurePresentation
{
    internal static string Message(PrintWorkerResult result, string printerKind) =>
        Message(result.OutcomeUncertain, printerKind, result.Message);

    /// <summary>
    /// An uncertain outcome warns that the document may already have printed, to head off
    /// duplicates. In both cases the detail follows a blank line.
    /// </summary>
    public static string Message(bool outcomeUncertain, string printerKind, string detail)
    {
        string document = DocumentName(printerKind);
        return outcomeUncertain
            ? "Windows stopped responding while sending the " + document + " to the printer. It may have printed. Check the printer before trying again to avoid a duplicate."
              + "\n\n" + detail
            : "The " + document + " was not sent to the printer. Check the selected printer, Windows print queue, and printer connection, then try again.\n\n" + detail;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces; any other kind, such as "invoice", becomes
    /// "invoice".
    /// </summary>
    internal static string DocumentName(string printerKind) => printerKind.Trim().ToLowerInvariant() switch
    {
        "sticker" => "sticker",
        "report" => "report",
        "receipt" => "receipt",
        _ => "invoice"
    };

    internal static string Title(PrintWorkerResult result) => result.Stage switch
    {
        "printer_preflight" => "Printer not available",
        "timed_out" => "Printing timed out",
        _ => "Printing did not complete"
    };
}
}
