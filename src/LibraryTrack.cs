/*
 * Holds one immutable row of the player library: a track, folder, navigation folder or
 * placeholder. It also exposes computed values that the list binds to for indentation, tree lines,
 * icons, the side label, dimming and the add and lock buttons. Only ShowSideLabel can change after
 * construction. No change notification is raised for it, so a binding sees a new value only when
 * it reads the property again.
 */
using System;
using System.Windows;

namespace CalvaVan;

public sealed class LibraryTrack
{
    /// <summary>
    /// This only affects SideLabelVisibility. Folders never show the label, whatever this is set
    /// to.
    /// </summary>
    public bool ShowSideLabel { get; set; } = true;

    public LibraryTrack(
        string id,
        string title,
        string source,
        string audioUrl,
        bool isLocal,
        string? metaOverride = null,
        string? sideLabel = null,
        bool isFolder = false,
        string? folderPath = null,
        bool isNavigationFolder = false,
        bool isPlaceholder = false,
        int depth = 0,
        bool isLocked = false,
        string? creatorSlug = null,
        string? lockReason = null)
    {
        Id = id;
        Title = title;
        Source = source;
        AudioUrl = audioUrl;
        IsLocal = isLocal;
        MetaOverride = metaOverride;
        // Without an explicit side label, the row shows its source.
        SideLabel = sideLabel ?? source;
        IsFolder = isFolder;
        FolderPath = folderPath;
        IsNavigationFolder = isNavigationFolder;
        IsPlaceholder = isPlaceholder;
        // A negative depth is treated as zero, so every indentation derived from it stays
        // non-negative.
        Depth = Math.Max(0, depth);
        // Each depth level indents the row by 16 units, so depth 2 gives a left margin of 32.
        RowIndent = new Thickness(Depth * 16, 0, 0, 0);
        IsLocked = isLocked;
        CreatorSlug = creatorSlug;
        LockReason = lockReason;
    }

    /// <summary>
    /// The cache store's named form; accessory-only tracks are not kept apart from others.
    /// </summary>
    public LibraryTrack(string Id, string Title, string Source, string AudioUrl, bool IsLocal, string? Meta, string? SideLabel, bool IsAccessoryOnly, bool IsLocked = false, string? CreatorSlug = null, string? LockReason = null)
        : this(Id, Title, Source, AudioUrl, IsLocal, Meta, SideLabel, isLocked: IsLocked, creatorSlug: CreatorSlug, lockReason: LockReason)
    {
    }

    public string Id { get; }
    public string Title { get; }
    public string Source { get; }
    public string AudioUrl { get; }
    public bool IsLocal { get; }
    public string SideLabel { get; }
    public bool IsFolder { get; }
    public bool IsNavigationFolder { get; }
    public bool IsPlaceholder { get; }
    public bool IsLocked { get; }
    public string? CreatorSlug { get; }
    public string? LockReason { get; }
    public int Depth { get; }
    public string? FolderPath { get; }
    public Visibility SideLabelVisibility => ShowSideLabel && !IsFolder ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The add button appears only on a real, unlocked track, never on a folder or a placeholder.
    /// </summary>
    public Visibility AddButtonVisibility => !IsFolder && !IsPlaceholder && !IsLocked ? Visibility.Visible : Visibility.Collapsed;
    public Visibility LockButtonVisibility => IsLocked ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Locked rows are drawn at 0.48 opacity, and all other rows fully opaque.
    /// </summary>
    public double RowOpacity => IsLocked ? 0.48 : 1;
    /// <summary>
    /// Local tracks use Hidden rather than Collapsed, which keeps the icon's space so their titles
    /// line up with folder rows. Online tracks drop the space.
    /// </summary>
    public Visibility FolderIconVisibility => IsFolder ? Visibility.Visible : IsLocal ? Visibility.Hidden : Visibility.Collapsed;
    public Visibility TreeLineVisibility => Depth > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The line sits 8 units left of the row's indent, so depth 1 gives 8 and depth 2 gives 24. The
    /// -16 top and bottom margins let it run into the rows above and below.
    /// </summary>
    public Thickness TreeLineMargin => new(Math.Max(0, Depth * 16 - 8), -16, 0, -16);
    public Thickness RowIndent { get; }

    private string? MetaOverride { get; }
    /// <summary>
    /// An explicit meta text wins. Otherwise local tracks show their source alone and online ones
    /// show, for example, "Radio | Online".
    /// </summary>
    public string Meta => MetaOverride ?? (IsLocal ? Source : $"{Source} | Online");

    public Uri GetPlayableUri()
    {
        // The Uri constructor throws when AudioUrl is not an absolute URI.
        return new Uri(AudioUrl, UriKind.Absolute);
    }
}
