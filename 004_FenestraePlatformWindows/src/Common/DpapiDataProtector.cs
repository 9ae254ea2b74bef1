using System.Security.Cryptography;
using System.Text;
using Common.Core.Interfaces;

namespace Common.Platform.Windows;

/// <summary>
/// Windows data protection (DPAPI) for the current user, with the purpose string as extra
/// entropy, so only the same user and purpose can unprotect the blob.
/// </summary>
public sealed class DpapiDataProtector : IDataProtector
{
    private readonly byte[] _entropy;

    public DpapiDataProtector(string purpose)
    {
        _entropy = Encoding.UTF8.GetBytes(purpose);
    }

    public byte[] Protect(byte[] plaintext) =>
        ProtectedData.Protect(plaintext, _entropy, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] ciphertext) =>
        ProtectedData.Unprotect(ciphertext, _entropy, DataProtectionScope.CurrentUser);
}
