namespace CalvaVan;

/// <summary>
/// Holds a track fully in memory with the content type it should be served as.
/// </summary>
public sealed record MemoryAudioEntry(byte[] Bytes, string ContentType);
