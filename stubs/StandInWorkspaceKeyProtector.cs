// Stand-in for the Windows key protection (DPAPI) of the local workspace key, used by the tests,
// which run where DPAPI does not exist. It seals with AES-GCM under a key the test hands in, so
// bytes sealed under one key fail to open under another, as DPAPI fails for another user.
namespace MelreVo;

public sealed class StandInWorkspaceKeyProtector(byte[] key) : ILocalWorkspaceKeyProtector
{
    public byte[] Protect(byte[] data) => LocalSecureStore.Seal(key, data);

    public byte[] Unprotect(byte[] protectedData) => LocalSecureStore.Open(key, protectedData);
}
