using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CalvaVan;

public static class DesktopSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    private static readonly object Sync = new();

    private static string StorePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaVan");
            // This runs on every access. It does nothing when the folder exists.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "desktop-settings.json");
        }
    }

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static DesktopSettings Load()
    {
        lock (Sync)
        {
            DesktopSettings settings;
            try
            {
                settings = File.Exists(StorePath)
                    ? JsonSerializer.Deserialize<DesktopSettings>(File.ReadAllText(StorePath), JsonOptions) ?? new DesktopSettings()
                    : new DesktopSettings();
            }
            catch
            {
                settings = new DesktopSettings();
            }

            // This snapshot is the baseline Save compares against. Defaults are snapshotted too
            // when the file is missing or unreadable.
            settings.LoadedState = JsonSerializer.SerializeToNode(settings, JsonOptions)!.AsObject();
            return settings;
        }
    }

    /// <summary>
    /// Only the members this copy changed since its Load are written over the stored file, so a
    /// copy held across an await cannot wipe what other code saved meanwhile.
    /// </summary>
    public static void Save(DesktopSettings settings)
    {
        lock (Sync)
        {
            JsonObject stored;
            try
            {
                // A missing, unreadable or non-object file starts from empty, and then only the
                // changed members are written.
                stored = File.Exists(StorePath) ? JsonNode.Parse(File.ReadAllText(StorePath)) as JsonObject ?? [] : [];
            }
            catch
            {
                stored = [];
            }

            var current = JsonSerializer.SerializeToNode(settings, JsonOptions)!.AsObject();
            // Example: copies A and B are loaded, B changes McpPort and saves, then A changes
            // BackendType and saves. The file keeps B's port.
            foreach (var (name, value) in current)
            {
                // A copy with no LoadedState, one that did not come from Load, writes every
                // member.
                if (settings.LoadedState == null || !JsonNode.DeepEquals(settings.LoadedState[name], value))
                {
                    // The node is cloned because a JsonNode can have only one parent, and current
                    // is kept as the new baseline.
                    stored[name] = value?.DeepClone();
                }
            }

            File.WriteAllText(StorePath, stored.ToJsonString(JsonOptions));
            // A later Save of the same copy writes only what changed after this one.
            settings.LoadedState = current;
        }
    }
}

public sealed class DesktopSettings
{
    public string? LorvalixIdToken { get; set; }
    public string ContentRootFolder { get; set; } = "";
    public bool ContentRootConfigured { get; set; }
    public string? LastOnlineSessionsSeenUtc { get; set; }
    public List<PhoneFavoriteLink> PhoneFavoriteLinks { get; set; } = [];
    public bool IsActiveSupporter { get; set; }
    public string SupporterStatus { get; set; } = "";
    public string SupporterExpiresAt { get; set; } = "";
    public string SupporterProvider { get; set; } = "";
    public bool SupporterAccessValidated { get; set; }
    public string LastSupporterValidationUtc { get; set; } = "";
    public string LastSupporterValidationMessage { get; set; } = "";
    /// <summary>
    /// Null means "bs-ui".
    /// </summary>
    public string? BackendType { get; set; }
    /// <summary>
    /// 1337 is used when the file has no McpPort.
    /// </summary>
    public int McpPort { get; set; } = 1337;

    /// <summary>
    /// The stored values as this copy was loaded; Save writes only what differs from them.
    /// </summary>
    [JsonIgnore]
    internal JsonObject? LoadedState { get; set; }

    /// <summary>
    /// Only the token and supporter state are cleared; the last-validation members stay. Nothing is
    /// stored until the copy is saved.
    /// </summary>
    public void ClearLorvalixIdSession()
    {
        LorvalixIdToken = null;
        IsActiveSupporter = false;
        SupporterStatus = "";
        SupporterExpiresAt = "";
        SupporterProvider = "";
        SupporterAccessValidated = false;
    }
}

public sealed class PhoneFavoriteLink
{
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
}
