namespace Common.Core.Interfaces;

/// <summary>Encrypts and decrypts blobs before they are persisted to storage.</summary>
public interface IDataProtector
{
    /// <summary>
    /// Output must round-trip through Unprotect; LicenseManager stores it Base64-encoded as text.
    /// </summary>
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] ciphertext);
}
