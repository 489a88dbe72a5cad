/*
 * These tests check that AppSettings survives a save and load, lists included, and that an
 * unreadable settings.json loads as defaults. Each test instance points XDG_CONFIG_HOME at its own
 * temp folder, so files from other tests are not seen. EnvCollection makes every class in the env
 * collection run one at a time, because environment variables are shared by the whole process.
 */
using SttApp.Core;

namespace SttApp.Core.Tests;

/// <summary>Tests that set environment variables run in this one collection, never at once.</summary>
[CollectionDefinition("env", DisableParallelization = true)]
public sealed class EnvCollection { }

[Collection("env")]
public sealed class AppSettingsTests
{
    private readonly string _appData = Directory.CreateTempSubdirectory().FullName;

    // On Linux the AppData folder follows XDG_CONFIG_HOME.
    public AppSettingsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);

    [Fact]
    public void SavedSettingsLoadWithTheirValues()
    {
        var settings = new AppSettings { Mode = DictationMode.WakePhrase, MicDeviceName = "USB mic" };
        settings.Replacements.Add(new TextReplacement { Trigger = "brb", Replacement = "be right back" });
        settings.AppShortcuts.Add(new AppShortcut { Name = "docs", Path = "https://example.org", IsUrl = true });
        settings.Save();

        var loaded = AppSettings.Load();

        Assert.Equal(DictationMode.WakePhrase, loaded.Mode);
        Assert.Equal("USB mic", loaded.MicDeviceName);
        Assert.Equal("be right back", Assert.Single(loaded.Replacements).Replacement);
        var shortcut = Assert.Single(loaded.AppShortcuts);
        // TypeLabel reads URL because IsUrl was set.
        Assert.Equal(("docs", "https://example.org", "URL"), (shortcut.Name, shortcut.Path, shortcut.TypeLabel));
    }

    [Fact]
    public void SettingsFileThatIsNotJsonLoadsAsDefaults()
    {
        new AppSettings { Language = "de" }.Save();
        // The test searches for the file because the folder that AppSettings uses under the temp
        // root is not fixed here.
        var file = Directory.GetFiles(_appData, "settings.json", SearchOption.AllDirectories).Single();
        File.WriteAllText(file, "{ not json");

        var loaded = AppSettings.Load();

        // The Language de that was saved is lost with the broken file, so the default en comes
        // back.
        Assert.Equal("en", loaded.Language);
        Assert.Equal(DictationMode.PushToTalk, loaded.Mode);
    }
}
