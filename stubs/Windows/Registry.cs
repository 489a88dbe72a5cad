// Stand-in for the Windows registry: keys are folders under the folder that STUB_REGISTRY names, with
// HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER at the top; a value is a text file in its key's folder,
// named after the value, "@" for the default value. With STUB_REGISTRY unset there are no keys.
namespace Microsoft.Win32;

public static class Registry
{
    public static RegistryKey LocalMachine => Hive("HKEY_LOCAL_MACHINE");
    public static RegistryKey CurrentUser => Hive("HKEY_CURRENT_USER");

    /// <summary>STUB_REGISTRY is read each time a hive is opened.</summary>
    private static RegistryKey Hive(string name)
    {
        var root = Environment.GetEnvironmentVariable("STUB_REGISTRY");
        return new RegistryKey(string.IsNullOrEmpty(root) ? null : Path.Combine(root, name));
    }
}

public sealed class RegistryKey : IDisposable
{
    private readonly string? _folder;

    internal RegistryKey(string? folder) => _folder = folder;

    /// <summary>A backslash path below this key; null when the key is missing.</summary>
    public RegistryKey? OpenSubKey(string name)
    {
        if (_folder == null) return null;
        var folder = Path.Combine([_folder, .. name.Split('\\')]);
        return Directory.Exists(folder) ? new RegistryKey(folder) : null;
    }

    public string[] GetSubKeyNames() => _folder == null ? [] :
        Directory.GetDirectories(_folder).Select(d => Path.GetFileName(d)).Order(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>A null name asks for the default value.</summary>
    public object? GetValue(string? name)
    {
        var file = _folder == null ? null : Path.Combine(_folder, name ?? "@");
        return File.Exists(file) ? File.ReadAllText(file).TrimEnd('\r', '\n') : null;
    }

    public void Dispose() { }
}
