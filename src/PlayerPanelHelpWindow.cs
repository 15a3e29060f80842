/*
 * Supplies per-panel help and opens it in a help window owned by the panel that asked. PanelChrome
 * calls Supports before adding a help button, and that button's click calls ShowFor. GetHelp
 * chooses a title and text sections from the window's runtime type: the overlay panel gets several
 * sections, the other supported panels get one each, and any other window gets a generic fallback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CalvaVan
{
    public static class PlayerPanelHelpWindow
    {
        /// <summary>
        /// Built once and reused on every overlay help request; the other panels build a new
        /// one-item array on each call.
        /// </summary>
        private static readonly HelpSection[] OverlaySections =
        [
            new("ACTIVATE THE OVERLAY",
                "Enable desktop overlay turns the visual layer on. Animate only while audio plays pauses visuals with playback. React to spectrum energy makes the visuals respond to the current audio signal. RESET restores the default overlay settings."),
            new("VISUALS",
                "Choose Fractal Bloom or Hypnosphere, then tune Scale, Speed, Palette, and Opacity. Scale changes the visual size, Speed changes the animation rate, Palette changes the color treatment, and Opacity controls how strongly the visual layer appears."),
            new("BACKGROUND",
                "Browse for one local background image, set its opacity, and choose a pink tint. Clear removes the image. The tint remains available even when no image is selected."),
            new("VIDEO",
                "Choose Single video to select one local background video, or Video clips to select a local folder. Clip folders are scanned recursively. With Random clips enabled, clips are shuffled; with it disabled, they play in filename order, so names such as 01 - intro.mp4, 02 - scene.mp4 create a sequence. Video opacity, sound, and zoom are independent controls. Pausing, stopping, hiding, or disabling the overlay stops video audio."),
            new("PROMPTS",
                "Browse for a .txt prompt file, then choose its color, font, screen-relative size, and effect: None, Pulse, Glow, or Flicker. Use one entry per line. Comments may begin with #. Preferred format: 00:10-00:14 | center middle | Breathe slowly. Positions use left, center, or right plus top, middle, or bottom. A simpler format also works: 00:10-00:14 Breathe slowly center middle."),
            new("SAVE AS A SESSION",
                "When you export a session, ZalriMex can package the current queue and overlay setup with local audio, background image, video or video clips, and prompt file. Load that .bssession later to restore the same playlist, media, prompts, and visual settings. Keep in mind that online sharing or publishing may restrict local media.")
        ];

        /// <summary>
        /// Keep this list in step with the arms of GetHelp, or a supported panel gets the fallback
        /// text, or a panel with help text gets no button. Subclasses of these types also match.
        /// </summary>
        public static bool Supports(Window? window)
            => window is LibraryWindow or QueueWindow or PlaylistWindow or SpectrumAnalyzerWindow or OverlayWindow or SessionsWindow;

        /// <summary>
        /// Setting Owner keeps the help window above its panel and closes it when the panel closes.
        /// Show is non-modal, so each click opens another help window.
        /// </summary>
        public static void ShowFor(Window source)
        {
            var (title, sections) = GetHelp(source);
            new HelpPanelWindow(title, sections) { Owner = source }.Show();
        }

        /// <summary>
        /// Arms are tested in order against the runtime type, and the first match wins. The result
        /// is typed as IEnumerable so the shared overlay array and the per-call arrays both fit.
        /// </summary>
        private static (string Title, IEnumerable<HelpSection> Sections) GetHelp(Window? window) => window switch
        {
            LibraryWindow => ("Files help", new[]
            {
                new HelpSection("HOW TO USE THIS PANEL",
                    "Browse online HypnoLibrary tracks and the configured local audio folder. Use filters and search to narrow the list. Add a track with +, or double-click it, to place it in Queue. Online audio may be cached before playback; local files never leave this computer.")
            }),
            QueueWindow => ("Queue help", new[]
            {
                new HelpSection("HOW TO USE THIS PANEL",
                    "Queue is the playback order. Use the arrows to rearrange tracks, X to remove one, Clear to empty the list, and Save to create or update a disk playlist. Saving a queue records references to its tracks; it does not copy local audio.")
            }),
            PlaylistWindow => ("Playlists help", new[]
            {
                new HelpSection("HOW TO USE THIS PANEL",
                    "Public lists are shared ZalriMex playlists. Disk lists are saved on this computer. An active LorvalixID supporter session can use SAVE ONLINE beside a disk playlist to review the cloud version, change its title and description, save it privately to Lorvalix Cloud, or publish it. Local and unavailable tracks are excluded; cloud playlists need at least three eligible HypnoLibrary tracks.")
            }),
            SpectrumAnalyzerWindow => ("Spectrum help", new[]
            {
                new HelpSection("HOW TO USE THIS PANEL",
                    "Spectrum displays the current audio signal and provides equalizer controls when available. Adjustments affect playback only. If the analyzer is unavailable for a track, the player continues normally.")
            }),
            OverlayWindow => ("Overlay help", OverlaySections),
            SessionsWindow => ("Sessions help", new[]
            {
                new HelpSection("HOW TO USE THIS PANEL",
                    "Sessions are local .bssession bundles containing a queue, playback setup, and overlay configuration. Export bundles can include local queue audio, the background image, a single background video or video-clip folder, and the prompt file. Loading that session restores the packaged media and settings so the experience can be reproduced later. Online sharing or publishing may be limited when local media is involved.")
            }),
            _ => ("Help", new[]
            {
                new HelpSection("HELP", "No help is available for this panel.")
            })
        };
    }
}
