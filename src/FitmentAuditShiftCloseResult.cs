/*
 * Immutable value record holding a report id, an already-queued flag, a business-date string and a
 * message that defaults to empty.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace MelreVo;

public sealed record FitmentAuditShiftCloseResult(
    int ReportId,
    bool AlreadyQueued,
    string BusinessDate,
    string Message = "");
