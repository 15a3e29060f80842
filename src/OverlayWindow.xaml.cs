/*
 * Edits the overlay settings held by a player window, either as a main panel that sets global
 * flags and opens section panels, or as a section panel that edits one group (Visuals, Background,
 * Video or Prompts). Each control change goes through QueueSave, which reads the controls into a
 * copy of the player's current settings, applies that copy as a live preview and restarts a 750 ms
 * timer whose tick saves it. LoadSettings raises _isLoading so that filling the controls does not
 * queue saves. The main panel keys its open section panels by name, stacks them below itself, and
 * can hand them to another main panel through ReleaseChildPanels and AdoptChildPanels. Picked
 * images and videos are copied into the content folders by ImportManagedFile before they are
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Win32;

namespace CalvaVan;
public partial class OverlayWindow : Window
{
    /// <summary>
    /// Every panel reads settings from this window and sends previews and saves to it, so it is the
    /// one place where the main panel and its section panels meet.
    /// </summary>
    private readonly WinampPlayerWindow _playerWindow;
    /// <summary>
    /// Null or whitespace makes this the main panel; any other value names the group it edits. The
    /// switches below match it case-sensitively, while the child dictionary does not.
    /// </summary>
    private readonly string? _panelSection;
    /// <summary>
    /// True only while LoadSettings assigns controls, so the change handlers those assignments
    /// trigger return without previewing or saving.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Filled only by the main panel. An entry is removed when its panel closes, so an entry that
    /// is still loaded means that panel is open.
    /// </summary>
    private readonly Dictionary<string, OverlayWindow> _childPanels = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Debounce: each change restarts the interval, so dragging a slider saves once, 750 ms after
    /// the last move.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(750) };
    /// <summary>
    /// Hides the status toast 1.4 s after a message, unless ShowStatus was told to keep it visible.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(1.4) };

    /// <summary>
    /// Read by AdoptChildPanels to re-key panels taken over from another main panel.
    /// </summary>
    public string? PanelSection => _panelSection;

    public OverlayWindow(WinampPlayerWindow playerWindow, string? panelSection = null)
    {
        InitializeComponent();
        _playerWindow = playerWindow;
        _panelSection = panelSection;
        // Sets title, height and visible groups before LoadSettings fills the controls.
        ConfigurePanelMode();

        // Stopping first makes each queued burst of edits commit exactly once.
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); CommitCurrentSettings(); };
        // An edit still waiting for the timer is saved when the panel closes: the player holds its
        // preview then, unless a reset or load has replaced it since.
        Closing += (_, _) => { if (_saveTimer.IsEnabled) { _saveTimer.Stop(); _playerWindow.SaveOverlaySettings(_playerWindow.GetOverlaySettings()); } };
        _statusTimer.Tick += (_, _) => { _statusTimer.Stop(); StatusToast.Visibility = Visibility.Collapsed; StatusText.Text = ""; };

        // The _isLoading guard keeps these initial assignments from writing back to the player.
        LoadSettings(_playerWindow.GetOverlaySettings());
        // Only the main panel positions children, re-stacking them whenever it is shown, moved or
        // resized.
        if (string.IsNullOrWhiteSpace(_panelSection))
        {
            Loaded += (_, _) => ArrangeChildPanels();
            LocationChanged += (_, _) => ArrangeChildPanels();
            SizeChanged += (_, _) => ArrangeChildPanels();
        }
    }

    /// <summary>
    /// The main panel shows the global flags and section buttons with no group. A section panel
    /// hides both, shows its group and takes a per-section height.
    /// </summary>
    private void ConfigurePanelMode()
    {
        if (string.IsNullOrWhiteSpace(_panelSection))
        {
            Height = 260;
            MinHeight = 250;
            TitleText.Text = "OVERLAY";
            SubtitleText.Text = "Desktop visuals outside the player panels";
            // An empty name matches no group, so all four group panels are collapsed.
            ShowOverlaySection("");
            return;
        }

        // _panelSection is non-empty here because the whitespace case returned above.
        TitleText.Text = $"OVERLAY | {_panelSection.ToUpperInvariant()}";
        SubtitleText.Text = _panelSection switch
        {
            "Visuals" => "Choose the visual mode, palette, scale, and speed",
            "Background" => "Set a background image or background color",
            "Video" => "Choose a background video or shuffled video clips",
            "Prompts" => "Load timed words and style their screen text",
            _ => "Configure overlay settings"
        };
        Height = _panelSection switch
        {
            "Visuals" => 320,
            "Background" => 245,
            "Video" => 360,
            "Prompts" => 370,
            _ => 320
        };
        // Caps the minimum at 310, e.g. Prompts (370) gets MinHeight 310 and Background (245)
        // keeps 245.
        MinHeight = Math.Min(Height, 310);
        GlobalPanel.Visibility = Visibility.Collapsed;
        SectionButtons.Visibility = Visibility.Collapsed;
        ShowOverlaySection(_panelSection);
    }

    private void LoadSettings(OverlaySettings settings)
    {
        _isLoading = true;
        EnabledBox.IsChecked = settings.Enabled;
        OnlyWhilePlayingBox.IsChecked = settings.OnlyWhilePlaying;
        AudioReactiveBox.IsChecked = settings.AudioReactive;
        SelectComboValue(ModeBox, settings.Mode);
        SelectComboValue(PaletteBox, settings.Palette);
        SelectComboValue(BackgroundTintBox, settings.BackgroundTint);
        BackgroundImageBox.Text = settings.BackgroundImagePath;
        var videoSource = settings.BackgroundVideoSource;
        // A stored Single source with no video path but a clip folder is shown as Clips. For
        // example, Single with an empty path and a set folder opens on the Clips tab.
        if (videoSource.Equals("Single", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(settings.BackgroundVideoPath)
            && !string.IsNullOrWhiteSpace(settings.BackgroundVideoClipFolder))
        {
            videoSource = "Clips";
        }
        // Passes save false so switching the tab here queues nothing.
        SetVideoSourceMode(videoSource, false);
        BackgroundVideoBox.Text = settings.BackgroundVideoPath;
        VideoClipFolderBox.Text = settings.BackgroundVideoClipFolder;
        RandomClipsBox.IsChecked = settings.RandomizeVideoClips;
        PromptFileBox.Text = settings.PromptFilePath;
        SelectComboValue(PromptColorBox, settings.PromptColor);
        SelectComboValue(PromptFontBox, settings.PromptFontFamily);
        SelectComboValue(PromptEffectBox, settings.PromptEffect);
        PromptFontSizeSlider.Value = settings.PromptFontSize;
        OpacitySlider.Value = settings.Opacity;
        BackgroundOpacitySlider.Value = settings.BackgroundOpacity;
        VideoOpacitySlider.Value = settings.BackgroundVideoOpacity;
        VideoVolumeSlider.Value = settings.BackgroundVideoVolume;
        VideoZoomSlider.Value = settings.BackgroundVideoZoom;
        ScaleSlider.Value = settings.Scale;
        SpeedSlider.Value = settings.Speed;
        _isLoading = false;
        // Labels come from the settings argument, because QueueSave, which normally updates them,
        // returns early while loading.
        UpdateLabels(settings);
    }

    /// <summary>
    /// Any checkbox, combo or text change comes through here.
    /// </summary>
    private void Setting_Changed(object? sender, RoutedEventArgs e) => QueueSave();

    private void Slider_Changed(object? sender, RoutedPropertyChangedEventArgs<double> e) => QueueSave();

    /// <summary>
    /// Skips changes made by LoadSettings or before the window has loaded. Otherwise it previews at
    /// once and defers the save.
    /// </summary>
    private void QueueSave()
    {
        if (_isLoading || !IsLoaded)
            return;

        var settings = ReadSettings();
        UpdateLabels(settings);
        _playerWindow.ApplyOverlaySettingsPreview(settings);

        // Stop then Start restarts the full 750 ms interval rather than letting an earlier
        // countdown finish.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>
    /// Re-reads the controls at tick time, so the save reflects the latest state, not the value
    /// captured when the timer was started.
    /// </summary>
    private void CommitCurrentSettings()
    {
        if (_isLoading || !IsLoaded)
            return;

        var settings = ReadSettings();
        _playerWindow.SaveOverlaySettings(settings);
        ShowStatus(settings.Enabled ? "Overlay settings saved." : "Overlay disabled.");
    }

    /// <summary>
    /// Starts from the player's current settings so each panel overwrites only its own group and
    /// keeps values other panels have set. The main panel writes just the three global flags, and
    /// an unrecognised section returns the copy unchanged.
    /// </summary>
    private OverlaySettings ReadSettings()
    {
        // Working on a copy leaves the object returned by GetOverlaySettings untouched until
        // preview or save hands the new one over.
        var settings = CloneSettings(_playerWindow.GetOverlaySettings());
        if (string.IsNullOrWhiteSpace(_panelSection))
        {
            settings.Enabled = EnabledBox.IsChecked == true;
            settings.OnlyWhilePlaying = OnlyWhilePlayingBox.IsChecked == true;
            settings.AudioReactive = AudioReactiveBox.IsChecked == true;
            return settings;
        }

        switch (_panelSection)
        {
            case "Visuals":
                // Each fallback is used when no item with string content is selected.
                settings.Mode = GetComboValue(ModeBox, "Fractal Bloom");
                settings.Palette = GetComboValue(PaletteBox, "Lorvalix Pink");
                settings.Opacity = OpacitySlider.Value;
                settings.Scale = ScaleSlider.Value;
                settings.Speed = SpeedSlider.Value;
                break;
            case "Background":
                settings.BackgroundImagePath = BackgroundImageBox.Text.Trim();
                settings.BackgroundTint = GetComboValue(BackgroundTintBox, "Hot Pink");
                settings.BackgroundOpacity = BackgroundOpacitySlider.Value;
                break;
            case "Video":
                var videoSource = GetVideoSourceMode();
                settings.BackgroundVideoSource = videoSource;
                // Only the active source keeps its value. With Clips, the path is saved as "" and
                // the folder text is kept; with Single, the reverse.
                settings.BackgroundVideoPath = videoSource.Equals("Clips", StringComparison.OrdinalIgnoreCase)
                    ? ""
                    : BackgroundVideoBox.Text.Trim();
                settings.BackgroundVideoClipFolder = videoSource.Equals("Clips", StringComparison.OrdinalIgnoreCase)
                    ? VideoClipFolderBox.Text.Trim()
                    : "";
                settings.RandomizeVideoClips = RandomClipsBox.IsChecked == true;
                settings.BackgroundVideoOpacity = VideoOpacitySlider.Value;
                settings.BackgroundVideoVolume = VideoVolumeSlider.Value;
                settings.BackgroundVideoZoom = VideoZoomSlider.Value;
                break;
            case "Prompts":
                settings.PromptFilePath = PromptFileBox.Text.Trim();
                settings.PromptColor = GetComboValue(PromptColorBox, "Hot Pink");
                settings.PromptFontFamily = GetComboValue(PromptFontBox, "Arial");
                settings.PromptFontSize = PromptFontSizeSlider.Value;
                settings.PromptEffect = GetComboValue(PromptEffectBox, "None");
                break;
        }
        return settings;
    }

    /// <summary>
    /// Copies field by field. Any OverlaySettings property not listed here gets its default in
    /// every ReadSettings result, so a newly added property must be added here too.
    /// </summary>
    private static OverlaySettings CloneSettings(OverlaySettings source)
    {
        return new OverlaySettings
        {
            Enabled = source.Enabled,
            Mode = source.Mode,
            OnlyWhilePlaying = source.OnlyWhilePlaying,
            Opacity = source.Opacity,
            Scale = source.Scale,
            Speed = source.Speed,
            AudioReactive = source.AudioReactive,
            Palette = source.Palette,
            BackgroundImagePath = source.BackgroundImagePath,
            BackgroundVideoSource = source.BackgroundVideoSource,
            BackgroundVideoPath = source.BackgroundVideoPath,
            BackgroundVideoClipFolder = source.BackgroundVideoClipFolder,
            RandomizeVideoClips = source.RandomizeVideoClips,
            PromptFilePath = source.PromptFilePath,
            PromptColor = source.PromptColor,
            PromptFontFamily = source.PromptFontFamily,
            PromptFontSize = source.PromptFontSize,
            PromptEffect = source.PromptEffect,
            BackgroundTint = source.BackgroundTint,
            BackgroundOpacity = source.BackgroundOpacity,
            BackgroundVideoOpacity = source.BackgroundVideoOpacity,
            BackgroundVideoVolume = source.BackgroundVideoVolume,
            BackgroundVideoZoom = source.BackgroundVideoZoom
        };
    }

    /// <summary>
    /// Volume and zoom are stored as fractions and shown as percentages, e.g. 0.35 shows "35%" and
    /// 1.25 shows "125%". Font size is shown with one decimal and a "vh" suffix.
    /// </summary>
    private void UpdateLabels(OverlaySettings settings)
    {
        OpacityLabel.Text = $"Opacity: {settings.Opacity:0.00}";
        BackgroundOpacityLabel.Text = $"Background opacity: {settings.BackgroundOpacity:0.00}";
        VideoOpacityLabel.Text = $"Video opacity: {settings.BackgroundVideoOpacity:0.00}";
        VideoVolumeLabel.Text = $"Video sound: {settings.BackgroundVideoVolume * 100:0}%";
        VideoZoomLabel.Text = $"Video zoom: {settings.BackgroundVideoZoom * 100:0}%";
        PromptFontSizeLabel.Text = $"Font size: {settings.PromptFontSize:0.0}vh";
        ScaleLabel.Text = $"Scale: {settings.Scale:0.00}";
        SpeedLabel.Text = $"Speed: {settings.Speed:0.00}";
    }

    /// <summary>
    /// The box receives the path of the copy inside the overlay backgrounds folder, not the picked
    /// path.
    /// </summary>
    private void BrowseBackground_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose overlay background image",
            Filter = "Image files|*.png;*.jpg;*.jpeg;*.webp;*.bmp|All files|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) == true)
        {
            try
            {
                BackgroundImageBox.Text = ImportManagedFile(
                    dialog.FileName,
                    root => LorvalixContentFolders.OverlayBackgroundsFolder(root),
                    "background");
                ShowStatus("Background copied into overlay folder.");
            }
            catch (Exception ex)
            {
                // The error toast stays visible, and returning here queues no save, so settings
                // keep the previous image.
                ShowStatus($"Could not copy background: {ex.Message}", true);
                return;
            }
            QueueSave();
        }
    }

    /// <summary>
    /// Copies the video into the video folder and switches to the Single tab without saving. The
    /// QueueSave at the end then saves path and mode together.
    /// </summary>
    private void BrowseVideo_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose overlay background video",
            Filter = "Video files|*.mp4;*.webm;*.mov;*.m4v|All files|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) == true)
        {
            try
            {
                BackgroundVideoBox.Text = ImportManagedFile(
                    dialog.FileName,
                    root => LorvalixContentFolders.VideoFolder(root),
                    "video");
                SetVideoSourceMode("Single", false);
                ShowStatus("Video copied into video folder.");
            }
            catch (Exception ex)
            {
                ShowStatus($"Could not copy video: {ex.Message}", true);
                return;
            }
            QueueSave();
        }
    }

    /// <summary>
    /// The folder is used where it is, not copied. The dialog opens at the current folder if it
    /// exists, else at the clips folder under the content root.
    /// </summary>
    private void BrowseClipFolder_Click(object? sender, RoutedEventArgs e)
    {
        // An empty configured content root falls back to DefaultRoot; the prompt browser and
        // ImportManagedFile do the same.
        var contentRoot = DesktopSettingsStore.Load().ContentRootFolder;
        if (string.IsNullOrWhiteSpace(contentRoot))
            contentRoot = LorvalixContentFolders.DefaultRoot;

        var dialog = new OpenFolderDialog
        {
            Title = "Choose overlay video clips folder",
            InitialDirectory = Directory.Exists(VideoClipFolderBox.Text)
                ? VideoClipFolderBox.Text
                : LorvalixContentFolders.VideoClipsFolder(contentRoot)
        };

        if (dialog.ShowDialog(this) == true)
        {
            VideoClipFolderBox.Text = dialog.FolderName;
            SetVideoSourceMode("Clips", false);
            ShowStatus("Video clips folder selected.");
            QueueSave();
        }
    }

    /// <summary>
    /// EnsureStructure is called before the prompts folder is used as the dialog's start. The
    /// chosen file is referenced in place, not copied.
    /// </summary>
    private void BrowsePromptFile_Click(object? sender, RoutedEventArgs e)
    {
        var contentRoot = DesktopSettingsStore.Load().ContentRootFolder;
        if (string.IsNullOrWhiteSpace(contentRoot))
            contentRoot = LorvalixContentFolders.DefaultRoot;

        LorvalixContentFolders.EnsureStructure(contentRoot);
        var dialog = new OpenFileDialog
        {
            Title = "Choose overlay prompt text file",
            InitialDirectory = LorvalixContentFolders.OverlayPromptsFolder(contentRoot),
            Filter = "Prompt text files|*.txt|All files|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) == true)
        {
            PromptFileBox.Text = dialog.FileName;
            ShowStatus("Prompt file selected.");
            QueueSave();
        }
    }

    /// <summary>
    /// Copies a picked file into a managed folder under the content root and returns the
    /// destination path. Exceptions from the copy reach the browse handlers, which show them.
    /// </summary>
    private static string ImportManagedFile(
        string sourcePath,
        Func<string, string> destinationFolderFactory,
        string fallbackName)
    {
        var contentRoot = DesktopSettingsStore.Load().ContentRootFolder;
        if (string.IsNullOrWhiteSpace(contentRoot))
            contentRoot = LorvalixContentFolders.DefaultRoot;

        LorvalixContentFolders.EnsureStructure(contentRoot);
        var destinationFolder = destinationFolderFactory(contentRoot);
        Directory.CreateDirectory(destinationFolder);

        var extension = Path.GetExtension(sourcePath);
        var rawBaseName = Path.GetFileNameWithoutExtension(sourcePath);
        // Splits the base name on invalid file-name characters, drops empty pieces and joins the
        // rest with "_". If nothing is left, fallbackName is used.
        var safeBaseName = string.Join("_", rawBaseName.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        if (string.IsNullOrWhiteSpace(safeBaseName))
            safeBaseName = fallbackName;

        var destinationPath = Path.Combine(destinationFolder, safeBaseName + extension);
        var copyIndex = 1;
        // If "bg.png" already exists and is another file, this tries "bg-1.png", then "bg-2.png",
        // until a name is free or names the source itself.
        while (File.Exists(destinationPath) && !PathsReferToSameFile(sourcePath, destinationPath))
        {
            destinationPath = Path.Combine(destinationFolder, $"{safeBaseName}-{copyIndex}{extension}");
            copyIndex++;
        }

        // A file picked from the managed folder is its own destination, so it is not copied and
        // its path is returned. overwrite: false makes an existing file raise instead of being
        // replaced.
        if (!PathsReferToSameFile(sourcePath, destinationPath))
            File.Copy(sourcePath, destinationPath, overwrite: false);

        return destinationPath;
    }

    /// <summary>
    /// Compares full path text case-insensitively, ignoring trailing separators; it does not
    /// inspect the files themselves.
    /// </summary>
    private static bool PathsReferToSameFile(string first, string second) =>
        string.Equals(
            Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Clearing only empties the box; ReadSettings then stores an empty path.
    /// </summary>
    private void ClearBackground_Click(object? sender, RoutedEventArgs e)
    {
        BackgroundImageBox.Text = "";
        QueueSave();
    }

    /// <summary>
    /// The source mode is left as is, so Single is saved with an empty path.
    /// </summary>
    private void ClearVideo_Click(object? sender, RoutedEventArgs e)
    {
        BackgroundVideoBox.Text = "";
        QueueSave();
    }

    private void ClearClipFolder_Click(object? sender, RoutedEventArgs e)
    {
        VideoClipFolderBox.Text = "";
        QueueSave();
    }

    private void ClearPromptFile_Click(object? sender, RoutedEventArgs e)
    {
        PromptFileBox.Text = "";
        QueueSave();
    }

    /// <summary>
    /// The button's string Tag names the mode; other senders or tags are ignored. Switching tabs
    /// here does queue a save.
    /// </summary>
    private void VideoSourceMode_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string mode })
            SetVideoSourceMode(mode);
    }

    /// <summary>
    /// Anything other than "Clips" (any case) becomes Single. Panel visibility is the stored state
    /// that GetVideoSourceMode reads back.
    /// </summary>
    private void SetVideoSourceMode(string mode, bool save = true)
    {
        var normalized = mode.Equals("Clips", StringComparison.OrdinalIgnoreCase) ? "Clips" : "Single";
        SingleVideoPanel.Visibility = normalized == "Single" ? Visibility.Visible : Visibility.Collapsed;
        VideoClipsPanel.Visibility = normalized == "Clips" ? Visibility.Visible : Visibility.Collapsed;
        SetSectionButtonActive(SingleVideoModeButton, normalized == "Single");
        SetSectionButtonActive(VideoClipsModeButton, normalized == "Clips");
        if (save)
            QueueSave();
    }

    private string GetVideoSourceMode() =>
        VideoClipsPanel.Visibility == Visibility.Visible ? "Clips" : "Single";

    /// <summary>
    /// Toggles a section: an open panel for it is closed. Otherwise a new section panel sharing the
    /// player window is opened with this window's owner (or this window) as owner and the same
    /// width.
    /// </summary>
    private void SectionButton_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string section })
        {
            // An entry whose panel is no longer loaded is treated as closed and replaced below.
            if (_childPanels.TryGetValue(section, out var existing) && existing.IsLoaded)
            {
                existing.Close();
                ArrangeChildPanels();
                return;
            }

            var panel = new OverlayWindow(_playerWindow, section)
            {
                Owner = Owner ?? this,
                Width = Width
            };

            _childPanels[section] = panel;
            // Removing the entry on close keeps IsChildOpen and the button highlights correct when
            // the user closes a panel directly.
            panel.Closed += (_, _) =>
            {
                _childPanels.Remove(section);
                UpdateSectionButtonStates();
                ArrangeChildPanels();
            };
            panel.Show();
            ArrangeChildPanels();
            UpdateSectionButtonStates();
        }
    }

    /// <summary>
    /// Stacks loaded children under the main panel with 8 px gaps, in dictionary order. With Top
    /// 100 and ActualHeight 260, the first child goes to 368; if it is 320 high, the next goes to
    /// 696.
    /// </summary>
    public void ArrangeChildPanels()
    {
        if (!string.IsNullOrWhiteSpace(_panelSection))
            return;

        var top = Top + ActualHeight + 8;
        // ToList snapshots the values so the loop does not enumerate the live dictionary.
        foreach (var child in _childPanels.Values.Where(child => child.IsLoaded).ToList())
        {
            child.Left = Left;
            child.Top = top;
            child.Width = Width;
            top += child.ActualHeight + 8;
        }
    }

    /// <summary>
    /// Hands the open panels to the caller without closing them and forgets them here, for
    /// AdoptChildPanels on another main panel.
    /// </summary>
    public IReadOnlyList<OverlayWindow> ReleaseChildPanels()
    {
        var panels = _childPanels.Values.Where(child => child.IsLoaded).ToList();
        _childPanels.Clear();
        UpdateSectionButtonStates();
        return panels;
    }

    public void CloseChildPanels()
    {
        // The snapshot is needed because each Close runs a Closed handler that removes its entry
        // from the dictionary.
        foreach (var child in _childPanels.Values.Where(child => child.IsLoaded).ToList())
            child.Close();
        _childPanels.Clear();
        UpdateSectionButtonStates();
    }

    /// <summary>
    /// Only a main panel adopts panels. Those not loaded or without a section are skipped, and a
    /// panel with the same section as an existing entry replaces it.
    /// </summary>
    public void AdoptChildPanels(IEnumerable<OverlayWindow> panels)
    {
        if (!string.IsNullOrWhiteSpace(_panelSection))
            return;

        foreach (var panel in panels.Where(panel => panel.IsLoaded))
        {
            if (string.IsNullOrWhiteSpace(panel.PanelSection))
                continue;

            var section = panel.PanelSection!;
            _childPanels[section] = panel;
            // This window's own handler is attached so closing an adopted panel updates this
            // dictionary and re-stacks the rest.
            panel.Closed += (_, _) =>
            {
                _childPanels.Remove(section);
                UpdateSectionButtonStates();
                ArrangeChildPanels();
            };
        }
        UpdateSectionButtonStates();
        ArrangeChildPanels();
    }

    /// <summary>
    /// Exact, case-sensitive match, so an unknown or empty name collapses all four groups.
    /// </summary>
    private void ShowOverlaySection(string section)
    {
        VisualsPanel.Visibility = section == "Visuals" ? Visibility.Visible : Visibility.Collapsed;
        BackgroundPanel.Visibility = section == "Background" ? Visibility.Visible : Visibility.Collapsed;
        VideoPanel.Visibility = section == "Video" ? Visibility.Visible : Visibility.Collapsed;
        PromptsPanel.Visibility = section == "Prompts" ? Visibility.Visible : Visibility.Collapsed;

        // Only the main panel has visible section buttons to refresh.
        if (SectionButtons.Visibility == Visibility.Visible)
            UpdateSectionButtonStates();
    }

    /// <summary>
    /// Highlights the buttons of section panels that are currently open, not a group shown in this
    /// window.
    /// </summary>
    private void UpdateSectionButtonStates()
    {
        SetSectionButtonActive(VisualsSectionButton, IsChildOpen("Visuals"));
        SetSectionButtonActive(BackgroundSectionButton, IsChildOpen("Background"));
        SetSectionButtonActive(VideoSectionButton, IsChildOpen("Video"));
        SetSectionButtonActive(PromptsSectionButton, IsChildOpen("Prompts"));
    }

    private bool IsChildOpen(string section) =>
        _childPanels.TryGetValue(section, out var panel) && panel.IsLoaded;

    /// <summary>
    /// Active buttons get solid fills. Inactive ones use alpha 51 and 102 of 255, about 20% and 40%
    /// opacity.
    /// </summary>
    private static void SetSectionButtonActive(Button button, bool active)
    {
        button.Background = active
            ? new SolidColorBrush(Color.FromRgb(255, 20, 147))
            : new SolidColorBrush(Color.FromArgb(51, 20, 20, 20));
        button.BorderBrush = active
            ? new SolidColorBrush(Color.FromRgb(255, 105, 180))
            : new SolidColorBrush(Color.FromArgb(102, 255, 20, 147));
    }

    /// <summary>
    /// Only a selected ComboBoxItem whose content is a string counts; anything else yields the
    /// fallback.
    /// </summary>
    private static string GetComboValue(ComboBox comboBox, string fallback)
    {
        return comboBox.SelectedItem is ComboBoxItem item && item.Content is string value
            ? value
            : fallback;
    }

    /// <summary>
    /// Matches case-insensitively. A stored value with no matching item selects the first item
    /// instead.
    /// </summary>
    private static void SelectComboValue(ComboBox comboBox, string value)
    {
        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Content is string content && content.Equals(value, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }
        comboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Resets every group, not just this panel's, and saves immediately instead of waiting for the
    /// timer.
    /// </summary>
    private void Reset_Click(object? sender, RoutedEventArgs e)
    {
        var defaults = new OverlaySettings();
        LoadSettings(defaults);
        _playerWindow.SaveOverlaySettings(defaults);
        ShowStatus("Overlay reset.");
    }

    /// <summary>
    /// Stopping first keeps an earlier countdown from hiding the new message early. keepVisible
    /// leaves error messages up until the next message.
    /// </summary>
    private void ShowStatus(string message, bool keepVisible = false)
    {
        StatusText.Text = message;
        StatusToast.Visibility = Visibility.Visible;
        _statusTimer.Stop();

        if (!keepVisible)
            _statusTimer.Start();
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Dragging anywhere that reaches this handler moves the window, but only while the left button
    /// is down.
    /// </summary>
    private void Window_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
