using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalvaVan;

/// <summary>
/// Writes and reads <c>.bssession</c> bundles: a ZIP holding manifest.json and, under media/, the
/// local files the session uses (queue audio, background image, one background video or a clip
/// folder, prompt file). Inside a bundle the manifest points local tracks and overlay paths at
/// their media/ entries; Import restores those under the content root and points them at the
/// restored files. Paths to files that were missing at export are kept as they were.
/// </summary>
public static class LorvalixSessionBundleExporter
{
    private const string FormatTag = "zalrimex-session";
    private const string ManifestEntry = "manifest.json";
    private const string AudioEntries = "media/audio/";
    private const string BackgroundEntries = "media/backgrounds/";
    private const string VideoEntries = "media/video/";
    private const string ClipEntries = "media/video_clips/";
    private const string PromptEntries = "media/prompts/";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string BuildSummaryForExport(List<LibraryTrack> queue, OverlaySettings overlay)
    {
        var (manifest, media) = Plan("", "", queue, 0, overlay);
        return Describe(manifest, media.Select(item => (item.Entry, new FileInfo(item.Source).Length))).Summary;
    }

    /// <summary>
    /// Takes a copy of the queue first, so edits made while the export runs do not reach it. On
    /// cancellation or any failure the partial file is deleted before the exception goes on.
    /// </summary>
    public static void Export(string path, string title, string description, List<LibraryTrack> queue, int currentIndex, OverlaySettings overlay, IProgress<OperationProgress> progress, CancellationToken token)
    {
        var (manifest, media) = Plan(title, description, queue.ToList(), currentIndex, overlay);
        var meter = new ProgressMeter(media.Sum(item => new FileInfo(item.Source).Length), progress);
        try
        {
            using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
            using (var writer = archive.CreateEntry(ManifestEntry).Open())
            {
                JsonSerializer.Serialize(writer, manifest, JsonOptions);
            }

            foreach (var (entry, source) in media)
            {
                token.ThrowIfCancellationRequested();
                meter.Message = "Packing " + Path.GetFileName(source) + "...";
                using var input = File.OpenRead(source);
                using var output = archive.CreateEntry(entry, CompressionLevel.NoCompression).Open();
                Copy(input, output, meter, token);
            }
        }
        catch
        {
            File.Delete(path);
            throw;
        }

        progress.Report(new OperationProgress(100, "Session exported."));
    }

    /// <summary>
    /// Reads only the manifest entry. Throws when the file is no ZIP, has no manifest, or the
    /// manifest names another format.
    /// </summary>
    public static LorvalixSessionManifest ReadManifest(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        return ReadManifest(archive);
    }

    public static string BuildSummary(string path) => ReadContentDetails(path).Summary;

    /// <summary>
    /// What a bundle holds, read back from its manifest and media entries (sent along when
    /// publishing).
    /// </summary>
    public static LorvalixSessionContentDetails ReadContentDetails(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        return Describe(ReadManifest(archive), MediaEntries(archive).Select(entry => (entry.FullName, entry.Length)));
    }

    /// <summary>
    /// Restores the bundled media into the content folders (audio, overlay/backgrounds, video,
    /// video_clips/&lt;name&gt;, overlay/prompts). A file already there with the same bytes is
    /// reused; a different one with the same name gets "-1", "-2", ... (a clip folder is taken
    /// whole: the first folder name where every clip is missing or identical).
    /// </summary>
    public static ImportedLorvalixSession Import(string path, string contentRoot, IProgress<OperationProgress> progress)
    {
        using var archive = ZipFile.OpenRead(path);
        var manifest = ReadManifest(archive);
        var media = MediaEntries(archive).ToList();
        var meter = new ProgressMeter(media.Sum(entry => entry.Length), progress) { Message = "Restoring session media..." };
        var restored = new Dictionary<string, string>(StringComparer.Ordinal);
        var singles = new[]
        {
            (AudioEntries, LorvalixContentFolders.AudioFolder(contentRoot)),
            (BackgroundEntries, LorvalixContentFolders.OverlayBackgroundsFolder(contentRoot)),
            (VideoEntries, LorvalixContentFolders.VideoFolder(contentRoot)),
            (PromptEntries, LorvalixContentFolders.OverlayPromptsFolder(contentRoot)),
        };
        foreach (var (prefix, folder) in singles)
        {
            foreach (var entry in media.Where(entry => entry.FullName.StartsWith(prefix, StringComparison.Ordinal)))
            {
                var name = entry.Name;
                restored[entry.FullName] = Restore(folder, [(entry, "")], n => n == 0 ? name : $"{Path.GetFileNameWithoutExtension(name)}-{n}{Path.GetExtension(name)}", meter);
            }
        }

        foreach (var clips in media.Where(entry => entry.FullName.StartsWith(ClipEntries, StringComparison.Ordinal))
                     .GroupBy(entry => entry.FullName[ClipEntries.Length..].Split('/')[0]))
        {
            var files = clips.Select(entry => (entry, entry.FullName[(ClipEntries.Length + clips.Key.Length)..].TrimStart('/'))).ToList();
            restored[ClipEntries + clips.Key] = Restore(LorvalixContentFolders.VideoClipsFolder(contentRoot), files, n => n == 0 ? clips.Key : $"{clips.Key}-{n}", meter);
        }

        string Local(string value) => restored.TryGetValue(value, out var local) ? local : value;
        var overlay = manifest.Overlay;
        overlay.BackgroundImagePath = Local(overlay.BackgroundImagePath);
        overlay.BackgroundVideoPath = Local(overlay.BackgroundVideoPath);
        overlay.BackgroundVideoClipFolder = Local(overlay.BackgroundVideoClipFolder);
        overlay.PromptFilePath = Local(overlay.PromptFilePath);
        var tracks = manifest.Queue.OrderBy(track => track.Order).Select(track =>
        {
            var audio = Local(track.AudioUrl);
            // Disk tracks are keyed "local:" + path (Files pane), so the key follows the new path.
            var id = audio != track.AudioUrl && track.Id.StartsWith("local:", StringComparison.Ordinal) ? "local:" + audio : track.Id;
            track.AudioUrl = audio;
            return new LibraryTrack(id, track.Title, track.Source, audio, track.IsLocal, track.Meta, track.SideLabel);
        }).ToList();
        progress.Report(new OperationProgress(100, "Session imported."));
        return new ImportedLorvalixSession(manifest, tracks);
    }

    /// <summary>
    /// The manifest as it will be written and the media to bundle (entry name, source file). Each
    /// file gets a numbered entry folder, so two files of the same name don't collide; a file
    /// queued twice is bundled once.
    /// </summary>
    private static (LorvalixSessionManifest Manifest, List<(string Entry, string Source)> Media) Plan(string title, string description, List<LibraryTrack> queue, int currentIndex, OverlaySettings overlay)
    {
        var media = new List<(string Entry, string Source)>();
        var bundled = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string Bundle(string prefix, string source)
        {
            if (!bundled.TryGetValue(source, out var entry))
            {
                entry = bundled[source] = $"{prefix}{media.Count}/{Path.GetFileName(source)}";
                media.Add((entry, source));
            }

            return entry;
        }

        var tracks = queue.Select((track, index) =>
        {
            var item = LorvalixSessionTrack.FromLibraryTrack(track, index);
            if (track.IsLocal && File.Exists(track.AudioUrl))
            {
                item.AudioUrl = Bundle(AudioEntries, track.AudioUrl);
            }

            return item;
        }).ToList();

        var copy = JsonSerializer.Deserialize<OverlaySettings>(JsonSerializer.Serialize(overlay, JsonOptions), JsonOptions)!;
        if (File.Exists(copy.BackgroundImagePath))
        {
            copy.BackgroundImagePath = Bundle(BackgroundEntries, copy.BackgroundImagePath);
        }

        var clipFolder = copy.BackgroundVideoClipFolder.TrimEnd('/', '\\');
        if (copy.BackgroundVideoSource.Equals("Clips", StringComparison.OrdinalIgnoreCase))
        {
            if (Directory.Exists(clipFolder))
            {
                var name = Path.GetFileName(clipFolder);
                // The clips the overlay plays from that folder; other files stay out of the bundle.
                media.AddRange(OverlayClips.Find(clipFolder, shuffle: false)
                    .Select(file => ($"{ClipEntries}{name}/{Path.GetRelativePath(clipFolder, file).Replace('\\', '/')}", file)));
                copy.BackgroundVideoClipFolder = ClipEntries + name;
            }
        }
        else if (File.Exists(copy.BackgroundVideoPath))
        {
            copy.BackgroundVideoPath = Bundle(VideoEntries, copy.BackgroundVideoPath);
        }

        if (File.Exists(copy.PromptFilePath))
        {
            copy.PromptFilePath = Bundle(PromptEntries, copy.PromptFilePath);
        }

        var manifest = new LorvalixSessionManifest
        {
            Title = title,
            Description = description,
            ExportedAt = DateTimeOffset.Now,
            Overlay = copy,
            Queue = tracks,
            CurrentIndex = tracks.Count == 0 ? 0 : currentIndex
        };
        return (manifest, media);
    }

    private static LorvalixSessionContentDetails Describe(LorvalixSessionManifest manifest, IEnumerable<(string Entry, long Length)> media)
    {
        var items = media.ToList();
        List<(string Entry, long Length)> Under(string prefix) => items.Where(item => item.Entry.StartsWith(prefix, StringComparison.Ordinal)).ToList();
        var overlay = manifest.Overlay;
        var localAudio = Under(AudioEntries).Count;
        var missingAudio = manifest.Queue.Count(track => track.IsLocal && !track.AudioUrl.StartsWith(AudioEntries, StringComparison.Ordinal));
        var hasVideo = Under(VideoEntries).Count > 0;
        var clips = Under(ClipEntries);
        var clipBytes = clips.Sum(clip => clip.Length);
        var clipFolder = clips.Count > 0 ? Path.GetFileName(overlay.BackgroundVideoClipFolder) : "";
        var hasPrompts = Under(PromptEntries).Count > 0;

        var lines = new List<string>
        {
            $"{manifest.Queue.Count} track{(manifest.Queue.Count == 1 ? "" : "s")}, {localAudio} local audio file{(localAudio == 1 ? "" : "s")} included",
            overlay.Enabled ? "Overlay: " + overlay.Mode : "Overlay: off"
        };
        if (missingAudio > 0)
        {
            lines.Add($"{missingAudio} local track{(missingAudio == 1 ? " is" : "s are")} missing on disk and not included");
        }
        if (Under(BackgroundEntries).Count > 0)
        {
            lines.Add("Background image: " + Path.GetFileName(overlay.BackgroundImagePath));
        }
        if (hasVideo)
        {
            lines.Add("Background video: " + Path.GetFileName(overlay.BackgroundVideoPath));
        }
        if (clips.Count > 0)
        {
            lines.Add($"Video clips: {clipFolder} ({clips.Count} clip{(clips.Count == 1 ? "" : "s")}, {clipBytes / 1048576.0:0.0} MB)");
        }
        if (hasPrompts)
        {
            lines.Add("Prompts: " + Path.GetFileName(overlay.PromptFilePath));
        }
        if (items.Count > 0)
        {
            lines.Add($"Bundled media: {items.Sum(item => item.Length) / 1048576.0:0.0} MB");
        }

        return new LorvalixSessionContentDetails(
            string.Join(Environment.NewLine, lines),
            manifest.Queue.Count,
            localAudio,
            overlay.Enabled,
            overlay.Mode,
            hasVideo ? "Single" : clips.Count > 0 ? "Clips" : "",
            hasVideo,
            clips.Count > 0,
            clips.Count,
            clipBytes,
            clipFolder,
            hasPrompts);
    }

    private static LorvalixSessionManifest ReadManifest(ZipArchive archive)
    {
        var entry = archive.GetEntry(ManifestEntry) ?? throw new InvalidDataException("The session has no manifest.");
        using var stream = entry.Open();
        var manifest = JsonSerializer.Deserialize<LorvalixSessionManifest>(stream, JsonOptions);
        if (manifest?.Format != FormatTag)
        {
            throw new InvalidDataException($"Not a ZalriMex session (format \"{manifest?.Format}\").");
        }

        return manifest;
    }

    private static IEnumerable<ZipArchiveEntry> MediaEntries(ZipArchive archive) =>
        archive.Entries.Where(entry => entry.FullName.StartsWith("media/", StringComparison.Ordinal) && !entry.FullName.EndsWith('/'));

    /// <summary>
    /// Writes the files (entry, path relative to the candidate) under folder/candidate(n) for the
    /// first n where each is missing or already identical, and returns that target. An entry that
    /// would land outside folder is refused.
    /// </summary>
    private static string Restore(string folder, List<(ZipArchiveEntry Entry, string Relative)> files, Func<int, string> candidate, ProgressMeter meter)
    {
        var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        string Destination(string target, string relative)
        {
            var destination = Path.GetFullPath(Path.Combine(target, relative));
            return destination.StartsWith(root, StringComparison.Ordinal) ? destination : throw new InvalidDataException("The session holds an unsafe path: " + relative);
        }

        var n = 0;
        var target = Path.Combine(folder, candidate(0));
        while (!files.All(file => IsMissingOrSame(file.Entry, Destination(target, file.Relative))))
        {
            target = Path.Combine(folder, candidate(++n));
        }

        foreach (var (entry, relative) in files)
        {
            var destination = Destination(target, relative);
            meter.Message = "Restoring " + entry.Name + "...";
            if (File.Exists(destination))
            {
                meter.Advance(entry.Length);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var input = entry.Open();
            using var output = File.Create(destination);
            Copy(input, output, meter, CancellationToken.None);
        }

        return Path.GetFullPath(target);
    }

    private static bool IsMissingOrSame(ZipArchiveEntry entry, string path)
    {
        if (!File.Exists(path))
        {
            return true;
        }

        if (new FileInfo(path).Length != entry.Length)
        {
            return false;
        }

        using var bundled = entry.Open();
        using var existing = File.OpenRead(path);
        return SHA256.HashData(bundled).AsSpan().SequenceEqual(SHA256.HashData(existing));
    }

    private static void Copy(Stream input, Stream output, ProgressMeter meter, CancellationToken token)
    {
        var buffer = new byte[81920];
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            token.ThrowIfCancellationRequested();
            output.Write(buffer, 0, read);
            meter.Advance(read);
        }
    }

    /// <summary>
    /// Reports progress by bytes, once per whole percent.
    /// </summary>
    private sealed class ProgressMeter(long total, IProgress<OperationProgress> progress)
    {
        private long _done;
        private int _lastPercent = -1;

        public string Message { get; set; } = "";

        public void Advance(long bytes)
        {
            _done += bytes;
            var percent = (int)(_done * 100 / Math.Max(1, total));
            if (percent != _lastPercent)
            {
                _lastPercent = percent;
                progress.Report(new OperationProgress(percent, Message));
            }
        }
    }
}
