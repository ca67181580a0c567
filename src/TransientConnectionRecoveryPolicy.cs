/*
 * Classifies a failed connection by walking the exception and each of its inner exceptions, for
 * two uses: deciding whether a retry is worthwhile before any request was delivered, and producing
 * a short failure-kind label. Both methods test in a similar order: certificate messages, then DNS
 * errors, then the connect-timeout message, then socket error codes, then TLS handshake messages,
 * so an earlier match wins. MaximumAttempts and DelayBeforeAttempt give a caller the attempt
 * budget and the pause before each later attempt. All matching uses exception types, socket error
 * codes and message text.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;

namespace MelreVo;

/// <summary>
/// Shared, JSON-free helpers for classifying transient connection failures.
/// </summary>
public static class TransientConnectionRecoveryPolicy
{
    /// <summary>
    /// Attempt numbers run from 1 to this value, and DelayBeforeAttempt gives attempt 1 no pause.
    /// </summary>
    public const int MaximumAttempts = 3;

    /// <summary>
    /// Attempt 2 waits 250 ms and attempt 3 waits 750 ms; attempt 1 and any other number, including
    /// 0 or a negative, get TimeSpan.Zero.
    /// </summary>
    public static TimeSpan DelayBeforeAttempt(int attemptNumber) => attemptNumber switch
    {
        2 => TimeSpan.FromMilliseconds(250),
        3 => TimeSpan.FromMilliseconds(750),
        _ => TimeSpan.Zero
    };

    public static bool IsRecoverablePreDeliveryFailure(
        Exception exception,
        bool callerCancellationRequested = false)
    {
        // Cancellation requested by the caller is never treated as recoverable, whatever the
        // exception is.
        if (callerCancellationRequested)
        {
            return false;
        }

        // Materialized once because the chain is scanned several times below.
        var chain = ExceptionChain(exception).ToArray();

        // Certificate validation results remain terminal even when a TLS
        // reset is reported while validating them.
        if (chain.Select(current => current.Message ?? "").Any(IsCertificateFailure))
        {
            return false;
        }

        // DNS failures count as retryable whether they appear as a name-resolution
        // HttpRequestException or as the socket codes HostNotFound, NoData, TryAgain or
        // NoRecovery.
        if (chain.OfType<HttpRequestException>().Any(request =>
                request.HttpRequestError == HttpRequestError.NameResolutionError) ||
            chain.OfType<SocketException>().Any(socket =>
                socket.SocketErrorCode is
                SocketError.HostNotFound or
                SocketError.NoData or
                SocketError.TryAgain or
                SocketError.NoRecovery))
        {
            return true;
        }

        // SocketsHttpHandler wraps the user-visible ConnectTimeout in a
        // TimeoutException. The configured timeout is a bounded transport
        // result; unrelated request timeouts remain outside this helper.
        if (chain.Any(current => current is TimeoutException))
        {
            // Both phrases must appear in the same message; a TimeoutException with other text
            // falls through to the socket checks.
            var messages = chain.Select(current => current.Message ?? "").ToArray();
            if (messages.Any(message =>
                    message.Contains(
                        "configured ConnectTimeout",
                        StringComparison.OrdinalIgnoreCase) &&
                    message.Contains(
                        "connection could not be established",
                        StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        // These codes mean the host was never reached: refused, unreachable, down, or no usable
        // local address.
        if (chain.OfType<SocketException>().Any(socket =>
                socket.SocketErrorCode is
                SocketError.AddressNotAvailable or
                SocketError.NetworkUnreachable or
                SocketError.ConnectionRefused or
                SocketError.HostDown or
                SocketError.HostUnreachable))
        {
            return true;
        }

        var tlsMessages = chain.Select(current => current.Message ?? "").ToArray();
        // A handshake message with no reset, abort or network-reset socket code anywhere in the
        // chain returns false.
        if (tlsMessages.Any(message =>
                message.Contains(
                    "SSL connection could not be established",
                    StringComparison.OrdinalIgnoreCase) ||
                message.Contains(
                    "TLS handshake",
                    StringComparison.OrdinalIgnoreCase)))
        {
            // Only a lost TCP connection during the handshake is recoverable.
            return chain.OfType<SocketException>().Any(socket =>
                socket.SocketErrorCode is
                SocketError.NetworkReset or
                SocketError.ConnectionAborted or
                SocketError.ConnectionReset);
        }

        // Anything else, including OperationCanceledException chains, is reported as not
        // recoverable.
        return false;
    }

    public static string DescribeFailureKind(Exception exception)
    {
        // Unlike the retry check, this returns a label for non-recoverable cases too, such as a
        // certificate failure or NetworkDown.
        var chain = ExceptionChain(exception).ToArray();
        var messages = chain.Select(current => current.Message ?? "").ToArray();

        if (messages.Any(IsCertificateFailure))
        {
            return "certificate_validation";
        }

        if (chain.OfType<HttpRequestException>().Any(request =>
                request.HttpRequestError == HttpRequestError.NameResolutionError) ||
            chain.OfType<SocketException>().Any(socket =>
                socket.SocketErrorCode is
                SocketError.HostNotFound or
                SocketError.NoData or
                SocketError.TryAgain or
                SocketError.NoRecovery))
        {
            return "dns_resolution";
        }

        if (chain.Any(current => current is TimeoutException) &&
            messages.Any(message =>
                message.Contains(
                    "configured ConnectTimeout",
                    StringComparison.OrdinalIgnoreCase) &&
                message.Contains(
                    "connection could not be established",
                    StringComparison.OrdinalIgnoreCase)))
        {
            return "tcp_connect_timeout";
        }

        var socketErrors = chain
            .OfType<SocketException>()
            .Select(socket => socket.SocketErrorCode)
            .ToArray();
        // Only the first socket exception in the chain decides the labels below; with none,
        // FirstOrDefault yields SocketError.Success.
        var firstSocketError = socketErrors.FirstOrDefault();
        if (firstSocketError == SocketError.ConnectionRefused)
        {
            return "tcp_connection_refused";
        }
        // This check comes before the TLS check, so a NetworkReset during a handshake is labelled
        // network_unreachable instead of tls_handshake_reset.
        if (firstSocketError is
            SocketError.NetworkUnreachable or
            SocketError.NetworkDown or
            SocketError.NetworkReset)
        {
            return "network_unreachable";
        }
        if (firstSocketError is SocketError.HostUnreachable or SocketError.HostDown)
        {
            return "host_unreachable";
        }
        if (firstSocketError == SocketError.AddressNotAvailable)
        {
            return "local_address_unavailable";
        }

        if (messages.Any(message =>
                message.Contains(
                    "SSL connection could not be established",
                    StringComparison.OrdinalIgnoreCase) ||
                message.Contains(
                    "TLS handshake",
                    StringComparison.OrdinalIgnoreCase)))
        {
            // ConnectionReset or ConnectionAborted as the first socket code gives
            // tls_handshake_reset; no socket exception, or any other code, gives
            // tls_handshake_failure.
            return firstSocketError is
                SocketError.NetworkReset or
                SocketError.ConnectionAborted or
                SocketError.ConnectionReset
                    ? "tls_handshake_reset"
                    : "tls_handshake_failure";
        }

        // Reached only when no earlier label applied; it covers cancellations and request timeouts
        // that surface as OperationCanceledException.
        if (chain.Any(current => current is OperationCanceledException))
        {
            return "request_cancelled_or_timeout";
        }

        // Falls back to the enum name, so SocketError.TimedOut becomes socket_timedout; with no
        // socket exception the label is other_transport_failure.
        return firstSocketError == SocketError.Success
            ? "other_transport_failure"
            : $"socket_{firstSocketError.ToString().ToLowerInvariant()}";
    }

    /// <summary>
    /// Case-insensitive substring tests, so a message such as "The remote certificate is invalid"
    /// matches on "certificate".
    /// </summary>
    private static bool IsCertificateFailure(string message) =>
        message.Contains("certificate", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("certification", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("revocation", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("name mismatch", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Yields the exception itself first and then each InnerException until null; an
    /// AggregateException contributes only its first inner exception.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Exception> ExceptionChain(
        Exception exception)
    {
        Exception? current = exception;
        while (current is not null)
        {
            yield return current;
            current = current.InnerException;
        }
    }
}
