/*
 * Three payment progress stages, valued 0 to 2; Connecting is the default.
 */
using System.Net.Http.Headers;
using System.IO.Pipes;

namespace MelreVo;

public enum TerminalPaymentProgressStage
{
    Connecting,
    WaitingForCustomer,
    ConfirmingStatus
}
