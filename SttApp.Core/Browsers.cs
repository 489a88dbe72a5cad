/*
 * Lists installed web browsers by reading the StartMenuInternet registry key under the machine
 * hive, then the user hive. Each entry's name is its default value, or the subkey name. Its
 * executable path comes from shell\open\command and is kept only if the file exists and is not
 * already listed.
 */
using System.IO;
using Microsoft.Win32;

namespace SttApp.Core;

public sealed record BrowserInfo(string Name, string Path);

/// <summary>Installed browsers, discovered from the StartMenuInternet registry hive.</summary>
public static class Browsers
{
    public static IReadOnlyList<BrowserInfo> Installed()
    {
        var list = new List<BrowserInfo>();
        // The machine hive is read first, so if both hives list the same executable, the machine
        // entry's name is kept.
        foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            using var key = root.OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet");
            if (key == null) continue;
            foreach (var sub in key.GetSubKeyNames())
            {
                try
                {
                    using var app = key.OpenSubKey(sub);
                    var name = app?.GetValue(null) as string ?? sub;
                    using var cmd = app?.OpenSubKey(@"shell\open\command");
                    var command = cmd?.GetValue(null) as string;
                    if (string.IsNullOrWhiteSpace(command)) continue;
                    // Strips whitespace and outer quotes; "\"C:\b.exe\" --x" becomes C:\b.exe"
                    // --x, which File.Exists rejects.
                    var path = command.Trim().Trim('"');
                    if (!File.Exists(path)) continue;
                    // Duplicates are detected by path, ignoring case.
                    if (list.Any(b => b.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) continue;
                    list.Add(new BrowserInfo(name, path));
                }
                catch { /* skip malformed entries */ }
            }
        }
        return list;
    }
}
