using System;
using System.Collections.Generic;

namespace CalvaVan;
/// <summary>
/// <c>.bssession</c> ZIP package manifest at the root of the archive.
/// </summary>
/// <remarks>
/// Version <see cref="Version"/> = 1: overlay, queue, and optional local media entries.
/// </remarks>
public sealed class LorvalixSessionManifest
{
  /// <summary>
  /// Fixed format tag identifying the archive as a session package; a manifest with any other value
  /// is not this format.
  /// </summary>
  public string Format { get; set; } = "zalrimex-session";
  public int Version { get; set; } = 1;
  public string Title { get; set; } = "";
  public string Description { get; set; } = "";
  public DateTimeOffset ExportedAt { get; set; }
  public OverlaySettings Overlay { get; set; } = new();
  public List<LorvalixSessionTrack> Queue { get; set; } = [];
  /// <summary>
  /// Position within Queue of the track that was current at export; zero when the queue is empty,
  /// so it is only meaningful while Queue has entries.
  /// </summary>
  public int CurrentIndex { get; set; }
}
public sealed class LorvalixSessionTrack
{
  public string Id { get; set; } = "";
  public string Source { get; set; } = "";
  public string Title { get; set; } = "";
  public string AudioUrl { get; set; } = "";
  public bool IsLocal { get; set; }
  /// <summary>
  /// Carries the caller-supplied position rather than the list index, so the queue order survives
  /// even if the list is reordered.
  /// </summary>
  public int Order { get; set; }
  public string Meta { get; set; } = "";
  public string SideLabel { get; set; } = "";
  /// <summary>
  /// Copies the display and playback fields one to one; order comes from the caller, usually the
  /// track's queue position.
  /// </summary>
  public static LorvalixSessionTrack FromLibraryTrack(LibraryTrack track, int order) => new()
  {
    Id = track.Id,
    Title = track.Title,
    Source = track.Source,
    AudioUrl = track.AudioUrl,
    IsLocal = track.IsLocal,
    Order = order,
    Meta = track.Meta,
    SideLabel = track.SideLabel,
  };
}
/// <summary>Progress reported from background file work.</summary>
public sealed record OperationProgress(double Percent, string Message);
/// <summary>An imported <c>.bssession</c> with its manifest and tracks.</summary>
public sealed record ImportedLorvalixSession(LorvalixSessionManifest Manifest, List<LibraryTrack> Tracks);

/// <summary>Human-readable detail for a <c>.bssession</c>.</summary>
public sealed record LorvalixSessionContentDetails(
  string Summary,
  int TrackCount,
  int LocalAudioCount,
  bool OverlayEnabled,
  string OverlayMode,
  string BackgroundVideoSource,
  bool HasSingleVideo,
  bool HasVideoClips,
  int VideoClipCount,
  long VideoClipBytes,
  string VideoClipFolderName,
  bool HasPrompts);
