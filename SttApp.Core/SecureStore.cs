using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SttApp.Core;

/// <summary>
/// Each key is a file beside settings.json holding the value's UTF-8 bytes protected with DPAPI
/// for the current user.
/// </summary>
public static class SecureStore
{
    private static string PathOf(string key) =>
        Path.Combine(Path.GetDirectoryName(AppSettings.FilePath)!, key);

    /// <summary>Null when the file is missing or can't be read or unprotected.</summary>
    public static string? Load(string key)
    {
        try
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(PathOf(key)), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return null; }
    }

    public static void Save(string key, string value)
    {
        var path = PathOf(key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    }

    public static void Delete(string key)
    {
        var path = PathOf(key);
        if (File.Exists(path)) File.Delete(path);
    }
}
