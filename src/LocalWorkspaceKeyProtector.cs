using System.Security.Cryptography;

namespace MelreVo;

/// <summary>
/// Protects the key of the local workspace so that only its owner can read it back. Unprotect
/// throws when the protected bytes were made under another key.
/// </summary>
public interface ILocalWorkspaceKeyProtector
{
    byte[] Protect(byte[] data);

    byte[] Unprotect(byte[] protectedData);
}

/// <summary>
/// The Windows data protection of the signed-in user (DPAPI, current-user scope), the protector the
/// store uses when none is handed in. It fails on a machine without DPAPI and for another user.
/// </summary>
public sealed class DpapiWorkspaceKeyProtector : ILocalWorkspaceKeyProtector
{
    public byte[] Protect(byte[] data) =>
        ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] protectedData) =>
        ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
}
