/*
 * Request and acknowledgement records for a local environment switch; the acknowledgement echoes
 * the command id, nonce and target.
 */
namespace MelreVo;

internal sealed record LocalEnvironmentSwitchRequest(
    long CommandId,
    string Nonce,
    string TargetEnvironment,
    string TargetVersion,
    string RequestedAt,
    string ExpiresAt);

internal sealed record LocalEnvironmentSwitchAcknowledgement(
    long CommandId,
    string Nonce,
    string TargetEnvironment,
    bool SafeToRestart,
    string AcknowledgedAt);
