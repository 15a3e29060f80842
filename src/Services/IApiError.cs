using System.Text.Json.Serialization;

namespace CalvaVan.Services;

/// <summary>Standard BCQ API error response shape.</summary>
public interface IApiError
{
    /// <summary>
    /// Short error code, paired with the readable text in Message.
    /// </summary>
    string Error { get; set; }
    string Message { get; set; }
}
