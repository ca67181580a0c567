/*
 * Two immutable records hold a connection diagnostic's results: a probe snapshot of network, DNS
 * and route checks, and a completion summary that turns its fields into one telemetry line.
 */
using System.Net.Http;

namespace MelreVo;

public sealed record ConnectionDiagnosticProbe(
    string DiagnosticId,
    string Host,
    bool NetworkAvailable,
    string DnsOutcome,
    string PitProTransport,
    string CloudflareRoute,
    string GoogleRoute,
    string Interfaces,
    string Assessment,
    long ElapsedMilliseconds);

public sealed record ConnectionDiagnosticCompletion(
    string DiagnosticId,
    string Endpoint,
    string Host,
    string Outcome,
    int Attempts,
    long ElapsedMilliseconds,
    string FailureKinds)
{
    /// <summary>
    /// Rebuilt on each read as semicolon-separated Key=Value pairs; ElapsedMilliseconds is left
    /// out.
    /// </summary>
    public string TelemetryMessage =>
        $"Diagnostic={DiagnosticId}; Outcome={Outcome}; Endpoint={Endpoint}; Host={Host}; " +
        $"Attempts={Attempts}; FailureKinds={FailureKinds}";
}
