/*
 * Keeps downloaded remote audio in one encrypted container file under the content root, plus a
 * three-entry in-memory cache of decrypted audio. The container holds AES-GCM encrypted blobs back
 * to back, then a JSON index, the index's 8-byte length and an 8-byte footer marker. LoadContainer
 * parses that tail into an AudioContainerState whose DataEndOffset marks where the blobs end. A
 * writer appends a blob at DataEndOffset with AddEncryptedEntry and must then call
 * SaveContainerIndex, which truncates at that offset and writes a fresh index and footer. Tracks
 * map to entries through "id:" and "url:" keys, and playback uses URLs built by
 * AudioCacheHttpServer.GetAudioUrl.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalvaVan;

public static class AudioCacheStore
{
    public const string CacheHostName = "zalrimex.audio-cache";

    /// <summary>
    /// Last 8 bytes of a container with a valid index; if the file ends otherwise, LoadContainer
    /// treats the whole file as blob data with an empty index.
    /// </summary>
    private static readonly byte[] FooterMagic = Encoding.ASCII.GetBytes("BSWAPIDX");
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Guards the container file and both memory-cache collections. Monitor locks are reentrant, so
    /// helpers that lock again while a caller already holds the lock do not deadlock.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Decrypted audio keyed case-insensitively by index key, so repeat plays skip disk reads and
    /// decryption.
    /// </summary>
    private static readonly Dictionary<string, MemoryAudioEntry> MemoryAudioCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Recency order for MemoryAudioCache: the first node is the least recently used key and is
    /// evicted first.
    /// </summary>
    private static readonly LinkedList<string> MemoryAudioOrder = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    /// <summary>
    /// 12-byte nonce and 16-byte tag are the usual AES-GCM sizes; both are stored base64 in each
    /// index entry.
    /// </summary>
    private const int AesNonceSize = 12;
    private const int AesTagSize = 16;
    private const string ContainerFileName = ".4f5b0c3a-9d24-4b51-a8f2-73f49e1d6c2b.bsw";
    /// <summary>
    /// With a limit of 3, opening keys A, B, C, then D evicts A.
    /// </summary>
    private const int MaxMemoryAudioEntries = 3;

    /// <summary>
    /// Raised after a download appends a blob and during Clear; saves that only rewrite the index
    /// do not raise it.
    /// </summary>
    public static event Action? CacheChanged;

    /// <summary>
    /// Order matters: a locked track reports false even when local, and a local track reports true
    /// without touching disk. Each remote check rereads the container index from disk.
    /// </summary>
    public static bool IsCached(LibraryTrack track)
    {
        if (track.IsLocked)
        {
            return false;
        }

        if (track.IsLocal)
        {
            return true;
        }

        if (!IsRemoteHttpTrack(track))
        {
            return false;
        }

        var state = LoadContainer();
        // A match on either the id key or the url key counts, so a track cached under its id is
        // still found if its URL changed.
        return BuildIndexKeys(track).Any(key => state.Index.Entries.ContainsKey(key));
    }

    /// <summary>
    /// Lists one track per stored blob, using "cache:" plus the index key as the id and a playback
    /// URL that points straight at the cached entry.
    /// </summary>
    public static List<LibraryTrack> GetCachedLibraryTracks()
    {
        var state = LoadContainer();
        var tracks = new List<LibraryTrack>();
        var seenByteRanges = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var pair in state.Index.Entries)
        {
            var entry = pair.Value;
            // A single download is stored under several keys that share one byte range, so
            // "offset:length" identifies the blob and stops duplicates in the list.
            var dedupeKey = $"{entry.Offset}:{entry.Length}";
            if (!seenByteRanges.Add(dedupeKey))
            {
                continue;
            }

            tracks.Add(new LibraryTrack(
                Id: $"cache:{pair.Key}",
                Title: string.IsNullOrWhiteSpace(entry.Title) ? "Cached hypnofile" : entry.Title,
                Source: "cached",
                AudioUrl: AudioCacheHttpServer.GetAudioUrl(pair.Key),
                IsLocal: false,
                Meta: "Online | Cached",
                SideLabel: "cached",
                IsAccessoryOnly: false));
        }

        return tracks.OrderBy(track => track.Title).ToList();
    }

    public static List<LibraryTrack> GetCachedLibraryCatalog()
    {
        // Rebuilds tracks from the saved catalog and runs each through MarkCachedForDisplay, which
        // rereads the container once per entry.
        return LoadContainer().Index.LibraryCatalog
            .Select(entry => MarkCachedForDisplay(new LibraryTrack(
                Id: entry.Id,
                Title: entry.Title,
                Source: entry.Source,
                AudioUrl: entry.AudioUrl,
                IsLocal: false,
                Meta: entry.MetaOverride,
                SideLabel: entry.SideLabel,
                IsAccessoryOnly: false,
                IsLocked: entry.IsLocked,
                CreatorSlug: entry.CreatorSlug,
                LockReason: entry.LockReason)))
            .OrderBy(track => track.Title)
            .ToList();
    }

    public static void SaveLibraryCatalog(IEnumerable<LibraryTrack> tracks)
    {
        // Load to save runs under the lock, so an entry that a download appends meanwhile is kept.
        lock (Sync)
        {
            var state = LoadContainer();
            // Keeps only non-local tracks that either have a URL or are locked, so locked entries
            // survive without audio. Duplicates collapse case-insensitively on Id, else AudioUrl,
            // else Title, keeping the first. For example, two tracks with Id "a1" and "A1" leave
            // one entry.
            state.Index.LibraryCatalog = tracks
                .Where(track => !track.IsLocal && (!string.IsNullOrWhiteSpace(track.AudioUrl) || track.IsLocked))
                .Select(track => new AudioCatalogEntry
                {
                    Id = track.Id,
                    Title = track.Title,
                    Source = track.Source,
                    AudioUrl = track.AudioUrl,
                    MetaOverride = track.Meta,
                    SideLabel = track.SideLabel,
                    IsLocked = track.IsLocked,
                    CreatorSlug = track.CreatorSlug,
                    LockReason = track.LockReason
                })
                .GroupBy(entry => !string.IsNullOrWhiteSpace(entry.Id) ? entry.Id : (!string.IsNullOrWhiteSpace(entry.AudioUrl) ? entry.AudioUrl : entry.Title), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(entry => entry.Title)
                .ToList();
            // Timestamp lets callers judge how old the offline catalog is through
            // GetLibraryCatalogUpdatedAt.
            state.Index.LibraryCatalogUpdatedAt = DateTimeOffset.UtcNow;
            SaveContainerIndex(state);
        }
    }

    public static DateTimeOffset? GetLibraryCatalogUpdatedAt() => LoadContainer().Index.LibraryCatalogUpdatedAt;

    public static List<ApiPlaylist> GetCachedPublicPlaylists() => LoadContainer().Index.PublicPlaylists;

    public static void SavePublicPlaylists(IEnumerable<ApiPlaylist> playlists)
    {
        lock (Sync)
        {
            var state = LoadContainer();
            state.Index.PublicPlaylists = playlists.ToList();
            state.Index.PublicPlaylistsUpdatedAt = DateTimeOffset.UtcNow;
            SaveContainerIndex(state);
        }
    }

    public static DateTimeOffset? GetPublicPlaylistsUpdatedAt() => LoadContainer().Index.PublicPlaylistsUpdatedAt;

    /// <summary>
    /// Returns the same instance when not cached. Otherwise it rebuilds the track, keeping id,
    /// title, source, URL, side label and lock fields, appending the cached tag to Meta and passing
    /// fixed values for the remaining positional arguments.
    /// </summary>
    public static LibraryTrack MarkCachedForDisplay(LibraryTrack track)
    {
        if (!IsCached(track))
        {
            return track;
        }

        return new LibraryTrack(
            track.Id,
            track.Title,
            track.Source,
            track.AudioUrl,
            track.IsLocal,
            AppendCached(track.Meta),
            track.SideLabel,
            false,
            null,
            false,
            false,
            0,
            track.IsLocked,
            track.CreatorSlug,
            track.LockReason);
    }

    /// <summary>
    /// Returns a track whose URL points at the cache host. It reuses an indexed entry, or imports a
    /// legacy loose file, or downloads the audio, appends it encrypted and saves the index.
    /// </summary>
    public static async Task<LibraryTrack> ResolvePlayableTrackAsync(LibraryTrack track)
    {
        // A track listed from the cache already carries the cache host's address.
        if (track.IsLocal || !IsRemoteHttpTrack(track) || new Uri(track.AudioUrl).Host == CacheHostName)
        {
            return track;
        }

        // Each load that ends in a save holds the lock throughout, so two tracks resolved at once
        // never write from the same stale end of the container.
        lock (Sync)
        {
            var state = LoadContainer();
            // Keys are tried id first, then url, so an id hit wins when both exist.
            var existingKey = BuildIndexKeys(track).FirstOrDefault(key => state.Index.Entries.ContainsKey(key));
            if (existingKey != null)
            {
                TouchIndexEntry(state.Index, existingKey);
                // The save only records the new LastAccessedAt; no blob data changes.
                SaveContainerIndex(state);
                return CreateCachedTrack(track, existingKey);
            }

            if (TryMigrateLegacyLooseFile(track, state, out var existingPrimaryKey))
            {
                SaveContainerIndex(state);
                return CreateCachedTrack(track, existingPrimaryKey);
            }
        }

        // The download runs outside the lock because C# does not allow await inside a lock block.
        using var response = await Http.GetAsync(new Uri(track.AudioUrl), HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        // The server's media type wins; the URL extension is only a fallback, for example ".ogg"
        // gives "audio/ogg".
        var contentType = response.Content.Headers.ContentType?.MediaType ?? GuessContentType(track.AudioUrl);
        var bytes = await response.Content.ReadAsByteArrayAsync();
        // BuildIndexKeys yields at least the url key here, since IsRemoteHttpTrack already
        // required an absolute http(s) URL, so First does not throw.
        var primaryKey = BuildIndexKeys(track).First();
        lock (Sync)
        {
            // Reloaded after the download, so entries appended by others meanwhile are kept.
            var state = LoadContainer();
            AddEncryptedEntry(state, track, primaryKey, bytes, contentType);
            SaveContainerIndex(state);
        }
        CacheChanged?.Invoke();
        return CreateCachedTrack(track, primaryKey);
    }

    /// <summary>
    /// Fetches and caches the track if needed, then opens it once so its decrypted bytes are in the
    /// memory cache before playback.
    /// </summary>
    public static async Task WarmPlayableTrackAsync(LibraryTrack track)
    {
        if (track.IsLocal || !IsRemoteHttpTrack(track))
        {
            return;
        }

        var playable = await ResolvePlayableTrackAsync(track);
        if (!Uri.TryCreate(playable.AudioUrl, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Host, CacheHostName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The key is taken from the cache URL path, with an optional leading "audio/" segment
        // removed and escapes undone; for example "/audio/id%3Aabc" becomes "id:abc".
        var key = uri.AbsolutePath.TrimStart('/');
        if (key.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
        {
            key = key["audio/".Length..];
        }
        key = Uri.UnescapeDataString(key);
        if (!string.IsNullOrWhiteSpace(key))
        {
            TryOpenCachedAudio(key, out var stream, out _);
            // The stream was only opened to fill the memory cache. On a miss it is Stream.Null, so
            // disposing it is harmless.
            stream.Dispose();
        }
    }

    /// <summary>
    /// On a miss it returns false with an empty stream and "audio/mpeg". AesGcm.Decrypt throws if
    /// the blob or tag does not verify, so corrupted data surfaces as an exception rather than
    /// false.
    /// </summary>
    public static bool TryOpenCachedAudio(string key, out Stream stream, out string contentType)
    {
        stream = Stream.Null;
        contentType = "audio/mpeg";

        lock (Sync)
        {
            if (MemoryAudioCache.TryGetValue(key, out var inMemoryCachedAudio))
            {
                contentType = inMemoryCachedAudio.ContentType;
                // The read-only stream wraps the cached array directly; a memory hit does no disk
                // I/O and never updates LastAccessedAt in the index.
                stream = new MemoryStream(inMemoryCachedAudio.Bytes, writable: false);
                RememberMemoryAudioKey(key);
                return true;
            }
        }

        lock (Sync)
        {
            // The index is loaded under the same lock that saves it, so the access-time save
            // cannot cut off an entry appended after an earlier load.
            var state = LoadContainer();
            if (!state.Index.Entries.TryGetValue(key, out var entry) || !File.Exists(state.Path))
            {
                return false;
            }

            byte[] encrypted;
            using (var cacheFile = new FileStream(state.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Offset and Length come from the index and address the encrypted blob, which lies
                // before the index tail.
                cacheFile.Position = entry.Offset;
                encrypted = new byte[entry.Length];
                if (cacheFile.Read(encrypted, 0, encrypted.Length) != encrypted.Length)
                {
                    return false;
                }
            }

            // AES-GCM ciphertext has the same length as the plaintext, so PlainLength sizes the
            // output buffer exactly.
            var plain = new byte[entry.PlainLength];
            using var aes = new AesGcm(GetOrCreateKey(state.Index), AesTagSize);
            aes.Decrypt(
                Convert.FromBase64String(entry.Nonce),
                encrypted,
                Convert.FromBase64String(entry.Tag),
                plain);

            entry.LastAccessedAt = DateTimeOffset.UtcNow;
            // Saving truncates at DataEndOffset and rewrites the index, which is why the load
            // above sits inside this same lock.
            SaveContainerIndex(state);
            StoreMemoryAudio(key, plain, entry.ContentType);
            stream = new MemoryStream(plain);
            contentType = entry.ContentType;
            return true;
        }
    }

    /// <summary>
    /// Empty keys and empty audio are not cached. An existing key is replaced and marked most
    /// recent; a new key is appended and the oldest are evicted until at most MaxMemoryAudioEntries
    /// remain.
    /// </summary>
    private static void StoreMemoryAudio(string key, byte[] bytes, string contentType)
    {
        if (string.IsNullOrWhiteSpace(key) || bytes.Length == 0)
        {
            return;
        }

        if (MemoryAudioCache.ContainsKey(key))
        {
            MemoryAudioCache[key] = new MemoryAudioEntry(bytes, contentType);
            RememberMemoryAudioKey(key);
            return;
        }

        MemoryAudioCache[key] = new MemoryAudioEntry(bytes, contentType);
        MemoryAudioOrder.AddLast(key);
        while (MemoryAudioOrder.Count > MaxMemoryAudioEntries)
        {
            var oldestKey = MemoryAudioOrder.First?.Value;
            if (oldestKey == null)
            {
                break;
            }

            MemoryAudioOrder.RemoveFirst();
            MemoryAudioCache.Remove(oldestKey);
        }
    }

    /// <summary>
    /// Moves the key to the end of the recency list, adding it if absent. Find is a linear scan,
    /// which costs little with at most three entries.
    /// </summary>
    private static void RememberMemoryAudioKey(string key)
    {
        var node = MemoryAudioOrder.Find(key);
        if (node == null)
        {
            MemoryAudioOrder.AddLast(key);
            return;
        }

        MemoryAudioOrder.Remove(node);
        MemoryAudioOrder.AddLast(node);
    }

    /// <summary>
    /// The compaction keeps the permanent entries in the container; afterwards every top-level file
    /// in the audio cache folder is deleted, which removes legacy loose files. DeleteIfExists
    /// throws if a file cannot be deleted.
    /// </summary>
    public static void Clear()
    {
        var root = GetContentRoot();
        ClearTemporaryEntries(root);
        CacheChanged?.Invoke();
        var cacheFolder = LorvalixContentFolders.AudioCacheFolder(root);
        if (!Directory.Exists(cacheFolder))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(cacheFolder))
        {
            DeleteIfExists(file);
        }
    }

    /// <summary>
    /// Totals the container plus every file under the cache folder tree. Unreadable files count as
    /// zero through FileSize.
    /// </summary>
    public static long GetCacheSizeBytes()
    {
        var root = GetContentRoot();
        long total = 0;
        total += FileSize(Path.Combine(root, ContainerFileName));

        var cacheFolder = LorvalixContentFolders.CacheFolder(root);
        if (Directory.Exists(cacheFolder))
        {
            foreach (var file in Directory.EnumerateFiles(cacheFolder, "*", SearchOption.AllDirectories))
            {
                total += FileSize(file);
            }
        }

        return total;
    }

    private static long FileSize(string path)
    {
        try
        {
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Rewrites the container so only permanent blobs remain, and drops everything else. A blob is
    /// kept when any key that points to it is permanent, either by entry flag or source, or by
    /// matching a standard-source catalog track.
    /// </summary>
    private static void ClearTemporaryEntries(string root)
    {
        var state = LoadContainer();
        if (!File.Exists(state.Path))
        {
            return;
        }

        var permanentKeys = BuildPermanentCatalogKeys(state.Index);
        var retainedGroups = state.Index.Entries
            .GroupBy(pair => $"{pair.Value.Offset}:{pair.Value.Length}", StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Any(pair => IsPermanentCacheEntry(pair.Value) || permanentKeys.Contains(pair.Key)))
            .ToList();

        if (retainedGroups.Count == 0)
        {
            // Nothing permanent is left, so the whole container goes, including the stored key,
            // catalog and playlists.
            DeleteIfExists(Path.Combine(root, ContainerFileName));
            return;
        }

        var tempPath = state.Path + ".tmp";
        DeleteIfExists(tempPath);

        // Catalog, playlists and the protected key carry over, so the copied blobs still decrypt
        // with the same key. Entries start empty and are refilled below.
        var compactedIndex = new AudioContainerIndex
        {
            Version = state.Index.Version,
            ProtectedKey = state.Index.ProtectedKey,
            LibraryCatalog = state.Index.LibraryCatalog,
            LibraryCatalogUpdatedAt = state.Index.LibraryCatalogUpdatedAt,
            PublicPlaylists = state.Index.PublicPlaylists,
            PublicPlaylistsUpdatedAt = state.Index.PublicPlaylistsUpdatedAt
        };
        // The compacted data starts at offset 0 in the temp file, and DataEndOffset follows each
        // copied blob so the index is written after the last one.
        var compactedState = new AudioContainerState(tempPath, compactedIndex, 0);

        lock (Sync)
        {
            using (var oldFile = new FileStream(state.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var newFile = new FileStream(tempPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
            {
                foreach (var group in retainedGroups)
                {
                    var source = group.First().Value;
                    oldFile.Position = source.Offset;
                    var bytes = new byte[source.Length];
                    oldFile.ReadExactly(bytes);

                    var newOffset = newFile.Position;
                    newFile.Write(bytes, 0, bytes.Length);
                    compactedState.DataEndOffset = newFile.Position;

                    var copied = source.CopyWithOffset(newOffset);
                    // Copies are marked permanent so a later compaction keeps them even if the
                    // catalog no longer lists them.
                    copied.IsPermanent = true;
                    foreach (var mapping in group)
                    {
                        compactedIndex.Entries[mapping.Key] = copied;
                    }
                }
            }
        }

        // The index must be written to the temp file before the move, or the moved file would have
        // no footer and would load with an empty index.
        SaveContainerIndex(compactedState);
        RemoveHiddenIfExists(state.Path);
        RemoveHiddenIfExists(tempPath);
        File.Move(tempPath, state.Path, overwrite: true);
        TryHide(state.Path);
    }

    /// <summary>
    /// Imports audio cached as a plain file under either legacy name, id-based first, then
    /// URL-based. On success the file is encrypted into the container under the track's keys and
    /// deleted, and the caller must still save the index.
    /// </summary>
    private static bool TryMigrateLegacyLooseFile(LibraryTrack track, AudioContainerState state, out string primaryKey)
    {
        primaryKey = BuildIndexKeys(track).First();
        if (!Uri.TryCreate(track.AudioUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        var cacheFolder = LorvalixContentFolders.AudioCacheFolder(GetContentRoot());
        var legacyFilePath = new[]
        {
            Path.Combine(cacheFolder, BuildLegacyCacheFileName(track, uri, useStableId: true)),
            Path.Combine(cacheFolder, BuildLegacyCacheFileName(track, uri, useStableId: false))
        }.FirstOrDefault(File.Exists);

        if (legacyFilePath == null)
        {
            return false;
        }

        AddEncryptedEntry(state, track, primaryKey, File.ReadAllBytes(legacyFilePath), GuessContentType(legacyFilePath));
        TryDelete(legacyFilePath);
        return true;
    }

    /// <summary>
    /// Encrypts with a fresh random nonce and appends the blob at DataEndOffset, truncating away
    /// the old index tail first. Until SaveContainerIndex runs, the file has no footer and would
    /// load as raw data with an empty index.
    /// </summary>
    private static void AddEncryptedEntry(
        AudioContainerState state,
        LibraryTrack track,
        string primaryKey,
        byte[] plainBytes,
        string contentType)
    {
        var nonce = RandomNumberGenerator.GetBytes(AesNonceSize);
        var tag = new byte[AesTagSize];
        var encrypted = new byte[plainBytes.Length];

        // GetOrCreateKey may create and store a new key in the index, which is written only when
        // the caller saves the index.
        using (var aes = new AesGcm(GetOrCreateKey(state.Index), AesTagSize))
        {
            aes.Encrypt(nonce, plainBytes, encrypted, tag);
        }

        long offset;
        lock (Sync)
        {
            RemoveHiddenIfExists(state.Path);
            using var file = new FileStream(state.Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            file.SetLength(state.DataEndOffset);
            file.Position = state.DataEndOffset;
            offset = file.Position;
            file.Write(encrypted, 0, encrypted.Length);
            state.DataEndOffset = file.Position;
        }

        // One entry object is stored under every key of the track; after a JSON round trip these
        // become separate objects with equal Offset and Length.
        var entry = new AudioContainerEntry
        {
            Offset = offset,
            Length = encrypted.Length,
            PlainLength = plainBytes.Length,
            Nonce = Convert.ToBase64String(nonce),
            Tag = Convert.ToBase64String(tag),
            ContentType = contentType,
            Title = track.Title,
            Source = track.Source,
            SourceUrl = track.AudioUrl,
            IsPermanent = IsPermanentLibraryTrack(track),
            CreatedAt = DateTimeOffset.UtcNow,
            LastAccessedAt = DateTimeOffset.UtcNow
        };

        foreach (var key in BuildIndexKeys(track))
        {
            state.Index.Entries[key] = entry;
        }

        // Makes sure the passed primary key maps to the entry even if it is not among the track's
        // current keys.
        state.Index.Entries[primaryKey] = entry;
    }

    /// <summary>
    /// Reads the container tail. For example, a 1000-byte file whose length field holds 200 has its
    /// index at bytes 784 to 983 and DataEndOffset 784. A missing, short, unmarked or malformed
    /// tail yields an empty index.
    /// </summary>
    private static AudioContainerState LoadContainer()
    {
        var root = GetContentRoot();
        LorvalixContentFolders.EnsureStructure(root);
        var path = Path.Combine(root, ContainerFileName);
        var index = new AudioContainerIndex();
        long dataEnd = 0;

        if (!File.Exists(path))
        {
            return new AudioContainerState(path, index, dataEnd);
        }

        try
        {
            using var stream = File.OpenRead(path);
            if (stream.Length < 16)
            {
                // Too short for a footer, so every byte is treated as data and later appends go
                // after it.
                return new AudioContainerState(path, index, stream.Length);
            }

            stream.Position = stream.Length - 16;
            Span<byte> lengthBytes = stackalloc byte[8];
            stream.ReadExactly(lengthBytes);
            var magic = new byte[8];
            stream.ReadExactly(magic);
            if (!magic.SequenceEqual(FooterMagic))
            {
                return new AudioContainerState(path, index, stream.Length);
            }

            // BitConverter uses the machine's byte order, matching how SaveContainerIndex writes
            // the length.
            var indexLength = BitConverter.ToInt64(lengthBytes);
            var indexStart = stream.Length - 16 - indexLength;
            if (indexLength <= 0 || indexStart < 0)
            {
                return new AudioContainerState(path, index, stream.Length);
            }

            stream.Position = indexStart;
            var indexBytes = new byte[indexLength];
            stream.ReadExactly(indexBytes);
            index = JsonSerializer.Deserialize<AudioContainerIndex>(Encoding.UTF8.GetString(indexBytes), JsonOptions) ?? new AudioContainerIndex();
            dataEnd = indexStart;
        }
        catch
        {
            // If reading or deserializing fails, the index stays empty and all existing bytes
            // count as data, so the next save puts a new index after them.
            dataEnd = new FileInfo(path).Length;
        }

        return new AudioContainerState(path, index, dataEnd);
    }

    /// <summary>
    /// Truncates the file at DataEndOffset, then writes the camelCase JSON index, its length as 8
    /// bytes and the footer marker. The hidden attribute is cleared before writing and set again
    /// afterwards.
    /// </summary>
    private static void SaveContainerIndex(AudioContainerState state)
    {
        lock (Sync)
        {
            RemoveHiddenIfExists(state.Path);
            var indexBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(state.Index, JsonOptions));
            using var stream = new FileStream(state.Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            stream.SetLength(state.DataEndOffset);
            stream.Position = state.DataEndOffset;
            stream.Write(indexBytes, 0, indexBytes.Length);
            stream.Write(BitConverter.GetBytes((long)indexBytes.Length), 0, 8);
            stream.Write(FooterMagic, 0, FooterMagic.Length);
            TryHide(state.Path);
        }
    }

    /// <summary>
    /// The 32-byte AES-256 key is stored only in DPAPI-protected form, scoped to the current user,
    /// so another user account cannot unprotect it.
    /// </summary>
    private static byte[] GetOrCreateKey(AudioContainerIndex index)
    {
        if (!string.IsNullOrWhiteSpace(index.ProtectedKey))
        {
            return ProtectedData.Unprotect(
                Convert.FromBase64String(index.ProtectedKey),
                null,
                DataProtectionScope.CurrentUser);
        }

        var key = RandomNumberGenerator.GetBytes(32);
        index.ProtectedKey = Convert.ToBase64String(ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser));
        return key;
    }

    /// <summary>
    /// The URL points at the cache host for the given key, so later ResolvePlayableTrackAsync calls
    /// return this track unchanged.
    /// </summary>
    private static LibraryTrack CreateCachedTrack(LibraryTrack track, string key)
    {
        return new LibraryTrack(
            track.Id,
            track.Title,
            "swap cache",
            AudioCacheHttpServer.GetAudioUrl(key),
            false,
            AppendCached(track.Meta),
            track.SideLabel,
            IsAccessoryOnly: false,
            IsLocked: track.IsLocked,
            CreatorSlug: track.CreatorSlug,
            LockReason: track.LockReason);
    }

    private static string AppendCached(string meta)
    {
        // Matching is case-insensitive on "cached" anywhere in the text: "Online" becomes "Online
        // | Cached", while "Online | Cached" is left as is.
        return meta.Contains("cached", StringComparison.OrdinalIgnoreCase) ? meta : $"{meta} | Cached";
    }

    private static void TouchIndexEntry(AudioContainerIndex index, string key)
    {
        if (index.Entries.TryGetValue(key, out var entry))
        {
            entry.LastAccessedAt = DateTimeOffset.UtcNow;
        }
    }

    private static bool IsRemoteHttpTrack(LibraryTrack track)
    {
        return Uri.TryCreate(track.AudioUrl, UriKind.Absolute, out var uri)
            && (string.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase)
                || string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsPermanentLibraryTrack(LibraryTrack track)
    {
        return IsStandardLibrarySource(track.Source);
    }

    private static bool IsPermanentCacheEntry(AudioContainerEntry entry)
    {
        return entry.IsPermanent || IsStandardLibrarySource(entry.Source);
    }

    private static bool IsStandardLibrarySource(string? source)
    {
        // Whitespace and case are ignored, so " Beginner " counts as a standard source; null does
        // not.
        var normalized = source?.Trim().ToLowerInvariant();
        return normalized is "beginner" or "advanced" or "expert";
    }

    /// <summary>
    /// Builds keys in the same "id:" and "url:" form as BuildIndexKeys, so catalog tracks from
    /// standard sources match the entries stored for them.
    /// </summary>
    private static HashSet<string> BuildPermanentCatalogKeys(AudioContainerIndex index)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in index.LibraryCatalog.Where(entry => IsStandardLibrarySource(entry.Source)))
        {
            if (!string.IsNullOrWhiteSpace(entry.Id))
            {
                keys.Add("id:" + entry.Id);
            }

            if (!string.IsNullOrWhiteSpace(entry.AudioUrl))
            {
                keys.Add("url:" + entry.AudioUrl);
            }
        }

        return keys;
    }

    /// <summary>
    /// The id key comes first and is therefore the primary key whenever the track has an id; a
    /// track with neither field yields nothing.
    /// </summary>
    private static IEnumerable<string> BuildIndexKeys(LibraryTrack track)
    {
        if (!string.IsNullOrWhiteSpace(track.Id))
        {
            yield return "id:" + track.Id;
        }

        if (!string.IsNullOrWhiteSpace(track.AudioUrl))
        {
            yield return "url:" + track.AudioUrl;
        }
    }

    private static string GetContentRoot()
    {
        // Settings are reloaded on every call, so a changed content root takes effect on the next
        // container load.
        var configured = DesktopSettingsStore.Load().ContentRootFolder;
        return string.IsNullOrWhiteSpace(configured) ? LorvalixContentFolders.DefaultRoot : configured;
    }

    private static string BuildLegacyCacheFileName(LibraryTrack track, Uri uri, bool useStableId)
    {
        // Extensions that are empty or longer than 8 characters including the dot fall back to
        // ".mp3".
        var extension = Path.GetExtension(uri.AbsolutePath);
        if (string.IsNullOrWhiteSpace(extension) || extension.Length > 8)
        {
            extension = ".mp3";
        }

        var value = useStableId && !string.IsNullOrWhiteSpace(track.Id) ? track.Id : track.AudioUrl;
        // The name ends with the first 16 lowercase hex digits of the SHA-256 of the id or URL,
        // for example "Title-0123abcd4567ef89.mp3".
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..16].ToLowerInvariant();
        return $"{SafeFileName(track.Title)}-{hash}{extension}";
    }

    public static string GuessContentType(string pathOrUrl)
    {
        return Path.GetExtension(pathOrUrl).ToLowerInvariant() switch
        {
            ".wav" => "audio/wav",
            ".ogg" => "audio/ogg",
            ".m4a" => "audio/mp4",
            ".aac" => "audio/aac",
            _ => "audio/mpeg"
        };
    }

    /// <summary>
    /// Characters invalid in file names become '-', so on Windows "Deep: Rest" becomes "Deep-
    /// Rest"; an empty result becomes "audio".
    /// </summary>
    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(value.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "audio" : safe;
    }

    private static void RemoveHiddenIfExists(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.Hidden);
        }
        catch
        {
            // best-effort attribute cleanup only
        }
    }

    private static void TryHide(string path)
    {
        try
        {
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
        }
        catch
        {
            // best-effort only
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // best-effort only
        }
    }

    /// <summary>
    /// Unlike TryDelete, a failed delete throws to the caller.
    /// </summary>
    private static void DeleteIfExists(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        RemoveHiddenIfExists(path);
        File.Delete(path);
    }
}
