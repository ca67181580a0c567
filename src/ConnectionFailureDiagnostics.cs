/*
 * Turns connection failures into sanitized log lines and queued telemetry records, and on a first
 * attempt may start one background route probe. Callers pass a diagnostic id, usually created by
 * Begin, so the failure log, the later probe result and the final outcome can be joined. Every
 * free-text value goes through SafeToken, which keeps a small character set and caps length.
 * Completions and probe results wait in bounded concurrent queues that a consumer empties with the
 * Drain methods. A lock-guarded flag and timestamp allow one probe at a time, at most once per
 * thirty seconds.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace MelreVo;

/// <summary>
/// Emits privacy-bounded route evidence for connection failures.
/// Direct, independent-provider probes are telemetry only.
/// </summary>
public static class ConnectionFailureDiagnostics
{
    /// <summary>
    /// Minimum gap between probe starts, measured from when the previous probe began, not from when
    /// it finished.
    /// </summary>
    private static readonly TimeSpan ProbeThrottle = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Each step has its own two-second budget, so one resolved address can take up to four seconds
    /// (TCP connect plus TLS handshake).
    /// </summary>
    private static readonly TimeSpan DnsProbeTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan TcpProbeTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan TlsProbeTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Caps both queues and is also the upper bound for the Drain methods' maximum argument.
    /// </summary>
    private const int MaximumPendingCompletions = 50;
    /// <summary>
    /// At most two resolved, non-loopback addresses are probed per run.
    /// </summary>
    private const int MaximumAddresses = 2;
    /// <summary>
    /// Outcome records waiting for a consumer; trimmed oldest-first after each enqueue.
    /// </summary>
    private static readonly ConcurrentQueue<ConnectionDiagnosticCompletion> Completions =
        new();
    private static readonly ConcurrentQueue<ConnectionDiagnosticProbe> ProbeResults = new();
    /// <summary>
    /// Guards probeRunning and lastProbeAtUtc together, so the throttle check and the claim in
    /// StartProbe happen as one step.
    /// </summary>
    private static readonly object ProbeGate = new();
    /// <summary>
    /// MinValue lets the first probe pass the throttle check.
    /// </summary>
    private static DateTimeOffset lastProbeAtUtc = DateTimeOffset.MinValue;
    private static bool probeRunning;

    /// <summary>
    /// Creates a fresh id and records the first failure under it; the caller keeps the id for later
    /// CaptureFailure and Complete calls.
    /// </summary>
    public static string Begin(
        Uri uri,
        string endpoint,
        int attempt,
        int maximumAttempts,
        Exception exception)
    {
        // The "N" format gives 32 hex digits without hyphens; the first 12 make a short id well
        // inside SafeToken's 24-character limit.
        var diagnosticId = Guid.NewGuid().ToString("N")[..12];
        CaptureFailure(
            diagnosticId,
            uri,
            endpoint,
            attempt,
            maximumAttempts,
            exception);
        return diagnosticId;
    }

    public static void CaptureFailure(
        string diagnosticId,
        Uri uri,
        string endpoint,
        int attempt,
        int maximumAttempts,
        Exception exception)
    {
        // CaptureFailure is public, so the id is cleaned here too, not only in Begin.
        diagnosticId = SafeToken(diagnosticId, 24, "unknown");
        endpoint = SafeToken(endpoint, 80, "unknown");
        var host = SafeHost(uri);
        var port = SafePort(uri);
        var failureKind =
            TransientConnectionRecoveryPolicy.DescribeFailureKind(exception);
        // Walks the inner-exception chain outermost first, e.g. an HttpRequestException wrapping a
        // SocketException gives "HttpRequestException>SocketException"; repeats collapse and at
        // most five names are kept.
        var exceptionNames = string.Join(
            ">",
            ExceptionChain(exception).Select(
                    current => current.GetType().Name)
                .Distinct(StringComparer.Ordinal)
                .Take(5));
        // Collects socket error codes from anywhere in the chain; an empty result is logged as
        // "none" through SafeToken's fallback.
        var socketErrors = string.Join(
            ",",
            ExceptionChain(exception)
                .OfType<SocketException>()
                .Select(socket => socket.SocketErrorCode.ToString())
                .Distinct(StringComparer.Ordinal)
                .Take(5));
        var networkAvailable = NetworkAvailable();

        FileLogger.Info(
            "Connection diagnostic failure. " +
            $"Diagnostic={diagnosticId}; Endpoint={endpoint}; " +
            $"Host={host}; Port={port}; Attempt={attempt}/{maximumAttempts}; " +
            $"FailureKind={failureKind}; Exceptions={SafeToken(exceptionNames, 160)}; " +
            $"SocketErrors={SafeToken(socketErrors, 120, "none")}; " +
            $"NetworkAvailable={networkAvailable}");

        // Only the first attempt of a retry sequence may start a probe, so retries of the same
        // failure do not request more; StartProbe may still skip it.
        if (attempt == 1)
            StartProbe(diagnosticId, host, port);
    }

    /// <summary>
    /// Records the final result of a retry sequence: logged at Info when recovered, Warning
    /// otherwise, then queued for DrainCompleted.
    /// </summary>
    public static void Complete(
        string diagnosticId,
        string endpoint,
        Uri uri,
        string outcome,
        int attempts,
        long elapsedMilliseconds,
        IEnumerable<string> failureKinds)
    {
        // A blank id means no diagnostic was begun, so nothing is logged or queued.
        if (string.IsNullOrWhiteSpace(diagnosticId))
            return;

        var completion = new ConnectionDiagnosticCompletion(
            SafeToken(diagnosticId, 24, "unknown"),
            SafeToken(endpoint, 80, "unknown"),
            SafeHost(uri),
            string.Equals(outcome, "recovered", StringComparison.OrdinalIgnoreCase)
                ? "recovered"
                : "exhausted",
            Math.Max(1, attempts),
            Math.Max(1, elapsedMilliseconds),
            SafeToken(
                string.Join(",", failureKinds.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct()),
                160));

        if (completion.Outcome == "recovered")
            FileLogger.Info(
                $"Connection diagnostic outcome. {completion.TelemetryMessage}; " +
                $"ElapsedMs={completion.ElapsedMilliseconds}");
        else
            FileLogger.Warning(
                $"Connection diagnostic outcome. {completion.TelemetryMessage}; " +
                $"ElapsedMs={completion.ElapsedMilliseconds}");

        Completions.Enqueue(completion);
        // Enqueue first, then trim: with 51 items the single oldest record is dropped; the loop
        // keeps dequeuing until it sees fifty or fewer.
        while (Completions.Count > MaximumPendingCompletions &&
               Completions.TryDequeue(out _))
        {
        }
    }

    public static IReadOnlyList<ConnectionDiagnosticCompletion> DrainCompleted(
        int maximum = 8)
    {
        // Clamped to 1..50, so zero or a negative value still returns up to one item and a request
        // for 100 returns at most fifty.
        maximum = Math.Clamp(maximum, 1, MaximumPendingCompletions);
        var drained = new List<ConnectionDiagnosticCompletion>(maximum);
        // Stops early when the queue runs dry, so the list can be shorter than maximum or empty.
        while (drained.Count < maximum && Completions.TryDequeue(out var completion))
            drained.Add(completion);
        return drained;
    }

    public static IReadOnlyList<ConnectionDiagnosticProbe> DrainProbeResults(
        int maximum = 8)
    {
        maximum = Math.Clamp(maximum, 1, MaximumPendingCompletions);
        var drained = new List<ConnectionDiagnosticProbe>(maximum);
        // Same clamping and early stop as DrainCompleted, over the probe result queue.
        while (drained.Count < maximum && ProbeResults.TryDequeue(out var result))
            drained.Add(result);
        return drained;
    }

    /// <summary>
    /// Classifies one probe into a label; the checks run in priority order and the first match
    /// wins.
    /// </summary>
    public static string AssessProbe(
        bool networkAvailable,
        string dnsOutcome,
        string syviDexTransport,
        string cloudflareRoute,
        string googleRoute)
    {
        // Either independent route counts as reachable when its string starts with "tcp-ok", the
        // prefix ProbeIndependentAddressAsync returns on success.
        var externalReachable =
            cloudflareRoute.StartsWith("tcp-ok", StringComparison.Ordinal) ||
            googleRoute.StartsWith("tcp-ok", StringComparison.Ordinal);
        var externalUnavailable =
            !cloudflareRoute.StartsWith("tcp-ok", StringComparison.Ordinal) &&
            !googleRoute.StartsWith("tcp-ok", StringComparison.Ordinal);
        // Contains rather than StartsWith because per-address results are joined with "|", so any
        // one address completing TCP and TLS counts; "tcp-ok/tls-..." does not match.
        var syviDexReachable =
            syviDexTransport.Contains("tcp+tls-ok", StringComparison.Ordinal);

        // The failure is blamed on the local link only when the OS reports no network and nothing
        // connected at all.
        if (!networkAvailable && !externalReachable && !syviDexReachable)
            return "local_link_unavailable";

        // Example: network up, DNS "failed:timeout" and one independent route "tcp-ok(15ms)" give
        // "syvidex_dns_failed_other_route_worked"; with both routes failing the result is
        // "dns_failed_other_routes_unavailable".
        if (dnsOutcome.StartsWith("failed:", StringComparison.Ordinal) ||
            dnsOutcome == "no-addresses")
            return externalReachable
                ? "syvidex_dns_failed_other_route_worked"
                : "dns_failed_other_routes_unavailable";

        // DNS worked and the target completed TCP and TLS, so the earlier failure had cleared by
        // the time the probe ran.
        if (syviDexReachable)
            return "syvidex_recovered_before_probe";

        // Target resolved but its TCP or TLS step failed while an independent route connected.
        if (externalReachable)
            return "syvidex_path_failed_other_route_worked";

        return externalUnavailable
            ? "multiple_routes_unavailable"
            : "inconclusive";
    }

    /// <summary>
    /// Returns without probing for "unknown" or ".test" hosts or while throttled, and never blocks
    /// or throws to the caller.
    /// </summary>
    private static void StartProbe(string diagnosticId, string host, int port)
    {
        if (host == "unknown" ||
            host.EndsWith(".test", StringComparison.OrdinalIgnoreCase))
            return;

        // Two concurrent first-attempt failures cannot both pass this check and start probes.
        lock (ProbeGate)
        {
            var now = DateTimeOffset.UtcNow;
            if (probeRunning || now - lastProbeAtUtc < ProbeThrottle)
            {
                FileLogger.Info(
                    "Connection diagnostic probe throttled. " +
                    $"Diagnostic={diagnosticId}; Host={host}; " +
                    $"ThrottleSeconds={(int)ProbeThrottle.TotalSeconds}");
                return;
            }
            probeRunning = true;
            // Stamped at start: a probe begun at t=0 blocks new ones until t=30s even if it
            // finished at t=5s.
            lastProbeAtUtc = now;
        }

        // The task is discarded; exceptions are caught and logged inside it, and probeRunning is
        // reset in finally so a failed probe cannot block later ones.
        _ = Task.Run(async () =>
        {
            try
            {
                await ProbeAsync(diagnosticId, host, port).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                FileLogger.Info(
                    "Connection diagnostic probe could not complete. " +
                    $"Diagnostic={diagnosticId}; Host={host}; " +
                    $"Reason={exception.GetType().Name}");
            }
            finally
            {
                lock (ProbeGate) probeRunning = false;
            }
        });
    }

    /// <summary>
    /// Gathers local network state, resolves and probes the target, compares it with two
    /// independent routes, then logs and queues one ConnectionDiagnosticProbe.
    /// </summary>
    private static async Task ProbeAsync(string diagnosticId, string host, int port)
    {
        var timer = Stopwatch.StartNew();
        var networkAvailable = NetworkAvailable();
        var interfaces = CaptureInterfaceSnapshot();
        // Independent probes start before DNS so they run alongside DNS and the target probes,
        // keeping total time near the slowest path rather than the sum.
        var cloudflareTask = ProbeIndependentAddressAsync(IPAddress.Parse("1.1.1.1"));
        var googleTask = ProbeIndependentAddressAsync(IPAddress.Parse("8.8.8.8"));
        string dnsOutcome;
        IPAddress[] addresses;
        try
        {
            using var dnsTimeout = new CancellationTokenSource(DnsProbeTimeout);
            // Resolution is cancelled after two seconds; loopback results are removed, then
            // duplicates, then only two kept, so three returned addresses yield two probes.
            addresses = (await Dns.GetHostAddressesAsync(host, dnsTimeout.Token)
                    .ConfigureAwait(false))
                .Where(address => !IPAddress.IsLoopback(address))
                .Distinct()
                .Take(MaximumAddresses)
                .ToArray();
            dnsOutcome = addresses.Length == 0
                ? "no-addresses"
                : string.Join(",", addresses.Select(address => address.ToString()));
        }
        catch (Exception exception)
        {
            // On any DNS error the target is not probed and the outcome becomes "failed:" plus the
            // ProbeFailure label, e.g. "failed:timeout".
            addresses = [];
            dnsOutcome = "failed:" + ProbeFailure(exception);
        }

        var probes = new List<string>();
        // Addresses are probed one after another, so two unreachable addresses can spend about
        // four seconds in TCP timeouts.
        foreach (var address in addresses)
            probes.Add(await ProbeAddressAsync(host, address, port).ConfigureAwait(false));
        var cloudflareRoute = await cloudflareTask.ConfigureAwait(false);
        var googleRoute = await googleTask.ConfigureAwait(false);
        // "not-attempted" when DNS failed or returned nothing, so AssessProbe finds no
        // "tcp+tls-ok" marker.
        var syviDexTransport = probes.Count == 0
            ? "not-attempted"
            : string.Join("|", probes);
        var assessment = AssessProbe(
            networkAvailable,
            dnsOutcome,
            syviDexTransport,
            cloudflareRoute,
            googleRoute);
        timer.Stop();
        FileLogger.Info(
            "Connection diagnostic probe. " +
            $"Diagnostic={diagnosticId}; Host={host}; Port={port}; " +
            $"NetworkAvailable={networkAvailable}; DNS={dnsOutcome}; " +
            $"Transport={syviDexTransport}; Cloudflare443={cloudflareRoute}; " +
            $"Google443={googleRoute}; Assessment={assessment}; " +
            $"Interfaces={interfaces}; ProbeElapsedMs={Math.Max(1, timer.ElapsedMilliseconds)}");
        ProbeResults.Enqueue(new ConnectionDiagnosticProbe(
            diagnosticId,
            host,
            networkAvailable,
            dnsOutcome,
            syviDexTransport,
            cloudflareRoute,
            googleRoute,
            interfaces,
            assessment,
            Math.Max(1, timer.ElapsedMilliseconds)));
        // Same oldest-first trim as Completions, capped at fifty.
        while (ProbeResults.Count > MaximumPendingCompletions &&
               ProbeResults.TryDequeue(out _))
        {
        }
    }

    /// <summary>
    /// Checks plain TCP reachability on port 443 with no TLS, returning "tcp-ok(Nms)" or, for
    /// example, "tcp-timeout(2000ms)".
    /// </summary>
    private static async Task<string> ProbeIndependentAddressAsync(IPAddress address)
    {
        var timer = Stopwatch.StartNew();
        try
        {
            using var client = new TcpClient(address.AddressFamily);
            using var tcpTimeout = new CancellationTokenSource(TcpProbeTimeout);
            await client.ConnectAsync(address, 443, tcpTimeout.Token)
                .ConfigureAwait(false);
            // Elapsed time is floored at 1 so a sub-millisecond connect reads "1ms", not "0ms".
            return $"tcp-ok({Math.Max(1, timer.ElapsedMilliseconds)}ms)";
        }
        catch (Exception exception)
        {
            return $"tcp-{ProbeFailure(exception)}({Math.Max(1, timer.ElapsedMilliseconds)}ms)";
        }
    }

    /// <summary>
    /// Returns one address-prefixed label for how far the connection got: TCP failed, TCP ok with
    /// TLS failed, or both ok.
    /// </summary>
    private static async Task<string> ProbeAddressAsync(
        string host,
        IPAddress address,
        int port)
    {
        var timer = Stopwatch.StartNew();
        // Declared outside the try so the client is disposed on every return path, including the
        // inner TLS catch.
        using var client = new TcpClient(address.AddressFamily);
        try
        {
            using var tcpTimeout = new CancellationTokenSource(TcpProbeTimeout);
            await client.ConnectAsync(address, port, tcpTimeout.Token)
                .ConfigureAwait(false);
            // Endpoints are read right after connect so a TLS-failure label can still report them.
            var local = client.Client.LocalEndPoint?.ToString() ?? "unknown";
            var remote = client.Client.RemoteEndPoint?.ToString() ?? $"{address}:{port}";
            // Separates TLS failures from TCP ones: a handshake error yields
            // "tcp-ok/tls-handshake(...)", which AssessProbe does not count as reachable.
            try
            {
                // leaveInnerStreamOpen is false, so disposing the SslStream also closes the
                // network stream.
                var tls = new SslStream(client.GetStream(), false);
                await using (tls.ConfigureAwait(false))
                {
                    using var tlsTimeout = new CancellationTokenSource(TlsProbeTimeout);
                    // A secure diagnostic must verify the endpoint identity.
                    await tls.AuthenticateAsClientAsync(
                        new SslClientAuthenticationOptions
                        {
                            TargetHost = host,
                            EnabledSslProtocols = SslProtocols.None
                        },
                        tlsTimeout.Token).ConfigureAwait(false);
                    timer.Stop();
                    // SslProtocols.None leaves the version choice to the operating system;
                    // tls.SslProtocol reports the one actually negotiated.
                    return $"{address}=tcp+tls-ok({tls.SslProtocol},local={local},remote={remote},{Math.Max(1, timer.ElapsedMilliseconds)}ms)";
                }
            }
            catch (Exception exception)
            {
                timer.Stop();
                return $"{address}=tcp-ok/tls-{ProbeFailure(exception)}(local={local},remote={remote},{Math.Max(1, timer.ElapsedMilliseconds)}ms)";
            }
        }
        catch (Exception exception)
        {
            timer.Stop();
            return $"{address}=tcp-{ProbeFailure(exception)}({Math.Max(1, timer.ElapsedMilliseconds)}ms)";
        }
    }

    /// <summary>
    /// Builds a one-line summary of up to four active interfaces, skipping loopback and tunnel
    /// types.
    /// </summary>
    private static string CaptureInterfaceSnapshot()
    {
        try
        {
            var values = new List<string>();
            foreach (var item in NetworkInterface.GetAllNetworkInterfaces()
                         .Where(item => item.OperationalStatus == OperationalStatus.Up)
                         .Where(item =>
                             item.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                             item.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                         .Take(4))
            {
                try
                {
                    var properties = item.GetIPProperties();
                    // Keeps IPv4 and non-link-local IPv6 unicast addresses, at most three per
                    // interface.
                    var local = properties.UnicastAddresses
                        .Select(entry => entry.Address)
                        .Where(address =>
                            address.AddressFamily == AddressFamily.InterNetwork ||
                            (address.AddressFamily == AddressFamily.InterNetworkV6 &&
                             !address.IsIPv6LinkLocal))
                        .Take(3)
                        .Select(address => address.ToString());
                    // Unspecified gateway entries (IPAddress.Any or IPv6Any) are skipped; at most
                    // two remain.
                    var gateways = properties.GatewayAddresses
                        .Select(entry => entry.Address)
                        .Where(address =>
                            !address.Equals(IPAddress.Any) &&
                            !address.Equals(IPAddress.IPv6Any))
                        .Take(2)
                        .Select(address => address.ToString());
                    var dns = properties.DnsAddresses
                        .Take(3)
                        .Select(address => address.ToString());
                    // Speed is in bits per second, so 1_000_000_000 becomes "1000Mbps"; Math.Max
                    // turns a negative reported speed into 0.
                    values.Add($"{item.NetworkInterfaceType}/up/{Math.Max(0, item.Speed / 1_000_000)}Mbps" +
                               $"[local={JoinOrNone(local)};gateway={JoinOrNone(gateways)};dns={JoinOrNone(dns)}]");
                }
                catch
                {
                    // One interface failing to report properties adds a placeholder instead of
                    // aborting the snapshot.
                    values.Add($"{item.NetworkInterfaceType}/up[details=unavailable]");
                }
            }
            // "none-up" when no qualifying interface is up; otherwise the joined text is cleaned
            // and cut to 900 characters.
            return values.Count == 0
                ? "none-up"
                : SafeToken(string.Join("|", values), 900, "unavailable");
        }
        catch
        {
            return "unavailable";
        }
    }

    /// <summary>
    /// Reports false rather than throwing when the platform query fails, which AssessProbe reads as
    /// no local network.
    /// </summary>
    private static bool NetworkAvailable()
    {
        try
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Order matters: cancellation from the timeout tokens must read as "timeout" before any socket
    /// code in the chain is inspected.
    /// </summary>
    private static string ProbeFailure(Exception exception)
    {
        if (exception is OperationCanceledException)
            return "timeout";
        var socket = ExceptionChain(exception).OfType<SocketException>().FirstOrDefault();
        // The first SocketException anywhere in the chain wins, e.g. SocketError.ConnectionRefused
        // becomes "connectionrefused".
        if (socket is not null)
            return socket.SocketErrorCode.ToString().ToLowerInvariant();
        if (exception is AuthenticationException)
            return "handshake";
        // Fallback is the lowercased type name, e.g. an IOException gives "ioexception".
        return SafeToken(exception.GetType().Name, 60, "failed").ToLowerInvariant();
    }

    /// <summary>
    /// DnsSafeHost throws for relative URIs, which the catch turns into "unknown"; 253 is the
    /// longest DNS name.
    /// </summary>
    private static string SafeHost(Uri? uri)
    {
        try
        {
            return uri is null || string.IsNullOrWhiteSpace(uri.DnsSafeHost)
                ? "unknown"
                : SafeToken(uri.DnsSafeHost, 253, "unknown");
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// Port is -1 when the scheme has no default port; that, a null URI or an exception all fall
    /// back to 443.
    /// </summary>
    private static int SafePort(Uri? uri)
    {
        try
        {
            return uri?.Port is >= 1 and <= 65535 ? uri.Port : 443;
        }
        catch
        {
            return 443;
        }
    }

    /// <summary>
    /// Trims, keeps letters, digits and a fixed punctuation set, then truncates; " Timed Out! "
    /// becomes "TimedOut", and blank or fully stripped input returns fallback.
    /// </summary>
    private static string SafeToken(
        string? value,
        int maximumLength,
        string fallback = "unknown")
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        var cleaned = new string(value.Trim()
            .Where(character =>
                char.IsLetterOrDigit(character) ||
                character is '-' or '_' or '.' or ':' or '/' or '[' or ']' or '+' or '=' or ',' or '>' or '|')
            .Take(maximumLength)
            .ToArray());
        return cleaned.Length == 0 ? fallback : cleaned;
    }

    /// <summary>
    /// Blank entries are dropped, so an interface with nothing to list shows "none".
    /// </summary>
    private static string JoinOrNone(IEnumerable<string> values)
    {
        var safe = values.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
        return safe.Length == 0 ? "none" : string.Join(",", safe);
    }

    /// <summary>
    /// Lazily yields the exception and each InnerException in turn, outermost first; null yields
    /// nothing.
    /// </summary>
    private static IEnumerable<Exception> ExceptionChain(Exception? exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
            yield return current;
    }
}
