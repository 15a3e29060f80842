/*
 * Reads and writes the overlay settings as camel-cased, indented JSON. Save writes the same JSON
 * to two places: overlay-settings.json under the user's local application data, and a _default.bso
 * preset in the content root's overlay folder. Load reads the local file first, then the preset,
 * and otherwise returns defaults. Both paths create their folders on access, and the preset path
 * reads the desktop settings to find the content root. The prompt font size is normalized on every
 * load and save.
 */
using System;
using System.IO;
using System.Text.Json;

namespace CalvaVan;

public static class OverlaySettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Each access creates the folder if needed, so callers can write to the path straight away.
    /// </summary>
    private static string StorePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaVan");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "overlay-settings.json");
        }
    }

    /// <summary>
    /// The content root comes from the desktop settings and falls back to the default root when it
    /// is blank. The folder structure is created even when this is only used to check for the file.
    /// </summary>
    private static string DefaultPresetPath
    {
        get
        {
            var settings = DesktopSettingsStore.Load();
            var root = string.IsNullOrWhiteSpace(settings.ContentRootFolder)
                ? LorvalixContentFolders.DefaultRoot
                : settings.ContentRootFolder;
            LorvalixContentFolders.EnsureStructure(root);
            return Path.Combine(LorvalixContentFolders.OverlayFolder(root), "_default.bso");
        }
    }

    public static OverlaySettings Load()
    {
        // The preference order is the local store, then the preset, and an empty path when neither
        // exists.
        var path = File.Exists(StorePath) ? StorePath : File.Exists(DefaultPresetPath) ? DefaultPresetPath : "";
        if (string.IsNullOrWhiteSpace(path))
        {
            return new OverlaySettings();
        }

        try
        {
            // A JSON literal null gives defaults, and any read or parse error is caught below and
            // also gives defaults.
            var settings = JsonSerializer.Deserialize<OverlaySettings>(File.ReadAllText(path), JsonOptions) ?? new OverlaySettings();
            settings.NormalizePromptFontSize();
            return settings;
        }
        catch
        {
            return new OverlaySettings();
        }
    }

    public static void Save(OverlaySettings settings)
    {
        // Save has no catch, so write errors reach the caller. If the first write succeeds and the
        // second fails, the two copies differ.
        settings.NormalizePromptFontSize();
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(StorePath, json);
        File.WriteAllText(DefaultPresetPath, json);
    }
}

/// <summary>
/// The serializer's camel-case policy maps these properties to JSON names such as "promptFontSize".
/// </summary>
public sealed class OverlaySettings
{
    public bool Enabled { get; set; }
    public string Mode { get; set; } = "Fractal Bloom";
    public bool OnlyWhilePlaying { get; set; } = true;
    public double Opacity { get; set; } = 0.55;
    public double Scale { get; set; } = 1.0;
    public double Speed { get; set; } = 1.0;
    public bool AudioReactive { get; set; } = true;
    public string Palette { get; set; } = "Lorvalix Pink";
    public string BackgroundImagePath { get; set; } = "";
    public string BackgroundVideoSource { get; set; } = "Single";
    public string BackgroundVideoPath { get; set; } = "";
    public string BackgroundVideoClipFolder { get; set; } = "";
    public bool RandomizeVideoClips { get; set; } = true;
    public double BackgroundVideoVolume { get; set; }
    public string PromptFilePath { get; set; } = "";
    public string PromptColor { get; set; } = "Hot Pink";
    public string PromptFontFamily { get; set; } = "Arial";
    public double PromptFontSize { get; set; } = 8;

    /// <summary>
    /// Sizes above 20 are divided by 9 and then clamped to 3 through 16: 72 becomes 8, 180 becomes
    /// 16, and 25 becomes 3. Sizes of 20 or less are only clamped, so 1 becomes 3.
    /// </summary>
    public void NormalizePromptFontSize()
    {
        if (PromptFontSize > 20)
        {
            PromptFontSize = Math.Clamp(PromptFontSize / 9.0, 3, 16);
            return;
        }
        PromptFontSize = Math.Clamp(PromptFontSize, 3, 16);
    }
    public string PromptEffect { get; set; } = "None";
    public string BackgroundTint { get; set; } = "Hot Pink";
    public double BackgroundOpacity { get; set; } = 0.35;
    public double BackgroundVideoOpacity { get; set; } = 0.65;
    public double BackgroundVideoZoom { get; set; } = 1.0;
}
