/*
 * Records for terminal payment progress updates and for the outcome of a wait, including its
 * timeout flags.
 */
namespace MelreVo;

public sealed record TerminalPaymentProgress(
    TerminalPaymentProgressStage Stage,
    string TerminalName,
    string Message);

public sealed record TerminalPaymentWaitResult(
    TerminalPaymentResult Payment,
    bool TimedOut,
    bool NeedsVerification = false);
