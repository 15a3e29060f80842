/*
 * Plain data classes that System.Text.Json fills from an audio-file listing. A response holds a
 * count and a list of file entries, and each property is bound to its snake_case JSON name by its
 * attribute.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalvaVan;

public sealed class AudioFilesResponse
{
    [JsonPropertyName("total")]
    public int Total { get; set; }
    /// <summary>
    /// Null when the JSON has no files field. Total is read on its own and is never checked against
    /// the list's count.
    /// </summary>
    [JsonPropertyName("files")]
    public List<ApiAudioFile>? Files { get; set; }
}

public sealed class ApiAudioFile
{
    [JsonPropertyName("id")]
    public int? Id { get; set; }
    [JsonPropertyName("code")]
    public string? Code { get; set; }
    [JsonPropertyName("title")]
    public string? Title { get; set; }
    [JsonPropertyName("level")]
    public string? Level { get; set; }
    [JsonPropertyName("audio_url")]
    public string? AudioUrl { get; set; }
    [JsonPropertyName("locked")]
    public bool Locked { get; set; }
    [JsonPropertyName("creator_slug")]
    public string? CreatorSlug { get; set; }
    [JsonPropertyName("pairing_description")]
    public string? PairingDescription { get; set; }
    [JsonPropertyName("required_tier_ids")]
    public List<int>? RequiredTierIds { get; set; }
}
