namespace CalvaVan;

/// <summary>
/// Addresses of the player page's audio host: cached entries by index key and local files by
/// path, both under AudioCacheStore.CacheHostName.
/// </summary>
public static class AudioCacheHttpServer
{
    public static string GetAudioUrl(string key)
        => $"http://{AudioCacheStore.CacheHostName}/audio/{Uri.EscapeDataString(key)}";

    public static string GetLocalAudioUrl(string path)
        => $"http://{AudioCacheStore.CacheHostName}/local/{Uri.EscapeDataString(Path.GetFullPath(path))}";
}
