/*
 * Holds user preferences as indented JSON in settings.json under the user's application-data
 * folder. Current is loaded once, on first use of the type, and changes reach disk only when Save
 * is called.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BuildingSketcher2.Core;

public class AppSettings
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BuildingSketcher2", "settings.json");

    public static AppSettings Current { get; private set; } = Load();

    [JsonPropertyName("formSizeTwoPoint")]
    public bool FormSizeTwoPoint { get; set; }

    [JsonPropertyName("hasShownWelcome")]
    public bool HasShownWelcome { get; set; }

    [JsonPropertyName("saveCount")]
    public int SaveCount { get; set; }

    [JsonPropertyName("checkForUpdates")]
    public bool CheckForUpdates { get; set; } = true;

    [JsonPropertyName("language")]
    public string? Language { get; set; }

    /// <summary>Where the update check asks for the newest release; absent, the built-in address.</summary>
    [JsonPropertyName("updateUrl")]
    public string? UpdateUrl { get; set; }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or one holding JSON null, falls back to defaults.
    /// </summary>
    private static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }
}
