/*
 * Lays out and maintains the on-disk content tree. It creates a fixed set of subfolders under a
 * root, seeds README and sample files, and gathers session bundles into My Sessions. MoveRoot
 * relocates the whole tree, saves the new root in desktop settings, and then rewrites stored
 * overlay and playlist paths. Session copies or moves that fail for lack of space leave a message
 * in the static LastWarning. Other errors on those files are swallowed.
 */
namespace CalvaVan;

public static class LorvalixContentFolders
{
    /// <summary>
    /// Holds only the most recent disk-space message. EnsureStructure resets it to null at its
    /// start.
    /// </summary>
    public static string? LastWarning { get; private set; }
    public const string DefaultRoot = @"C:\content";

    /// <summary>
    /// Nested entries use Path.Combine so the separator fits the platform. CreateDirectory builds
    /// missing parents, so the order of entries does not matter.
    /// </summary>
    public static readonly string[] Subfolders =
    {
        "audio",
        "video",
        "video_clips",
        "overlay",
        System.IO.Path.Combine("overlay", "backgrounds"),
        System.IO.Path.Combine("overlay", "prompts"),
        "playlists",
        "sessions",
        System.IO.Path.Combine("sessions", "My Sessions"),
        System.IO.Path.Combine("sessions", "Downloaded Sessions"),
        System.IO.Path.Combine("sessions", "Favorites"),
        "cache",
        "skins",
        "prompts",
        "exports",
        "downloads"
    };

    /// <summary>
    /// Can run on every start, because existing folders and files are left alone and only missing
    /// ones are added. A blank root does nothing beyond clearing LastWarning.
    /// </summary>
    public static void EnsureStructure(System.String root)
    {
        LastWarning = null;
        if (System.String.IsNullOrWhiteSpace(root))
        {
            return;
        }
        System.IO.Directory.CreateDirectory(root);
        foreach (var folder in Subfolders)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root, folder));
        }

        WriteReadme(System.IO.Path.Combine(root, "README.txt"),
            "ZalriMex Desktop content folder\n\n" +
            "This folder is where ZalriMex Desktop stores and scans local content.\n\n" +
            "After launching the app, look at the bottom right of your screen for the ZalriMex launcher.\n" +
            "The launcher opens the player, phone view, tools, settings, and panic hide controls.\n\n" +
            "Main folders:\n" +
            "- audio: local hypno audio files that appear under Files > Disk.\n" +
            "- video: long background videos for the desktop overlay.\n" +
            "- video_clips: short clips used by the overlay clip player.\n" +
            "- overlay: backgrounds, prompt text files, and other overlay assets.\n" +
            "- playlists: local .bsp playlists saved from the queue.\n" +
            "- sessions: local .bssession bundles, shared sessions, and downloaded sessions.\n" +
            "- cache: temporary app cache. You can clear it from Settings.\n" +
            "- skins: reserved for future visual skins.\n\n" +
            "You can rename this root folder or move it elsewhere from Settings.\n" +
            "Each subfolder contains its own README.txt with more specific instructions.\n");

        WriteReadme(System.IO.Path.Combine(root, "audio", "README.txt"),
            "Place your local ZalriMex audio files here.\n\n" +
            "The desktop app's Files > Disk view scans this folder.\n");

        WriteReadme(System.IO.Path.Combine(root, "video", "README.txt"),
            "Place your long background MP4/WebM video files here.\n\n" +
            "These are intended for full overlay backgrounds during longer sessions.\n" +
            "Recommended format: MP4 / H.264, 720p or 1080p.\n");

        WriteReadme(System.IO.Path.Combine(root, "video_clips", "README.txt"),
            "Place your short video clips here.\n\n" +
            "These are intended for later timed clip overlays, loops, stingers, or creator visual packs.\n");

        WriteReadme(System.IO.Path.Combine(root, "playlists", "README.txt"),
            "ZalriMex playlists live here.\n\n" +
            "A .bsp file is a local ZalriMex playlist saved by the desktop app.\n\n" +
            "How it works:\n" +
            "- The Playlists panel lists .bsp files from this folder under Private Disk.\n" +
            "- Saved queues become editable local playlists here.\n" +
            "- Later, LorvalixID can sync these private playlists online or publish supported playlists publicly.\n");

        WriteReadme(System.IO.Path.Combine(root, "sessions", "README.txt"),
            "ZalriMex sessions live here.\n\n" +
            "A .bssession file is a portable bundle that can contain a queue, overlay settings, background media, and video clip packs.\n\n" +
            "How it works:\n" +
            "- My Sessions contains sessions you export from the desktop app.\n" +
            "- Downloaded Sessions contains sessions downloaded from ZalriMex community sharing.\n" +
            "- You can create your own folders here to organize sessions by theme or purpose.\n" +
            "- Load restores bundled files into the local content folders when needed.\n\n" +
            "You can place .bssession files from other users in any folder here, then open the Sessions panel and click Refresh.\n");

        WriteReadme(System.IO.Path.Combine(root, "sessions", "My Sessions", "README.txt"),
            "Sessions you export from the desktop app are saved here by default.\n");

        WriteReadme(System.IO.Path.Combine(root, "sessions", "Downloaded Sessions", "README.txt"),
            "Sessions downloaded from ZalriMex community sharing are saved here by default.\n");

        WriteReadme(System.IO.Path.Combine(root, "overlay", "prompts", "README.txt"),
            "Place overlay prompt text files here.\n\n" +
            "Prompt files are plain .txt files with timed words for the desktop overlay.\n\n" +
            "Format examples:\n" +
            "00:01:15-00:01:18 | center middle | Good Girl\n" +
            "00:01:22-00:01:25 | center bottom | Relax deeper\n" +
            "00:02:00-00:02:04 | right top | Obey\n");

        // A sample in the timed-line format that the prompts README shows. It is written only when
        // missing, so deleting it brings it back on the next run.
        WriteReadme(System.IO.Path.Combine(root, "overlay", "prompts", "default-prompts.txt"),
            "00:00:05-00:00:08 | center middle | Good Girl\n" +
            "00:00:12-00:00:15 | center bottom | Relax deeper\n" +
            "00:00:20-00:00:23 | right top | Focus\n");

        // Runs after the folder loop, so My Sessions already exists as a target.
        MigrateExportsToSessions(root);
    }

    /// <summary>
    /// Sets or clears only the Hidden bit on the root folder itself and keeps its other attributes.
    /// A blank or missing path is ignored.
    /// </summary>
    public static void SetHidden(System.String root, System.Boolean hidden)
    {
        if (System.String.IsNullOrWhiteSpace(root) || !System.IO.Directory.Exists(root))
        {
            return;
        }
        var info = System.IO.File.GetAttributes(root);
        info = hidden ? info | System.IO.FileAttributes.Hidden : info & ~System.IO.FileAttributes.Hidden;
        System.IO.File.SetAttributes(root, info);
    }

    /// <summary>
    /// A blank or missing path also gives false.
    /// </summary>
    public static System.Boolean IsHidden(System.String root)
    {
        if (System.String.IsNullOrWhiteSpace(root) || !System.IO.Directory.Exists(root))
        {
            return false;
        }
        return System.IO.File.GetAttributes(root).HasFlag(System.IO.FileAttributes.Hidden);
    }

    /// <summary>
    /// Moves or renames the saved content root with everything in it, then saves the new root.
    /// The new folder must not exist yet. Another drive gets a copy, and the old tree is deleted
    /// only once the copy is complete. A root that was never created is simply created anew.
    /// Paths saved into the old root (overlay settings, local tracks of disk playlists) then point
    /// at the same files under the new one.
    /// </summary>
    public static System.String MoveRoot(System.String newRoot)
    {
        // The old root is the saved folder, or DefaultRoot when none is saved. Both roots are made
        // absolute so the comparisons below see the same form.
        var settings = DesktopSettingsStore.Load();
        var oldRoot = System.IO.Path.GetFullPath(System.String.IsNullOrWhiteSpace(settings.ContentRootFolder) ? DefaultRoot : settings.ContentRootFolder);
        newRoot = System.IO.Path.GetFullPath(newRoot.Trim());
        // The comparison ignores case and trailing separators, so C:\content and c:\Content\ count
        // as the same folder. In that case nothing moves, but the structure and settings below are
        // still written.
        if (!System.String.Equals(oldRoot.TrimEnd('\\', '/'), newRoot.TrimEnd('\\', '/'), System.StringComparison.OrdinalIgnoreCase))
        {
            // This check runs before anything changes, so a taken name leaves the old tree and the
            // settings untouched.
            if (System.IO.Directory.Exists(newRoot) || System.IO.File.Exists(newRoot))
            {
                throw new System.IO.IOException(newRoot + " already exists. Choose a new folder name.");
            }
            if (System.IO.Directory.Exists(oldRoot))
            {
                // Both the move and the copy need the new folder's parent to exist.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(newRoot)!);
                // Directory.Move cannot cross volumes, so only a matching drive root takes the
                // rename. For example, C:\content to C:\media\content is renamed, while C:\content
                // to D:\content is copied.
                if (System.String.Equals(System.IO.Path.GetPathRoot(oldRoot), System.IO.Path.GetPathRoot(newRoot), System.StringComparison.OrdinalIgnoreCase))
                {
                    System.IO.Directory.Move(oldRoot, newRoot);
                }
                else
                {
                    CopyTree(oldRoot, newRoot);
                    // The copy makes fresh folders, so the root's Hidden flag is carried over
                    // explicitly.
                    SetHidden(newRoot, IsHidden(oldRoot));
                    // Not reached if CopyTree throws, and a partly copied new folder then stays on
                    // disk.
                    System.IO.Directory.Delete(oldRoot, true);
                }
            }
        }

        // Adds any missing folders and READMEs, and builds the whole tree when the old root never
        // existed.
        EnsureStructure(newRoot);
        settings.ContentRootFolder = newRoot;
        // Settings are saved before the overlay and playlist paths are rebased. If a later step
        // throws, settings already point at the new root.
        settings.ContentRootConfigured = true;
        DesktopSettingsStore.Save(settings);

        var overlay = OverlaySettingsStore.Load();
        // The tuple snapshot means overlay settings are saved only when at least one of the four
        // paths changed. Tuples compare element by element.
        var overlayPaths = (overlay.BackgroundImagePath, overlay.BackgroundVideoPath, overlay.BackgroundVideoClipFolder, overlay.PromptFilePath);
        overlay.BackgroundImagePath = RebasePath(overlay.BackgroundImagePath, oldRoot, newRoot);
        overlay.BackgroundVideoPath = RebasePath(overlay.BackgroundVideoPath, oldRoot, newRoot);
        overlay.BackgroundVideoClipFolder = RebasePath(overlay.BackgroundVideoClipFolder, oldRoot, newRoot);
        overlay.PromptFilePath = RebasePath(overlay.PromptFilePath, oldRoot, newRoot);
        if (overlayPaths != (overlay.BackgroundImagePath, overlay.BackgroundVideoPath, overlay.BackgroundVideoClipFolder, overlay.PromptFilePath))
        {
            OverlaySettingsStore.Save(overlay);
        }
        LocalPlaylistStore.RebaseLocalTracks(oldRoot, newRoot);
        return newRoot;
    }

    /// <summary>
    /// A path inside the old root becomes the same path inside the new root; any other value is
    /// returned as it is.
    /// </summary>
    public static System.String RebasePath(System.String path, System.String oldRoot, System.String newRoot)
    {
        var prefix = oldRoot.TrimEnd('\\', '/');
        // The separator test keeps sibling folders from matching. With prefix C:\content, the path
        // C:\content2\a.mp3 is returned unchanged.
        if (System.String.IsNullOrWhiteSpace(path) || !path.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)
            || (path.Length > prefix.Length && path[prefix.Length] is not ('\\' or '/')))
        {
            return path;
        }
        // With old root C:\content\ and new root D:\media\, the path C:\content\audio\a.mp3
        // becomes D:\media plus \audio\a.mp3, giving D:\media\audio\a.mp3. A path equal to the old
        // root becomes the new root with no trailing separator.
        return newRoot.TrimEnd('\\', '/') + path[prefix.Length..];
    }

    /// <summary>
    /// Copies files first and then recurses into each subfolder. File.Copy does not overwrite, so
    /// any existing target file throws and stops the copy. MoveRoot calls this only for a folder it
    /// has checked does not exist.
    /// </summary>
    private static void CopyTree(System.String source, System.String destination)
    {
        System.IO.Directory.CreateDirectory(destination);
        foreach (var file in System.IO.Directory.EnumerateFiles(source))
        {
            System.IO.File.Copy(file, System.IO.Path.Combine(destination, System.IO.Path.GetFileName(file)));
        }
        foreach (var folder in System.IO.Directory.EnumerateDirectories(source))
        {
            CopyTree(folder, System.IO.Path.Combine(destination, System.IO.Path.GetFileName(folder)));
        }
    }

    /// <summary>
    /// The cache\audio path from AudioCacheFolder is not in Subfolders, so EnsureStructure does not
    /// create it.
    /// </summary>
    public static System.String AudioFolder(System.String root) => System.IO.Path.Combine(root, "audio");
    public static System.String VideoFolder(System.String root) => System.IO.Path.Combine(root, "video");
    public static System.String VideoClipsFolder(System.String root) => System.IO.Path.Combine(root, "video_clips");
    public static System.String PlaylistsFolder(System.String root) => System.IO.Path.Combine(root, "playlists");
    public static System.String SessionsFolder(System.String root) => System.IO.Path.Combine(root, "sessions");
    public static System.String MySessionsFolder(System.String root) => System.IO.Path.Combine(root, "sessions", "My Sessions");
    public static System.String DownloadedSessionsFolder(System.String root) => System.IO.Path.Combine(root, "sessions", "Downloaded Sessions");
    public static System.String ExportsFolder(System.String root) => System.IO.Path.Combine(root, "exports");
    public static System.String CacheFolder(System.String root) => System.IO.Path.Combine(root, "cache");
    public static System.String AudioCacheFolder(System.String root) => System.IO.Path.Combine(root, "cache", "audio");
    public static System.String OverlayFolder(System.String root) => System.IO.Path.Combine(root, "overlay");
    public static System.String OverlayBackgroundsFolder(System.String root) => System.IO.Path.Combine(root, "overlay", "backgrounds");
    public static System.String OverlayPromptsFolder(System.String root) => System.IO.Path.Combine(root, "overlay", "prompts");
    /// <summary>
    /// Writes only when the file is missing, so an edited file is never replaced and a deleted one
    /// comes back.
    /// </summary>
    private static void WriteReadme(System.String path, System.String text)
    {
        if (!System.IO.File.Exists(path))
        {
            System.IO.File.WriteAllText(path, text);
        }
    }

    /// <summary>
    /// Copies, rather than moves, the top-level .bssession files from exports, so the originals
    /// stay there. Names already in My Sessions are skipped, so repeat runs add nothing. Loose
    /// session files are moved afterwards in both branches.
    /// </summary>
    private static void MigrateExportsToSessions(System.String root)
    {
        var exports = ExportsFolder(root);
        var sessions = SessionsFolder(root);
        var mySessions = MySessionsFolder(root);
        if (!System.IO.Directory.Exists(exports))
        {
            MoveLooseSessionsToMySessions(sessions, mySessions);
            return;
        }

        foreach (var source in System.IO.Directory.EnumerateFiles(exports, "*.bssession"))
        {
            var destination = System.IO.Path.Combine(mySessions, System.IO.Path.GetFileName(source));
            TryCopySession(source, destination);
        }

        MoveLooseSessionsToMySessions(sessions, mySessions);
    }

    /// <summary>
    /// Only .bssession files directly inside sessions move, so subfolders are not touched. A file
    /// whose name already exists in My Sessions stays where it is.
    /// </summary>
    private static void MoveLooseSessionsToMySessions(System.String sessions, System.String mySessions)
    {
        if (!System.IO.Directory.Exists(sessions))
        {
            return;
        }
        System.IO.Directory.CreateDirectory(mySessions);
        foreach (var source in System.IO.Directory.EnumerateFiles(sessions, "*.bssession", System.IO.SearchOption.TopDirectoryOnly))
        {
            var destination = System.IO.Path.Combine(mySessions, System.IO.Path.GetFileName(source));
            TryMoveSession(source, destination);
        }
    }

    /// <summary>
    /// Free space is checked again after an IOException, so a disk that fills during the copy still
    /// produces the warning. Other IO errors and access denials give no message.
    /// </summary>
    private static void TryCopySession(System.String source, System.String destination)
    {
        if (System.IO.File.Exists(destination)) return;
        if (!HasSpaceFor(source, destination))
        {
            SetDiskSpaceWarning(source, destination);
            return;
        }
        try { System.IO.File.Copy(source, destination); }
        catch (System.IO.IOException) { if (!HasSpaceFor(source, destination)) SetDiskSpaceWarning(source, destination); }
        catch (System.UnauthorizedAccessException) { }
    }

    /// <summary>
    /// If a move fails with enough space free, it falls back to a copy, which leaves the source in
    /// sessions as well.
    /// </summary>
    private static void TryMoveSession(System.String source, System.String destination)
    {
        if (System.IO.File.Exists(destination)) return;
        try { System.IO.File.Move(source, destination); }
        catch (System.IO.IOException)
        {
            if (!HasSpaceFor(source, destination)) { SetDiskSpaceWarning(source, destination); return; }
            TryCopySession(source, destination);
        }
        catch (System.UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Needs free space strictly greater than the file size, so 500 bytes free for a 500-byte file
    /// gives false. Any exception gives true, so the copy or move is still attempted.
    /// </summary>
    private static System.Boolean HasSpaceFor(System.String source, System.String destination)
    {
        try
        {
            var needed = new System.IO.FileInfo(source).Length;
            var root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(destination));
            if (System.String.IsNullOrWhiteSpace(root)) return true;
            var free = new System.IO.DriveInfo(root).AvailableFreeSpace;
            return free > needed;
        }
        catch { return true; }
    }

    /// <summary>
    /// Each call overwrites the previous warning, so when several files fail only the last one is
    /// named.
    /// </summary>
    private static void SetDiskSpaceWarning(System.String source, System.String destination)
    {
        var root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(destination)) ?? "the selected drive";
        LastWarning = $"Sorry, there is not enough free disk space to copy {System.IO.Path.GetFileName(source)}. Please clean up {root} or choose another content folder.";
    }
}
