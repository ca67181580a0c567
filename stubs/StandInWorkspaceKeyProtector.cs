// Stand-in for the Windows key protection (DPAPI) of the local workspace key, used by the tests,
// which run where DPAPI does not exist. It seals with AES-GCM under a key the test hands in, so
// bytes sealed under one key fail to open under another, as DPAPI fails for another user.
using System.Security.Cryptography;

namespace MelreVo;

public sealed class StandInWorkspaceKeyProtector(byte[] key) : ILocalWorkspaceKeyProtector
{
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    public byte[] Protect(byte[] data)
    {
        var output = new byte[NonceBytes + TagBytes + data.Length];
        RandomNumberGenerator.Fill(output.AsSpan(0, NonceBytes));
        using var aes = new AesGcm(key, TagBytes);
        aes.Encrypt(output.AsSpan(0, NonceBytes), data, output.AsSpan(NonceBytes + TagBytes), output.AsSpan(NonceBytes, TagBytes));
        return output;
    }

    public byte[] Unprotect(byte[] protectedData)
    {
        if (protectedData.Length < NonceBytes + TagBytes)
        {
            throw new CryptographicException("The protected data is too short.");
        }
        var plain = new byte[protectedData.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(key, TagBytes);
        aes.Decrypt(
            protectedData.AsSpan(0, NonceBytes),
            protectedData.AsSpan(NonceBytes + TagBytes),
            protectedData.AsSpan(NonceBytes, TagBytes),
            plain);
        return plain;
    }
}
