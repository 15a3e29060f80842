/*
 * Defines the index of an audio container and the records it holds. AudioContainerIndex maps keys
 * to AudioContainerEntry records, and each record locates a stored payload by Offset and Length.
 * Each record also carries a plain length, nonce and tag strings, and descriptive metadata. The
 * index also keeps a cached catalog list and a public playlist list, each with an optional update
 * time.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace CalvaVan;

public sealed class AudioContainerIndex
{
    public int Version { get; set; } = 2;
    public string ProtectedKey { get; set; } = "";
    /// <summary>
    /// Keys are compared case-insensitively by ordinal rules, so Intro and intro address the same
    /// entry.
    /// </summary>
    public Dictionary<string, AudioContainerEntry> Entries { get; set; } =
        new Dictionary<string, AudioContainerEntry>(StringComparer.OrdinalIgnoreCase);
    public System.Collections.Generic.List<AudioCatalogEntry> LibraryCatalog { get; set; } = new();
    public DateTimeOffset? LibraryCatalogUpdatedAt { get; set; }
    public List<ApiPlaylist> PublicPlaylists { get; set; } = new();
    public DateTimeOffset? PublicPlaylistsUpdatedAt { get; set; }
}

public sealed class AudioCatalogEntry
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Source { get; set; } = "";
    public string AudioUrl { get; set; } = "";
    public string MetaOverride { get; set; }
    public string SideLabel { get; set; }
    public bool IsLocked { get; set; }
    public string CreatorSlug { get; set; }
    public string LockReason { get; set; }
}

public sealed class AudioContainerEntry
{
    public long Offset { get; set; }
    public int Length { get; set; }
    public int PlainLength { get; set; }
    public string Nonce { get; set; } = "";
    public string Tag { get; set; } = "";
    public string ContentType { get; set; } = "audio/mpeg";
    public string Title { get; set; } = "";
    public string Source { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public bool IsPermanent { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset LastAccessedAt { get; set; }

    /// <summary>
    /// Every property is copied except Offset, which takes the argument. Strings are immutable and
    /// the remaining values are value types, so later changes to either entry leave the other
    /// unchanged.
    /// </summary>
    public AudioContainerEntry CopyWithOffset(long offset)
    {
        return new AudioContainerEntry
        {
            Offset = offset,
            Length = Length,
            PlainLength = PlainLength,
            Nonce = Nonce,
            Tag = Tag,
            ContentType = ContentType,
            Title = Title,
            Source = Source,
            SourceUrl = SourceUrl,
            IsPermanent = IsPermanent,
            CreatedAt = CreatedAt,
            LastAccessedAt = LastAccessedAt
        };
    }
}
