using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace CalvaVan;

/// <summary>
/// Addresses of the player page's audio host: cached entries by index key and local files by
/// path, both under AudioCacheStore.CacheHostName. Nothing listens on that host: Attach answers
/// its requests inside the player's web view.
/// </summary>
public static class AudioCacheHttpServer
{
    private const string AudioPrefix = "/audio/";
    private const string LocalPrefix = "/local/";

    public static string GetAudioUrl(string key)
        => $"http://{AudioCacheStore.CacheHostName}{AudioPrefix}{Uri.EscapeDataString(key)}";

    public static string GetLocalAudioUrl(string path)
        => $"http://{AudioCacheStore.CacheHostName}{LocalPrefix}{Uri.EscapeDataString(Path.GetFullPath(path))}";

    /// <summary>
    /// Serves the host to one web view: bytes are read off the UI thread, the response is made on
    /// it. The page's audio element asks with crossorigin, so the analyser may read the samples.
    /// </summary>
    public static void Attach(CoreWebView2 webView)
    {
        webView.AddWebResourceRequestedFilter($"http://{AudioCacheStore.CacheHostName}/*", CoreWebView2WebResourceContext.All);
        webView.WebResourceRequested += async (_, e) =>
        {
            var deferral = e.GetDeferral();
            var url = e.Request.Uri;
            var range = e.Request.Headers.Contains("Range") ? e.Request.Headers.GetHeader("Range") : null;
            var response = await Task.Run(() => Answer(url, range));
            e.Response = webView.Environment.CreateWebResourceResponse(
                new MemoryStream(response.Body), response.StatusCode, response.ReasonPhrase, response.Headers);
            deferral.Complete();
        };
    }

    /// <summary>
    /// The index key of an /audio/ address or the full path of a /local/ address on the host;
    /// (null, null) for anything else.
    /// </summary>
    public static (string? CacheKey, string? LocalPath) ParseAudioUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Host, AudioCacheStore.CacheHostName, StringComparison.OrdinalIgnoreCase))
        {
            return (null, null);
        }

        var path = uri.AbsolutePath;
        if (path.StartsWith(AudioPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return (Uri.UnescapeDataString(path[AudioPrefix.Length..]), null);
        }

        return path.StartsWith(LocalPrefix, StringComparison.OrdinalIgnoreCase)
            ? (null, Uri.UnescapeDataString(path[LocalPrefix.Length..]))
            : (null, null);
    }

    /// <summary>
    /// Answers one request: the whole audio (200), or the asked byte range (206) so the page can
    /// seek; 404 for an unknown key or file, 416 for a range past the end, 500 when reading fails.
    /// </summary>
    public static AudioCacheResponse Answer(string url, string? range)
    {
        try
        {
            var (key, localPath) = ParseAudioUrl(url);
            Stream stream;
            string contentType;
            if (key != null && AudioCacheStore.TryOpenCachedAudio(key, out var cached, out var cachedType))
            {
                (stream, contentType) = (cached, cachedType);
            }
            else if (localPath != null && File.Exists(localPath))
            {
                (stream, contentType) = (File.OpenRead(localPath), AudioCacheStore.GuessContentType(localPath));
            }
            else
            {
                return new AudioCacheResponse(404, "Not Found", [], "");
            }

            using (stream)
            {
                var total = stream.Length;
                var headers = $"Content-Type: {contentType}\r\nAccept-Ranges: bytes\r\nAccess-Control-Allow-Origin: *";
                var match = Regex.Match(range ?? "", @"^bytes=(\d*)-(\d*)$");
                if (!match.Success || match.Groups[1].Value.Length + match.Groups[2].Value.Length == 0)
                {
                    return new AudioCacheResponse(200, "OK", ReadSlice(stream, 0, total), headers);
                }

                // "bytes=a-b", "bytes=a-" or the last n bytes "bytes=-n".
                var start = match.Groups[1].Value.Length > 0
                    ? long.Parse(match.Groups[1].Value)
                    : Math.Max(0, total - long.Parse(match.Groups[2].Value));
                var end = match.Groups[1].Value.Length > 0 && match.Groups[2].Value.Length > 0
                    ? Math.Min(long.Parse(match.Groups[2].Value), total - 1)
                    : total - 1;
                if (start >= total || end < start)
                {
                    return new AudioCacheResponse(416, "Range Not Satisfiable", [], $"{headers}\r\nContent-Range: bytes */{total}");
                }

                return new AudioCacheResponse(206, "Partial Content", ReadSlice(stream, start, end - start + 1),
                    $"{headers}\r\nContent-Range: bytes {start}-{end}/{total}");
            }
        }
        catch (Exception ex)
        {
            return new AudioCacheResponse(500, "Internal Server Error", Encoding.UTF8.GetBytes(ex.Message), "Content-Type: text/plain");
        }
    }

    private static byte[] ReadSlice(Stream stream, long start, long length)
    {
        var bytes = new byte[length];
        stream.Position = start;
        stream.ReadExactly(bytes);
        return bytes;
    }
}

public sealed record AudioCacheResponse(int StatusCode, string ReasonPhrase, byte[] Body, string Headers);
