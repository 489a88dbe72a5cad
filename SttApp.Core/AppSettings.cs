/*
 * Holds user preferences as one object stored as indented JSON under the roaming application-data
 * folder. Load gives defaults when the file is missing, unreadable or deserializes to null, and
 * property initializers fill any keys the file lacks. Save writes the whole object back and
 * creates the folder first.
 */
using System.IO;
using System.Text.Json;

namespace SttApp.Core;

/// <summary>Persisted to %AppData%\Whispsy\settings.json.</summary>
public sealed class AppSettings
{
    public string ApiBaseUrl { get; set; } = "https://selnotra.example";
    public string Language { get; set; } = "en";
    public DictationMode Mode { get; set; }
    public int PushToTalkVk { get; set; } = 0xA3; // Right Ctrl
    public int ToggleVk { get; set; } = 0x20;     // Space
    /// <summary>
    /// These modifiers combine with ToggleVk, so the default toggle is Ctrl+Alt+Space.
    /// </summary>
    public bool ToggleCtrl { get; set; } = true;
    public bool ToggleAlt { get; set; } = true;
    public bool ToggleShift { get; set; }
    public string WakePhrase { get; set; } = "listen";
    public bool UseKeystrokeInjection { get; set; } = true;
    public bool AutoSpaceBetweenSegments { get; set; } = true;
    public bool PlaySoundWhileRecording { get; set; } = true;
    /// <summary>
    /// Initialized so a file without these keys still yields empty lists.
    /// </summary>
    public List<TextReplacement> Replacements { get; set; } = new();
    public List<AppShortcut> AppShortcuts { get; set; } = new();
    public string? MicDeviceName { get; set; } // null = system default
    public bool StartWithWindows { get; set; }
    public string? PreferredBrowser { get; set; } // null = system default

    /// <summary>
    /// Recomputed on every access and used by both Load and Save.
    /// </summary>
    internal static string FilePath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selnotra", "settings.json");

    /// <summary>
    /// Only Save uses these options, so Load matches JSON keys to property names case-sensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static AppSettings Load()
    {
        try
        {
            // Any I/O or JSON error is swallowed and defaults are returned; the unreadable file
            // stays until the next Save overwrites it.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch { /* corrupt file -> defaults */ }
        return new AppSettings();
    }

    public void Save()
    {
        // FilePath always has a folder part, so GetDirectoryName does not return null here.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOpts));
    }
}

public sealed class TextReplacement
{
    public string Trigger { get; set; } = "";
    public string Replacement { get; set; } = "";
}

public sealed class AppShortcut
{
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    public string Path { get; set; } = "";
    public bool IsUrl { get; set; }
    /// <summary>
    /// The computed, get-only label is written by Save but ignored when Load deserializes.
    /// </summary>
    public string TypeLabel => IsUrl ? "URL" : "APP";
}
