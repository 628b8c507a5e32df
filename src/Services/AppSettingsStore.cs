/*
 * Stores app settings as indented JSON in a per-user local folder and hands out a per-instance
 * data folder under the same root. Load gives the caller a settings object in every case, falling
 * back to defaults when the file is missing, unreadable or not valid JSON. Save rewrites the whole
 * file each time.
 */
using System.IO;
using System.Text.Json;

namespace SoltaDor.Services;

/// <summary>
/// Keeps settings.json under LocalApplicationData\SoltaDor; creating the folder in the constructor
/// lets Save write without checking for it.
/// </summary>
public sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _settingsPath;

    public AppSettingsStore()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SoltaDor");
        Directory.CreateDirectory(folder);
        _settingsPath = Path.Combine(folder, "settings.json");
    }

    public AppSettings Load()
    {
        if (!File.Exists(_settingsPath))
        {
            return new AppSettings();
        }

        try
        {
            var raw = File.ReadAllText(_settingsPath);
            // Deserialize returns null for a JSON literal null, so that case also yields defaults.
            return JsonSerializer.Deserialize<AppSettings>(raw, JsonOptions) ?? new AppSettings();
        }
        catch
        {
            // Any read or parse failure is swallowed, so a corrupt file is simply overwritten by
            // the next Save.
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        var raw = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(_settingsPath, raw);
    }

    /// <summary>
    /// Creates instances\&lt;name&gt; under the SoltaDor folder on every call, so the returned path
    /// always exists. The name is joined exactly as given.
    /// </summary>
    public string GetUserDataFolder(string instanceName)
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SoltaDor",
            "instances",
            instanceName);
        Directory.CreateDirectory(folder);
        return folder;
    }
}

public sealed class AppSettings
{
    public string? LastInstanceInput { get; set; }

    /// <summary>
    /// Starts empty rather than null, and JSON that lacks the property keeps this empty list.
    /// </summary>
    public List<string> RecentInstances { get; set; } = [];
}
