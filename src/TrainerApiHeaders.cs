using System.Net.Http.Headers;

namespace CalvaVan;

/// <summary>
/// The headers of the chat (BCQ) calls: the same ones as every ZalriMex API call
/// (LorvalixApiHeaders), here as the socket's extra headers.
/// </summary>
internal static class TrainerApiHeaders
{
    public static Dictionary<string, string> Create()
    {
        using var request = new HttpRequestMessage();
        LorvalixApiHeaders.Apply(request.Headers);
        return request.Headers.ToDictionary(header => header.Key, header => string.Join(", ", header.Value));
    }
}
