namespace MelreVo;

/// <summary>
/// How the API client currently reaches the server. Degraded means requests fail or were just
/// restored, and Offline that the client works from the encrypted local store.
/// </summary>
public enum NativeConnectionState
{
    Online,
    Degraded,
    Offline
}
