/*
 * Persists local playlists in two places: one JSON .bsp file per playlist in the content root's
 * playlists folder, and a single shared playlists.json list under local application data. Loading
 * merges both sources. A folder file wins over a shared-list entry with the same Id, and
 * shared-list entries fill in the rest. Save and Delete rewrite the shared list from that merged
 * view and then touch the per-playlist files. Both path properties are recomputed on every access,
 * creating folders as needed and rereading desktop settings for the content root.
 */
using System.IO;
using System.Text.Json;

namespace CalvaVan;

public static class LocalPlaylistStore
{
    /// <summary>
    /// The same options are used for reading and writing both the shared list and each .bsp file,
    /// so the camel-case property names map back on load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static string StorePath
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CalvaVan");
            // The folder is created on every access, so the later write of playlists.json always
            // has a directory to go into.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "playlists.json");
        }
    }

    private static string PlaylistFolder
    {
        get
        {
            // Settings are reloaded on each access, so a changed content root is picked up by the
            // next call. A blank setting falls back to the default root.
            var settings = DesktopSettingsStore.Load();
            var root = string.IsNullOrWhiteSpace(settings.ContentRootFolder)
                ? LorvalixContentFolders.DefaultRoot
                : settings.ContentRootFolder.Trim();
            LorvalixContentFolders.EnsureStructure(root);
            return LorvalixContentFolders.PlaylistsFolder(root);
        }
    }

    public static List<LocalPlaylist> LoadAll()
    {
        var folderPlaylists = LoadFromPlaylistFolder();
        // Shared-list entries are added only when no folder playlist has the same Id
        // (case-insensitive). If the list can't be read, only the folder playlists are returned.
        if (File.Exists(StorePath))
        {
            try
            {
                var legacy = JsonSerializer.Deserialize<List<LocalPlaylist>>(File.ReadAllText(StorePath), JsonOptions)
                             ?? new List<LocalPlaylist>();
                foreach (var playlist in legacy)
                {
                    if (folderPlaylists.All(item => !item.Id.Equals(playlist.Id, StringComparison.OrdinalIgnoreCase)))
                    {
                        folderPlaylists.Add(playlist);
                    }
                }
            }
            catch
            {
                // Ignore legacy migration errors.
            }
        }

        return folderPlaylists;
    }

    public static LocalPlaylist? Get(string id)
    {
        return LoadAll().FirstOrDefault(playlist => playlist.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    }

    public static LocalPlaylist Save(LocalPlaylist playlist)
    {
        var playlists = LoadAll();
        var now = DateTimeOffset.UtcNow;
        // Ids match case-insensitively. An existing entry is replaced in place, and a new one goes
        // to the front of the list.
        var index = playlists.FindIndex(item => item.Id.Equals(playlist.Id, StringComparison.OrdinalIgnoreCase));
        playlist.UpdatedAt = now;
        // The first save is recognised by CreatedAt still holding its default value.
        if (playlist.CreatedAt == default)
        {
            playlist.CreatedAt = now;
        }

        if (index >= 0)
        {
            playlists[index] = playlist;
        }
        else
        {
            playlists.Insert(0, playlist);
        }

        // The whole merged list goes back to playlists.json, and then this playlist alone goes to
        // its own .bsp file. That file's name follows the current title, so a rename writes a new
        // file. On load, the file with the latest UpdatedAt wins for that Id.
        File.WriteAllText(StorePath, JsonSerializer.Serialize(playlists, JsonOptions));
        File.WriteAllText(GetPlaylistPath(playlist), JsonSerializer.Serialize(playlist, JsonOptions));
        return playlist;
    }

    public static void Delete(string id)
    {
        // Removes the playlist from the shared list, then scans every .bsp file and deletes each
        // one whose Id matches, including files written under earlier titles.
        var playlists = LoadAll().Where(playlist => !playlist.Id.Equals(id, StringComparison.OrdinalIgnoreCase)).ToList();
        File.WriteAllText(StorePath, JsonSerializer.Serialize(playlists, JsonOptions));
        foreach (var file in Directory.EnumerateFiles(PlaylistFolder, "*.bsp"))
        {
            try
            {
                var playlist = JsonSerializer.Deserialize<LocalPlaylist>(File.ReadAllText(file), JsonOptions);
                if (playlist?.Id.Equals(id, StringComparison.OrdinalIgnoreCase) == true)
                {
                    File.Delete(file);
                }
            }
            catch
            {
                // Ignore corrupt playlist files.
            }
        }
    }

    /// <summary>
    /// After the content root moved, local tracks saved under the old root point at the same files
    /// under the new one, in each .bsp file and in the shared list. Nothing else changes.
    /// </summary>
    public static void RebaseLocalTracks(string oldRoot, string newRoot)
    {
        // Every readable .bsp file is rewritten, even when none of its tracks moved. Unreadable
        // files are left untouched.
        foreach (var file in Directory.EnumerateFiles(PlaylistFolder, "*.bsp"))
        {
            try
            {
                var playlist = JsonSerializer.Deserialize<LocalPlaylist>(File.ReadAllText(file), JsonOptions);
                if (playlist != null)
                {
                    RebaseLocalTracks(playlist.Tracks, oldRoot, newRoot);
                    File.WriteAllText(file, JsonSerializer.Serialize(playlist, JsonOptions));
                }
            }
            catch
            {
                // Ignore corrupt playlist files.
            }
        }

        if (File.Exists(StorePath))
        {
            try
            {
                var legacy = JsonSerializer.Deserialize<List<LocalPlaylist>>(File.ReadAllText(StorePath), JsonOptions)
                             ?? new List<LocalPlaylist>();
                // Applies the same rebase to the tracks of every playlist in the shared list, then
                // writes the list back whole.
                RebaseLocalTracks(legacy.SelectMany(playlist => playlist.Tracks), oldRoot, newRoot);
                File.WriteAllText(StorePath, JsonSerializer.Serialize(legacy, JsonOptions));
            }
            catch
            {
                // Ignore legacy migration errors.
            }
        }
    }

    private static void RebaseLocalTracks(IEnumerable<LocalPlaylistTrack> tracks, string oldRoot, string newRoot)
    {
        // Only tracks flagged IsLocal are rebased; all others are left unchanged.
        foreach (var track in tracks.Where(track => track.IsLocal))
        {
            var audio = LorvalixContentFolders.RebasePath(track.AudioUrl, oldRoot, newRoot);
            // Disk tracks are keyed "local:" + path (Files pane), so the key follows the new path.
            track.Id = audio != track.AudioUrl && track.Id.StartsWith("local:", StringComparison.Ordinal) ? "local:" + audio : track.Id;
            track.AudioUrl = audio;
        }
    }

    private static List<LocalPlaylist> LoadFromPlaylistFolder()
    {
        var playlists = new List<LocalPlaylist>();
        if (!Directory.Exists(PlaylistFolder))
        {
            return playlists;
        }

        foreach (var file in Directory.EnumerateFiles(PlaylistFolder, "*.bsp"))
        {
            try
            {
                var playlist = JsonSerializer.Deserialize<LocalPlaylist>(File.ReadAllText(file), JsonOptions);
                if (playlist != null)
                {
                    playlists.Add(playlist);
                }
            }
            catch
            {
                // Ignore corrupt playlist files.
            }
        }

        // Files that share an Id (case-insensitive) collapse to the most recently updated one, and
        // the result is sorted newest first.
        return playlists
            .GroupBy(playlist => playlist.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(playlist => playlist.UpdatedAt).First())
            .OrderByDescending(playlist => playlist.UpdatedAt)
            .ToList();
    }

    private static string GetPlaylistPath(LocalPlaylist playlist)
    {
        // The name is the sanitised title plus up to the first 8 characters of the Id. For
        // example, title "Rock/Pop" with Id "abcdef0123…" gives "Rock-Pop-abcdef01.bsp", which
        // keeps playlists with the same title in separate files.
        var fileName = SafeFileName(playlist.Title) + "-" + playlist.Id[..Math.Min(8, playlist.Id.Length)] + ".bsp";
        return Path.Combine(PlaylistFolder, fileName);
    }

    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character that the platform forbids in file names becomes '-'. A title that trims
        // to nothing becomes "playlist".
        var safe = new string(value.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "playlist" : safe;
    }
}
