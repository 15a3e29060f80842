using System.Text.Json;

namespace CalvaVan;

public static class EqualizerSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static string StorePath => Path.Combine(
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaVan")).FullName,
        "equalizer-settings.json");

    /// <summary>
    /// Never throws: a missing or unreadable file gives the defaults (on, all bands 0 dB).
    /// </summary>
    public static EqualizerSettings Load()
    {
        try
        {
            var settings = File.Exists(StorePath)
                ? JsonSerializer.Deserialize<EqualizerSettings>(File.ReadAllText(StorePath), JsonOptions) ?? new EqualizerSettings()
                : new EqualizerSettings();
            settings.Normalize();
            return settings;
        }
        catch
        {
            return new EqualizerSettings();
        }
    }

    public static void Save(EqualizerSettings settings)
    {
        settings.Normalize();
        File.WriteAllText(StorePath, JsonSerializer.Serialize(settings, JsonOptions));
    }
}

public sealed class EqualizerSettings
{
    public const int BandCount = 11;

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Gains in dB: the preamp first, then the ten bands from 60 Hz to 16 kHz.
    /// </summary>
    public double[] Bands { get; set; } = new double[BandCount];

    /// <summary>
    /// Leaves exactly eleven bands, each within -12..12 dB; missing or NaN bands become 0.
    /// </summary>
    public void Normalize()
    {
        var bands = Bands ?? [];
        Bands = Enumerable.Range(0, BandCount)
            .Select(i => i < bands.Length && !double.IsNaN(bands[i]) ? Math.Clamp(bands[i], -12, 12) : 0)
            .ToArray();
    }
}
