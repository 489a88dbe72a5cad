using SttApp.Core;

namespace SttApp.Core.Tests;

[Collection("env")]
public sealed class BrowsersTests
{
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;

    public BrowsersTests() => Environment.SetEnvironmentVariable("STUB_REGISTRY", Path.Combine(_root, "registry"));

    /// <summary>A StartMenuInternet entry as the registry stand-in reads it; a null name leaves the default value unset.</summary>
    private void Entry(string hive, string key, string? name, string command)
    {
        var folder = Path.Combine(_root, "registry", hive, "SOFTWARE", "Clients", "StartMenuInternet", key);
        Directory.CreateDirectory(Path.Combine(folder, "shell", "open", "command"));
        if (name != null) File.WriteAllText(Path.Combine(folder, "@"), name);
        File.WriteAllText(Path.Combine(folder, "shell", "open", "command", "@"), command);
    }

    private string Exe(string name)
    {
        var path = Path.Combine(_root, name);
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void ListsInstalledBrowsersMachineWideFirst()
    {
        var browser = Exe("browser");
        Entry("HKEY_LOCAL_MACHINE", "Browser", "The Browser", $"\"{browser}\"");
        Entry("HKEY_LOCAL_MACHINE", "WithArgs", "With Args", $"\"{Exe("other")}\" --profile x");
        Entry("HKEY_LOCAL_MACHINE", "Gone", "Gone", Path.Combine(_root, "missing"));
        Entry("HKEY_CURRENT_USER", "SameInOtherCase", "Duplicate", $"\"{Exe("BROWSER")}\"");
        Entry("HKEY_CURRENT_USER", "Unnamed", null, Exe("third"));

        // Gone is dropped because its file is missing, and SameInOtherCase is dropped because its
        // path matches the first browser's except for case. Unnamed takes its key name because it
        // has no default value, and it comes after the machine-wide entry.
        Assert.Equal([new BrowserInfo("The Browser", browser), new BrowserInfo("Unnamed", Path.Combine(_root, "third"))],
            Browsers.Installed());
    }
}
