// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), used by Account on systems
// other than Windows, which have no DPAPI. On Windows the real package is referenced instead.
// It keeps the same calls and round-trips the bytes, masked with a key derived from the user name.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    static byte[] Key(byte[]? entropy)
    {
        var name = Environment.UserName + "|" + (entropy is null ? "" : Convert.ToBase64String(entropy));
        return SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(name));
    }

    static byte[] Mask(byte[] data, byte[]? entropy)
    {
        var key = Key(entropy);
        var outp = new byte[data.Length];
        for (var i = 0; i < data.Length; i++) outp[i] = (byte)(data[i] ^ key[i % key.Length]);
        return outp;
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) => Mask(userData, optionalEntropy);
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) => Mask(encryptedData, optionalEntropy);
}
