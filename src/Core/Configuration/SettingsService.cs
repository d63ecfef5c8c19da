using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Metric.Services;

namespace Metric.Core.Configuration;

/// <summary>
/// Loads and saves <see cref="AppSettings"/> as settings.json. <see cref="Current"/> is one object for
/// the app's whole life: edits land on it, and <see cref="Preview"/> asks the app to apply them live.
/// </summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The settings folder; Metric in the user's roaming application data unless given.</summary>
    public string Directory { get; }
    public AppSettings Current { get; }

    /// <summary>Raised by <see cref="Preview"/>, for the app to apply the settings to what runs.</summary>
    public event Action? Previewed;

    private string FilePath => Path.Combine(Directory, "settings.json");

    public SettingsService(string? directory = null)
    {
        Directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Metric");
        Current = Load();
    }

    private AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), s_json) ?? AppSettings.CreateDefault();
        }
        catch (Exception ex)
        {
            Log.Warn($"Settings unreadable, defaults used: {ex.Message}");
        }
        return AppSettings.CreateDefault();
    }

    public void Save()
    {
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Current, s_json));
        }
        catch (Exception ex)
        {
            Log.Error("Settings save failed", ex);
        }
    }

    /// <summary>Applies a change and saves it.</summary>
    public void Update(Action<AppSettings> change)
    {
        change(Current);
        Save();
    }

    public void Preview() => Previewed?.Invoke();
}
