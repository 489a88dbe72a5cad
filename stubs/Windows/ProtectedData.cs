// Stand-in for DPAPI: it protects nothing, and hands back a copy of the bytes. There is no DPAPI off Windows.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser }

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        (byte[])userData.Clone();

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        (byte[])encryptedData.Clone();
}
