using System.Text.Json;
using AlriVio.Agent.Common;

namespace AlriVio.Agent.Tray.Util;

/// <summary>
/// Per-user tray preferences (for example the restore wizard's last mode), kept as a flat JSON
/// object in tray-prefs.json under <see cref="Constants.UserDataDir"/>. A missing or unreadable
/// file reads as no preferences.
/// </summary>
public static class TrayPrefs
{
    private static string PrefsPath => Path.Combine(Constants.UserDataDir, "tray-prefs.json");

    public static string? Get(string key) => Load().GetValueOrDefault(key);

    public static void Set(string key, string value)
    {
        var prefs = Load();
        prefs[key] = value;
        try
        {
            Directory.CreateDirectory(Constants.UserDataDir);
            File.WriteAllText(PrefsPath, JsonSerializer.Serialize(prefs));
        }
        catch (Exception ex) { Logger.Instance.Error("TrayPrefs save: " + ex.Message); }
    }

    private static Dictionary<string, string> Load()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PrefsPath)) ?? new(); }
        catch { return new(); }
    }
}
