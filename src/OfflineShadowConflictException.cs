namespace MelreVo;

/// <summary>
/// The parameterless constructor fixes the message: the offline copy of a server order already
/// holds different values than the request, so the request is refused rather than merged.
/// </summary>
public sealed class OfflineShadowConflictException()
    : InvalidOperationException(
        "This order was already changed on this workstation with different values. Review the order before saving it again.");
