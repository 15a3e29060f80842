using System.Net.Http.Headers;

namespace CalvaVan;

/// <summary>
/// The headers of the chat (BCQ) calls: the same ones as every ZalriMex API call
/// (LorvalixApiHeaders), for REST requests and as the socket's extra headers.
/// </summary>
internal static class TrainerApiHeaders
{
    public static void Apply(HttpRequestMessage request) => LorvalixApiHeaders.Apply(request.Headers);

    public static Dictionary<string, string> Create()
    {
        using var request = new HttpRequestMessage();
        Apply(request);
        return request.Headers.ToDictionary(header => header.Key, header => string.Join(", ", header.Value));
    }
}
