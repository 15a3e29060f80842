namespace CalvaVan;

/// <summary>
/// The one setting that points the program's API hosts (library, playlists, shared sessions, chat,
/// sign-in) elsewhere: ZALRIMEX_DESKTOP_API_BASE, e.g. http://127.0.0.1:5080, replaces the scheme,
/// host and port of those addresses and keeps their paths. The supporter check never goes through
/// it.
/// </summary>
internal static class LorvalixApiBase
{
    public const string VariableName = "ZALRIMEX_DESKTOP_API_BASE";

    public static string Resolve(string url)
    {
        var value = Environment.GetEnvironmentVariable(VariableName);
        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var baseUri))
        {
            return url;
        }

        var uri = new Uri(url);
        return baseUri.GetLeftPart(UriPartial.Authority) + (uri.PathAndQuery == "/" && !url.EndsWith('/') ? "" : uri.PathAndQuery);
    }

    public static Uri Resolve(Uri uri) => new(Resolve(uri.OriginalString));
}
