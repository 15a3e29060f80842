/*
 * Supplies the player's help text: three fixed titled sections, handed with the window title to
 * the HelpPanelWindow base class, which shows them.
 */
namespace CalvaVan;

/// <summary>
/// The player's own help, opened by the "?" in its title bar.
/// </summary>
public sealed class PlayerHelpWindow : HelpPanelWindow
{
    /// <summary>
    /// Static and read-only, so every player help window shares this one array; each entry pairs an
    /// upper-case heading with a single paragraph.
    /// </summary>
    private static readonly HelpSection[] Sections =
    [
        new("PLAYBACK",
            "Send a track from Files, Lists, or Queue to play it. The buttons under the wave play or pause, stop, go to the previous or next track in Queue, and restart the current track. When a track ends, the next one in Queue starts. Online tracks are cached on this computer before they play."),
        new("PANELS",
            "Files opens the online and local library, Queue the playback order, Lists the playlists, Spec the spectrum analyzer and equalizer, Overlay the desktop overlay settings, and Sessions the saved session bundles. Each button opens or closes its panel; open panels stack below the player and move with it. Every panel has its own ? help."),
        new("WINDOW",
            "Reset stops playback, empties Queue, and restores the default overlay settings. _ hides the player and its panels; the desktop overlay stays while audio plays. Use the Player button on the launcher (or Launch on the backend launcher that opened the player) to show them again. X closes the player and its panels.")
    ];

    /// <summary>
    /// Nothing is set up here beyond the base call; any change to the help goes in Sections.
    /// </summary>
    public PlayerHelpWindow()
        : base("Player help", Sections)
    {
    }
}
