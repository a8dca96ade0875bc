using System.Text.Json;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace AlriVio.Agent.Tray.I18n;

/// <summary>
/// UI strings, read once from the en.json resource shipped in the tray assembly. An unknown key
/// returns the key itself from Get and leaves a control's own text in place in Apply.
/// </summary>
public static class T
{
    private const string TagPrefix = "i18n:";

    private static readonly Dictionary<string, string> Strings = Load();

    private static Dictionary<string, string> Load()
    {
        using var stream = typeof(T).Assembly.GetManifestResourceStream("AlriVio.Agent.Tray.I18n.en.json");
        return stream is null ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }

    public static string Get(string key) => Strings.TryGetValue(key, out var text) ? text : key;

    /// <summary>Replaces each {name} in the text with its value.</summary>
    public static string Get(string key, params (string name, string value)[] args)
    {
        var text = Get(key);
        foreach (var (name, value) in args)
            text = text.Replace("{" + name + "}", value);
        return text;
    }

    /// <summary>
    /// Sets the text of every control under root whose Tag is "i18n:&lt;key&gt;": a TextBlock's
    /// Text, a TextBox's Watermark, or a ContentControl's string Content.
    /// </summary>
    public static void Apply(Control root)
    {
        foreach (var control in root.GetSelfAndLogicalDescendants().OfType<Control>())
        {
            if (control.Tag is not string tag || !tag.StartsWith(TagPrefix)) continue;
            if (!Strings.TryGetValue(tag[TagPrefix.Length..], out var text)) continue;
            switch (control)
            {
                case TextBlock tb: tb.Text = text; break;
                case TextBox box: box.Watermark = text; break;
                case ContentControl cc when cc.Content is string or null: cc.Content = text; break;
            }
        }
    }
}
