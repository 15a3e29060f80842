using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using CalvaVan.Services;
using Brushes = System.Windows.Media.Brushes;

namespace CalvaVan;

public partial class MainWindow : Window
{
    private const string DesktopWebsiteBaseUrl = "https://www.zalrimex.com";
    /// <summary>
    /// Window size in both the closed and open states; only the inner Panel changes between phone
    /// and tablet frames.
    /// </summary>
    private const double LauncherOpenWidth = 816;
    private const double LauncherOpenHeight = 768;
    /// <summary>
    /// Panel sizes for the two device frames, chosen by ApplyDeviceFrameMode and animated between
    /// on a frame switch.
    /// </summary>
    private const double PhonePanelWidth = 330;
    private const double PhonePanelHeight = 684;
    private const double TabletPanelWidth = 576;
    private const double TabletPanelHeight = 732;

    private bool _isPanelOpen;
    private CompanionMode _mode;
    private DeviceFrameMode _deviceFrameMode = DeviceFrameMode.Phone;
    private bool _showHomeMenu = true;
    private bool _showUrlMenu;
    /// <summary>
    /// Browser zoom steps for the phone frame; with _zoomIndex at 1 the default zoom is 0.82.
    /// </summary>
    private readonly double[] _zoomLevels = [0.72, 0.82, 0.92, 1.0];
    private int _zoomIndex = 1;
    /// <summary>
    /// Cycles 0, 1, 2 in ChangeCase_Click to pick the panel background.
    /// </summary>
    private int _caseIndex;
    /// <summary>
    /// A plain List does not raise change notifications, so every bulk change to it is followed by
    /// LibraryList.Items.Refresh.
    /// </summary>
    private readonly List<LibraryTrack> _libraryTracks = [];
    private readonly ObservableCollection<PhoneFavoriteLink> _phoneFavoriteLinks = [];
    /// <summary>
    /// Index into _libraryTracks of the last track PlayTrack started; -1 means nothing has been
    /// played yet.
    /// </summary>
    private int _currentTrackIndex = -1;
    /// <summary>
    /// Computed on each access by passing the default address to LorvalixApiBase.Resolve.
    /// </summary>
    private static string ApiBaseUrl => LorvalixApiBase.Resolve("https://library-api.example");
    private readonly HttpClient _http = new();
    private WinampPlayerWindow? _playerWindow;
    private BcqWindow? _bcqWindow;
    private SettingsWindow? _settingsWindow;
    private ToolsWindow? _toolsWindow;
    /// <summary>
    /// True between EnterBrowserFullscreen and ExitBrowserFullscreen; both methods check it so
    /// repeated events do nothing.
    /// </summary>
    private bool _browserFullscreen;
    private static readonly Duration DeviceSwitchDuration = TimeSpan.FromMilliseconds(180);
    /// <summary>
    /// While true, the online sessions badge shows download progress, and new-session counts are
    /// only stored in _onlineSessionsNewCount.
    /// </summary>
    private bool _onlineSessionDownloadActive;
    private int _onlineSessionsNewCount;
    /// <summary>
    /// Snapshot of every layout value that EnterBrowserFullscreen overwrites, taken before the
    /// change so ExitBrowserFullscreen can put each one back.
    /// </summary>
    private Rect _beforeFullscreenBounds;
    private Thickness _beforeFullscreenPanelMargin;
    private Thickness _beforeFullscreenChromeMargin;
    private Thickness _beforeFullscreenPhonePanelMargin;
    private Thickness _beforeFullscreenPanelBorderThickness;
    private Thickness _beforeFullscreenPhoneScreenBorderThickness;
    private CornerRadius _beforeFullscreenPanelCornerRadius;
    private CornerRadius _beforeFullscreenPhoneScreenCornerRadius;
    private int _beforeFullscreenPanelColumn;
    private int _beforeFullscreenPanelColumnSpan;
    private GridLength _beforeFullscreenContentColumnWidth;
    private GridLength _beforeFullscreenNavColumnWidth;
    private int _beforeFullscreenNavColumn;
    private int _beforeFullscreenNavColumnSpan;

    public MainWindow()
    {
        InitializeComponent();
        // The event is static, so this subscription keeps a reference to this window for as long
        // as the subscription lasts.
        BcqWindow.TotalUnreadChanged += UpdateBcqUnreadBadge;
        // Seeding happens before Loaded so the list already has the three bundled samples when it
        // is bound as ItemsSource.
        SeedFreeLibrary();
        LoadPhoneFavorites();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks here until the folder setup window closes, so sizing and positioning
        // wait until the user has dealt with it.
        EnsureContentFolderConfigured();
        ApplyDeviceFrameMode();
        PositionBottomRight();
        // Sets the initial zoom from _zoomIndex; ApplyDeviceFrameMode only sets zoom when the
        // panel is open.
        Browser.ZoomFactor = _zoomLevels[_zoomIndex];
        Browser.CoreWebView2InitializationCompleted += Browser_CoreWebView2InitializationCompleted;
        Browser.NavigationCompleted += Browser_NavigationCompleted;
        LibraryList.ItemsSource = _libraryTracks;
        PhoneFavoritesList.ItemsSource = _phoneFavoriteLinks;
        // Fire-and-forget: the results of these startup tasks are not awaited, so the window
        // finishes loading without waiting for the network.
        _ = DesktopAuthService.ValidateSavedSupporterAccessAsync();
        // ApplicationIdle priority delays creating the chat window until the dispatcher has
        // finished rendering and input work for the launcher.
        _ = Dispatcher.BeginInvoke(new Action(StartBcqInBackground), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        _ = RefreshOnlineSessionsBadgeAsync();
    }

    private void Browser_CoreWebView2InitializationCompleted(
        object? sender,
        CoreWebView2InitializationCompletedEventArgs e)
    {
        if (!e.IsSuccess || Browser.CoreWebView2 is null)
        {
            return;
        }

        // Removing the handler before adding it keeps a single subscription if initialization
        // completes more than once.
        Browser.CoreWebView2.ContainsFullScreenElementChanged -= Browser_ContainsFullScreenElementChanged;
        Browser.CoreWebView2.ContainsFullScreenElementChanged += Browser_ContainsFullScreenElementChanged;
    }

    /// <summary>
    /// The page entering or leaving fullscreen drives the window layout; an Escape key or panic
    /// hide asks the page to exit, and this handler then undoes the layout.
    /// </summary>
    private void Browser_ContainsFullScreenElementChanged(object? sender, object e)
    {
        if (Browser.CoreWebView2?.ContainsFullScreenElement == true)
        {
            EnterBrowserFullscreen();
            return;
        }

        ExitBrowserFullscreen();
    }

    private async void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape is only taken over while a page is fullscreen, and in that case it is marked
        // handled so it goes no further.
        if (e.Key != Key.Escape || !_browserFullscreen)
        {
            return;
        }

        e.Handled = true;
        // Asks the page to leave fullscreen; the ContainsFullScreenElementChanged event then calls
        // ExitBrowserFullscreen.
        await ExitBrowserFullscreenFromPageAsync();
    }

    private void EnsureContentFolderConfigured()
    {
        var settings = DesktopSettingsStore.Load();
        // The setup dialog appears only until settings record that a content root has been
        // configured.
        if (settings.ContentRootConfigured)
        {
            return;
        }

        var setup = new ContentFolderSetupWindow { Owner = this };
        setup.ShowDialog();
    }

    private async void Browser_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            return;
        }

        // Short wait after the navigation completes before the injected scripts are run;
        // ConfigureAwait(true) keeps the continuation on the UI thread that owns Browser.
        await Task.Delay(250).ConfigureAwait(true);
        try
        {
            // The token is read only for pages on the desktop website's hosts; on any other page
            // it is the empty string, which the context script treats as absent.
            var token = IsDesktopWebsitePage() ? DesktopSettingsStore.Load().LorvalixIdToken ?? "" : "";
            // Serializing gives a quoted and escaped JavaScript string literal, so the token is
            // spliced into the script as data.
            var tokenJson = JsonSerializer.Serialize(token);
            // The style element carries a fixed id and the script returns early when that id
            // exists, so repeated loads in the same document add the scrollbar style only once.
            const string script =
                "(() => {\n" +
                "  const id = 'lorvalix-desktop-scrollbar-style';\n" +
                "  if (document.getElementById(id)) return;\n" +
                "  const style = document.createElement('style');\n" +
                "  style.id = id;\n" +
                "  style.textContent = `\n" +
                "    * { scrollbar-width: none !important; -ms-overflow-style: none !important; }\n" +
                "    *::-webkit-scrollbar { width: 0 !important; height: 0 !important; display: none !important; }\n" +
                "  `;\n" +
                "  document.documentElement.appendChild(style);\n" +
                "})();";
            await Browser.ExecuteScriptAsync(script).ConfigureAwait(true);

            var contextScript =
                "(() => {\n" +
                "  try {\n" +
                "    localStorage.setItem('zalrimex_desktop_client', '1');\n" +
                "    localStorage.setItem('zalrimex_desktop_source', 'ZalriMex Desktop');\n" +
                "    const token = " + tokenJson + ";\n" +
                "    if (token) {\n" +
                "      localStorage.setItem('creator_token', token);\n" +
                "      localStorage.setItem('token', token);\n" +
                "      localStorage.setItem('auth_token', token);\n" +
                "    }\n" +
                "    window.postMessage({ type: 'zalrimex-desktop-context', desktop: true, hasToken: Boolean(token) }, '*');\n" +
                "  } catch {}\n" +
                "})();";
            // The host is checked again after the awaited script, because the browser source can
            // change in between; a token read for one page is then not written into another. With
            // an empty token, the context script still runs and sets only the desktop flags.
            if (!string.IsNullOrEmpty(token) && !IsDesktopWebsitePage())
            {
                return;
            }

            // Writes the desktop markers and, if present, the token under three storage keys, then
            // posts a message telling the page whether a token was supplied.
            await Browser.ExecuteScriptAsync(contextScript).ConfigureAwait(true);
        }
        catch
        {
        }
    }

    private bool IsDesktopWebsitePage()
    {
        var source = Browser.CoreWebView2?.Source;
        if (string.IsNullOrEmpty(source) ||
            !Uri.TryCreate(source, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var siteHost = new Uri(DesktopWebsiteBaseUrl).Host;
        var rootHost = siteHost.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? siteHost[4..] : siteHost;
        return string.Equals(uri.Host, rootHost, StringComparison.OrdinalIgnoreCase) ||
               uri.Host.EndsWith("." + rootHost, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps an 18-unit gap from the work area's right and bottom edges; with the work area's right
    /// edge at 1920 and a width of 816, Left becomes 1086.
    /// </summary>
    private void PositionBottomRight()
    {
        var work = SystemParameters.WorkArea;
        Left = work.Right - Width - 18;
        Top = work.Bottom - Height - 18;
    }

    private void Avatar_Click(object sender, MouseButtonEventArgs e)
    {
        TogglePanel();
        e.Handled = true;
    }

    private async void PanicHide_Click(object sender, RoutedEventArgs e)
    {
        await PanicHideAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Clicking while the phone is already showing closes the panel; from any other state it
    /// switches to phone mode and opens it, keeping whichever home, URL or browser view was last
    /// chosen.
    /// </summary>
    private void PhoneMode_Click(object sender, RoutedEventArgs e)
    {
        if (_isPanelOpen && _mode == CompanionMode.Phone)
        {
            _isPanelOpen = false;
            ApplyPanelState();
            return;
        }

        _mode = CompanionMode.Phone;
        _isPanelOpen = true;
        ApplyPanelState();
    }

    private void PlayerMode_Click(object sender, RoutedEventArgs e)
    {
        // Three states: no live player window creates one, a visible player is hidden, and a
        // hidden one is restored.
        if (_playerWindow is null || !_playerWindow.IsLoaded)
        {
            EnsurePlayerWindow();
        }
        else if (_playerWindow.IsPlayerVisible)
        {
            _playerWindow.HidePlayerAndPanes(false);
        }
        else
        {
            _playerWindow.RestorePlayerAndPanes();
        }

        ApplyLauncherButtonStates();
    }

    private async void OnlineSessionsMode_Click(object sender, RoutedEventArgs e)
    {
        // Read before EnsurePlayerWindow, because that call makes the window loaded; a player
        // created just for this purpose is hidden so only the sessions window appears.
        var openHidden = _playerWindow is null || !_playerWindow.IsLoaded;
        var playerWindow = EnsurePlayerWindow();
        if (openHidden)
        {
            playerWindow.HidePlayerAndPanes(false);
        }

        playerWindow.OpenOnlineSessionsWindow(this);
        // Marking sessions seen stores the current time, so the refresh that follows counts only
        // sessions published after this moment.
        MarkOnlineSessionsSeen();
        await RefreshOnlineSessionsBadgeAsync().ConfigureAwait(true);
        ApplyLauncherButtonStates();
    }

    private WinampPlayerWindow EnsurePlayerWindow()
    {
        // IsLoaded is checked as well as null, so a window that has been closed is replaced by a
        // new one.
        if (_playerWindow is not null && _playerWindow.IsLoaded)
        {
            return _playerWindow;
        }

        _playerWindow = new WinampPlayerWindow { Owner = this };
        _playerWindow.ExternalVisibilityChanged += PlayerWindow_ExternalVisibilityChanged;
        // On close, the handler is detached and the field cleared, so the next click creates a new
        // player and the launcher buttons lose their highlight.
        _playerWindow.Closed += (_, _) =>
        {
            if (_playerWindow is not null)
            {
                _playerWindow.ExternalVisibilityChanged -= PlayerWindow_ExternalVisibilityChanged;
            }

            _playerWindow = null;
            ApplyLauncherButtonStates();
        };
        _playerWindow.Show();
        return _playerWindow;
    }

    private void PlayerWindow_ExternalVisibilityChanged()
    {
        // Dispatcher.Invoke runs the button update on this window's UI thread, whichever thread
        // raises the event.
        Dispatcher.Invoke(ApplyLauncherButtonStates);
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // Settings is not a toggle: a click creates the window, or shows and activates the
        // existing one.
        if (_settingsWindow is null || !_settingsWindow.IsLoaded)
        {
            _settingsWindow = new SettingsWindow { Owner = this };
            // Placed to the left of the launcher with an 8-unit gap and bottom-aligned 88 units
            // above the launcher's bottom edge; Math.Max keeps it at least 8 from the screen's
            // top-left.
            _settingsWindow.Left = Math.Max(8, Left - _settingsWindow.Width - 8);
            _settingsWindow.Top = Math.Max(8, Top + Height - _settingsWindow.Height - 88);
            _settingsWindow.Closed += (_, _) =>
            {
                _settingsWindow = null;
                ApplyLauncherButtonStates();
            };
            _settingsWindow.Show();
        }
        else
        {
            // A panic hide hides the window without closing it.
            _settingsWindow.Show();
            _settingsWindow.Activate();
        }

        ApplyLauncherButtonStates();
    }

    private void Tools_Click(object sender, RoutedEventArgs e)
    {
        // Unlike settings, tools toggles: a visible window is hidden rather than closed, so it
        // keeps its state for the next click.
        if (_toolsWindow is null || !_toolsWindow.IsLoaded)
        {
            _toolsWindow = new ToolsWindow { Owner = this };
            PositionToolsWindow();
            _toolsWindow.Closed += (_, _) =>
            {
                _toolsWindow = null;
                ApplyLauncherButtonStates();
            };
            _toolsWindow.Show();
        }
        else if (_toolsWindow.IsVisible)
        {
            _toolsWindow.Hide();
        }
        else
        {
            _toolsWindow.Show();
            _toolsWindow.Activate();
        }

        ApplyLauncherButtonStates();
    }

    private void PositionToolsWindow()
    {
        if (_toolsWindow is null)
        {
            return;
        }

        // PointToScreen returns device pixels, while Left and Top are in device-independent units,
        // so the point is converted; at 150% scaling a screen X of 1500 becomes 1000.
        var point = ToolsModeButton.PointToScreen(new Point(0, 0));
        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget is not null)
        {
            point = source.CompositionTarget.TransformFromDevice.Transform(point);
        }

        // Placed 10 units to the left of the tools button and 48 units above it, with the same
        // 8-unit floor as settings.
        _toolsWindow.Left = Math.Max(8, point.X - _toolsWindow.Width - 10);
        _toolsWindow.Top = Math.Max(8, point.Y - 48);
    }

    private async void LoadApiLibrary_Click(object sender, RoutedEventArgs e)
    {
        await LoadHypnoLibraryAsync();
    }

    private async Task LoadHypnoLibraryAsync()
    {
        try
        {
            StatusText.Text = "Loading Hypno Library from API...";

            // The tenant header is added first and LorvalixApiHeaders.Apply adds its own headers
            // after it; a non-success status throws and ends up in the catch below.
            var requestUrl = $"{ApiBaseUrl}/api/v1/audio/files";
            using var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            request.Headers.Add("X-Tenant-Slug", "zalrimex");
            LorvalixApiHeaders.Apply(request.Headers);
            using var apiResponse = await _http.SendAsync(request);
            apiResponse.EnsureSuccessStatusCode();

            var payload = await apiResponse.Content.ReadFromJsonAsync<AudioFilesResponse>();
            // Entries without an audio URL are skipped and at most 80 are kept. The id falls back
            // from Id to Code to a new GUID, and the title falls back to Code and then "Untitled
            // file". A null payload or file list yields an empty list.
            var tracks = payload?.Files?
                .Where(f => !string.IsNullOrWhiteSpace(f.AudioUrl))
                .Take(80)
                .Select(f => new LibraryTrack(
                    f.Id?.ToString() ?? f.Code ?? Guid.NewGuid().ToString("N"),
                    string.IsNullOrWhiteSpace(f.Title) ? f.Code ?? "Untitled file" : f.Title!,
                    string.IsNullOrWhiteSpace(f.Level) ? "Hypno Library" : $"Hypno Library | {f.Level}",
                    f.AudioUrl!,
                    false))
                .ToList() ?? [];

            // An empty result returns before the list is cleared, so the tracks already loaded,
            // including the bundled samples, stay in place.
            if (tracks.Count == 0)
            {
                StatusText.Text = "API returned no playable audio files.";
                return;
            }

            _libraryTracks.Clear();
            _libraryTracks.AddRange(tracks);
            // Needed because the list is a plain List without change notifications.
            LibraryList.Items.Refresh();
            // Selecting the first entry raises SelectionChanged, whose "Selected:" text the next
            // lines replace.
            LibraryList.SelectedIndex = 0;
            StatusText.Text = $"Loaded {_libraryTracks.Count} Hypno Library files from API.";
            NowPlayingText.Text = "Select a Hypno Library file.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"API load failed: {ex.Message}";
        }
    }

    private void QuickUrls_Click(object sender, RoutedEventArgs e)
    {
        // The menu is built on every click and opened in code; each item opens its address in the
        // phone browser.
        var menu = new ContextMenu();
        AddQuickUrl(menu, "LorvalixCloud", "https://bambicloud.com/");
        AddQuickUrl(menu, "ZalriMex", "https://www.zalrimex.com/");
        AddQuickUrl(menu, "Playlists", "https://www.zalrimex.com/hypno-library/playlists");
        AddQuickUrl(menu, "Free Files", "https://www.zalrimex.com/free-hypno-files");
        menu.IsOpen = true;
    }

    private void PhoneHome_Click(object sender, RoutedEventArgs e)
    {
        _mode = CompanionMode.Phone;
        _showHomeMenu = true;
        _showUrlMenu = false;
        _isPanelOpen = true;
        ApplyPanelState();
    }

    private void PhoneUrl_Click(object sender, RoutedEventArgs e)
    {
        _mode = CompanionMode.Phone;
        _showHomeMenu = false;
        _showUrlMenu = true;
        _isPanelOpen = true;
        ApplyPanelState();
        PhoneUrlTextBox.Focus();
        PhoneUrlTextBox.SelectAll();
    }

    private void PhoneUrlGo_Click(object sender, RoutedEventArgs e)
    {
        OpenPhoneUrl(PhoneUrlTextBox.Text);
    }

    private void PhoneUrlTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        OpenPhoneUrl(PhoneUrlTextBox.Text);
        e.Handled = true;
    }

    private void AddQuickUrl(ContextMenu menu, string label, string url)
    {
        var item = new MenuItem { Header = label };
        item.Click += (_, _) => OpenPhoneUrl(url);
        menu.Items.Add(item);
    }

    private void ChangeCase_Click(object sender, RoutedEventArgs e)
    {
        // Steps through 1, 2, then back to 0; index 0 is the black default, matching the switch's
        // discard branch.
        _caseIndex = (_caseIndex + 1) % 3;
        Panel.Background = _caseIndex switch
        {
            1 => new SolidColorBrush(Color.FromRgb(255, 91, 168)),
            2 => new LinearGradientBrush(Color.FromRgb(20, 18, 24), Color.FromRgb(255, 184, 218), 45),
            _ => new SolidColorBrush(Color.FromRgb(5, 5, 6))
        };
        StatusText.Text = _caseIndex switch
        {
            1 => "Phone case: Lorvalix pink",
            2 => "Phone case: diamond blush",
            _ => "Phone case: classic black"
        };
    }

    private void TogglePanel()
    {
        _isPanelOpen = !_isPanelOpen;
        ApplyPanelState();
    }

    private void ApplyPanelState()
    {
        // Order matters: visibility is set first, so ApplyDeviceFrameMode sees the open or closed
        // state through _isPanelOpen, and the window is repositioned last after its size may have
        // changed.
        Panel.Visibility = _isPanelOpen ? Visibility.Visible : Visibility.Collapsed;
        ApplyDeviceFrameMode();
        PanicHideButton.Content = "hide";
        ApplyPhoneToggleState();
        // The browser screen appears only in phone mode when neither menu is open, so in phone
        // mode exactly one of home menu, URL menu or browser is visible.
        var showPhoneScreen = _mode == CompanionMode.Phone && !_showHomeMenu && !_showUrlMenu;
        HomeMenu.Visibility = _mode == CompanionMode.Phone && _showHomeMenu ? Visibility.Visible : Visibility.Collapsed;
        UrlMenu.Visibility = _mode == CompanionMode.Phone && _showUrlMenu ? Visibility.Visible : Visibility.Collapsed;
        PhonePanel.Visibility = showPhoneScreen ? Visibility.Visible : Visibility.Collapsed;
        PlayerPanel.Visibility = _mode == CompanionMode.Player ? Visibility.Visible : Visibility.Collapsed;
        ApplyLauncherButtonStates();
        PositionBottomRight();
    }

    private void PhoneFrame_Click(object sender, RoutedEventArgs e)
    {
        _deviceFrameMode = DeviceFrameMode.Phone;
        ApplyDeviceFrameMode(animate: true);
    }

    private void TabletFrame_Click(object sender, RoutedEventArgs e)
    {
        _deviceFrameMode = DeviceFrameMode.Tablet;
        ApplyDeviceFrameMode(animate: true);
    }

    private void ApplyDeviceFrameMode(bool animate = false)
    {
        // Closed panel: the window keeps its open size and Panel is sized to the chosen frame, so
        // the next open shows the right frame with no animation.
        if (!_isPanelOpen)
        {
            Width = LauncherOpenWidth;
            Height = LauncherOpenHeight;
            Panel.Width = _deviceFrameMode == DeviceFrameMode.Tablet ? TabletPanelWidth : PhonePanelWidth;
            Panel.Height = _deviceFrameMode == DeviceFrameMode.Tablet ? TabletPanelHeight : PhonePanelHeight;
            ApplyDeviceButtonState();
            return;
        }

        var isTablet = _deviceFrameMode == DeviceFrameMode.Tablet;
        var panelHeight = isTablet ? TabletPanelHeight : PhonePanelHeight;
        var panelWidth = isTablet ? TabletPanelWidth : PhonePanelWidth;

        // Animated switch: the window is sized and placed first, then only the Panel width and
        // height are tweened to the new frame size.
        if (animate)
        {
            Width = LauncherOpenWidth;
            Height = LauncherOpenHeight;
            PositionBottomRight();
            AnimateDouble(Panel, FrameworkElement.WidthProperty, panelWidth);
            AnimateDouble(Panel, FrameworkElement.HeightProperty, panelHeight);
        }
        else
        {
            // Direct switch: all sizes are set at once, as used on load, on panel open and close,
            // and after fullscreen exits.
            Height = LauncherOpenHeight;
            Panel.Width = panelWidth;
            Panel.Height = panelHeight;
            Width = LauncherOpenWidth;
        }
        Panel.CornerRadius = new CornerRadius(isTablet ? 20 : 28);
        PhoneScreen.CornerRadius = new CornerRadius(isTablet ? 10 : 14);
        PhonePanel.Margin = isTablet ? new Thickness(4, 14, 4, 0) : new Thickness(4, 14, 4, 0);
        // The tablet frame always uses 0.92 zoom; phone uses the selected zoom level. Navigate
        // applies the same choice on every load.
        Browser.ZoomFactor = isTablet ? 0.92 : _zoomLevels[_zoomIndex];
        ApplyDeviceButtonState();
    }

    private static void AnimateDouble(FrameworkElement target, DependencyProperty property, double to)
    {
        // FillBehavior.Stop together with the Completed handler leaves a plain local value behind
        // rather than a held animation; without that, later direct sets of Width or Height, such
        // as in fullscreen, would be hidden by the animation's final value.
        var animation = new DoubleAnimation
        {
            To = to,
            Duration = DeviceSwitchDuration,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };

        animation.Completed += (_, _) =>
        {
            // The animation is removed before the value is set, so the set takes effect and no
            // stale clock stays attached.
            target.BeginAnimation(property, null);
            target.SetValue(property, to);
        };

        target.BeginAnimation(property, animation);
    }

    private void ApplyDeviceButtonState()
    {
        ApplySideButtonState(PhoneFrameButton, _deviceFrameMode == DeviceFrameMode.Phone);
        ApplySideButtonState(TabletFrameButton, _deviceFrameMode == DeviceFrameMode.Tablet);
    }

    private void EnterBrowserFullscreen()
    {
        if (_browserFullscreen)
        {
            return;
        }

        _browserFullscreen = true;
        // The snapshot must be taken before any layout value below is changed; the early return
        // above stops a second event from overwriting it with fullscreen values.
        _beforeFullscreenBounds = new Rect(Left, Top, Width, Height);
        _beforeFullscreenPanelMargin = Panel.Margin;
        _beforeFullscreenChromeMargin = PhoneChromeGrid.Margin;
        _beforeFullscreenPhonePanelMargin = PhonePanel.Margin;
        _beforeFullscreenPanelBorderThickness = Panel.BorderThickness;
        _beforeFullscreenPhoneScreenBorderThickness = PhoneScreen.BorderThickness;
        _beforeFullscreenPanelCornerRadius = Panel.CornerRadius;
        _beforeFullscreenPhoneScreenCornerRadius = PhoneScreen.CornerRadius;
        _beforeFullscreenPanelColumn = Grid.GetColumn(Panel);
        _beforeFullscreenPanelColumnSpan = Grid.GetColumnSpan(Panel);
        _beforeFullscreenContentColumnWidth = ContentColumn.Width;
        _beforeFullscreenNavColumnWidth = NavColumn.Width;
        _beforeFullscreenNavColumn = Grid.GetColumn(LauncherNavGrid);
        _beforeFullscreenNavColumnSpan = Grid.GetColumnSpan(LauncherNavGrid);

        // Fullscreen always shows the browser: the panel is forced open in phone mode with both
        // menus closed, and ExitBrowserFullscreen leaves these values as they are.
        _isPanelOpen = true;
        _mode = CompanionMode.Phone;
        _showHomeMenu = false;
        _showUrlMenu = false;

        // Uses the primary screen size in device-independent units, so the window covers the
        // primary monitor regardless of which monitor it sat on.
        var screenWidth = SystemParameters.PrimaryScreenWidth;
        var screenHeight = SystemParameters.PrimaryScreenHeight;
        Width = screenWidth;
        Height = screenHeight;
        Left = 0;
        Top = 0;

        Panel.Visibility = Visibility.Visible;
        // Collapsing the nav column and spanning both columns lets the panel and nav grid fill the
        // whole window width.
        ContentColumn.Width = new GridLength(1, GridUnitType.Star);
        NavColumn.Width = new GridLength(0);
        Grid.SetColumn(Panel, 0);
        Grid.SetColumnSpan(Panel, 2);
        Grid.SetColumn(LauncherNavGrid, 0);
        Grid.SetColumnSpan(LauncherNavGrid, 2);
        Panel.Width = screenWidth;
        Panel.Height = screenHeight;
        Panel.Margin = new Thickness(0);
        Panel.BorderThickness = new Thickness(0);
        Panel.CornerRadius = new CornerRadius(0);
        PhoneChromeGrid.Margin = new Thickness(0);
        PhoneScreen.BorderThickness = new Thickness(0);
        PhoneScreen.CornerRadius = new CornerRadius(0);
        PhonePanel.Margin = new Thickness(0);
        PhonePanel.Visibility = Visibility.Visible;
        Browser.Margin = new Thickness(0);
        HomeMenu.Visibility = Visibility.Collapsed;
        UrlMenu.Visibility = Visibility.Collapsed;
        PlayerPanel.Visibility = Visibility.Collapsed;
        DeviceFrameButtons.Visibility = Visibility.Collapsed;
        PhoneRailButtons.Visibility = Visibility.Collapsed;
        PhoneNotch.Visibility = Visibility.Collapsed;
        PhoneHomeIndicator.Visibility = Visibility.Collapsed;
        // Turning Topmost off and on again re-applies it, which brings the window to the front
        // above other topmost windows.
        Topmost = false;
        Topmost = true;
        Activate();
        ApplyLauncherButtonStates();
    }

    private void ExitBrowserFullscreen()
    {
        if (!_browserFullscreen)
        {
            return;
        }

        _browserFullscreen = false;

        // Grid placement is restored before margins, borders and size; then ApplyDeviceFrameMode
        // and ApplyPanelState rebuild the frame size, zoom, visibility and position from the
        // current fields.
        ContentColumn.Width = _beforeFullscreenContentColumnWidth;
        NavColumn.Width = _beforeFullscreenNavColumnWidth;
        Grid.SetColumn(Panel, _beforeFullscreenPanelColumn);
        Grid.SetColumnSpan(Panel, _beforeFullscreenPanelColumnSpan);
        Grid.SetColumn(LauncherNavGrid, _beforeFullscreenNavColumn);
        Grid.SetColumnSpan(LauncherNavGrid, _beforeFullscreenNavColumnSpan);

        Panel.Margin = _beforeFullscreenPanelMargin;
        PhoneChromeGrid.Margin = _beforeFullscreenChromeMargin;
        PhonePanel.Margin = _beforeFullscreenPhonePanelMargin;
        Panel.BorderThickness = _beforeFullscreenPanelBorderThickness;
        PhoneScreen.BorderThickness = _beforeFullscreenPhoneScreenBorderThickness;
        Panel.CornerRadius = _beforeFullscreenPanelCornerRadius;
        PhoneScreen.CornerRadius = _beforeFullscreenPhoneScreenCornerRadius;
        // The browser margin is not part of the snapshot; it is set to a fixed bottom inset of 12.
        Browser.Margin = new Thickness(0, 0, 0, 12);
        DeviceFrameButtons.Visibility = Visibility.Visible;
        PhoneRailButtons.Visibility = Visibility.Visible;
        PhoneNotch.Visibility = Visibility.Visible;
        PhoneHomeIndicator.Visibility = Visibility.Visible;

        Width = _beforeFullscreenBounds.Width;
        Height = _beforeFullscreenBounds.Height;
        Left = _beforeFullscreenBounds.Left;
        Top = _beforeFullscreenBounds.Top;
        ApplyDeviceFrameMode();
        ApplyPanelState();
    }

    private async Task ExitBrowserFullscreenFromPageAsync()
    {
        try
        {
            if (Browser.CoreWebView2 is not null)
            {
                // The script does nothing unless the page has a fullscreen element; when it does
                // exit, the fullscreen-changed event restores the window layout.
                const string exitFullscreenScript =
                    "(() => {\n" +
                    "  if (document.fullscreenElement && document.exitFullscreen) {\n" +
                    "    document.exitFullscreen();\n" +
                    "  }\n" +
                    "})();";
                await Browser.CoreWebView2.ExecuteScriptAsync(exitFullscreenScript);
            }
        }
        catch
        {
            // If the script cannot run, the layout is restored directly so the window is not left
            // stretched over the screen.
            ExitBrowserFullscreen();
        }
    }

    private async Task PanicHideAsync()
    {
        // Leaves fullscreen first, so the layout is restored before the panel is closed and the
        // window minimized.
        if (_browserFullscreen)
        {
            await ExitBrowserFullscreenFromPageAsync();
        }

        _isPanelOpen = false;
        _showHomeMenu = true;
        _showUrlMenu = false;
        ApplyPanelState();
        // The local player is stopped and the prompt is cleared before page media is paused, so
        // local audio ends even if the browser script fails.
        SamplePlayer.Stop();
        ShowPrompt(string.Empty);
        StatusText.Text = "Hidden.";
        if (Browser.CoreWebView2 is not null)
        {
            try
            {
                // Pauses and rewinds every audio and video element in the page; failures are
                // ignored so the rest of the hide still runs.
                await Browser.CoreWebView2.ExecuteScriptAsync(
                    "document.querySelectorAll('audio,video').forEach(m=>{m.pause();try{m.currentTime=0;}catch(e){}});");
            }
            catch
            {
            }
        }

        // A player opened from the backend launcher is paused and hidden too.
        foreach (var player in Application.Current.Windows.OfType<WinampPlayerWindow>())
        {
            player.PanicPauseAndHide();
        }
        // Settings and tools are hidden, not closed, so their existing instances and state
        // survive.
        if (_settingsWindow is not null && _settingsWindow.IsLoaded)
        {
            _settingsWindow.Hide();
        }
        if (_toolsWindow is not null && _toolsWindow.IsLoaded)
        {
            _toolsWindow.Hide();
        }
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Public so other windows can bring the launcher back: it is restored from minimized, shown,
    /// pushed above topmost windows and focused.
    /// </summary>
    public void KeepLauncherOnTop()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Show();
        Topmost = false;
        Topmost = true;
        Activate();
    }

    private void ApplyPhoneToggleState()
    {
        // The phone button is highlighted, and its tooltip offers to hide, only while the panel is
        // open in phone mode.
        var isActive = _isPanelOpen && _mode == CompanionMode.Phone;
        PhoneToggleButton.ToolTip = isActive ? "Hide phone" : "Phone";
        ApplySideButtonState(PhoneToggleButton, isActive);
    }

    private void ApplyLauncherButtonStates()
    {
        ApplyPhoneToggleState();
        ApplySideButtonState(PlayerModeButton, _playerWindow is not null && _playerWindow.IsPlayerVisible);
        ApplySideButtonState(OnlineSessionsModeButton, _playerWindow?.HasOpenOnlineSessionsWindow == true);
        ApplySideButtonState(SettingsModeButton, _settingsWindow is not null && _settingsWindow.IsLoaded);
        // Tools also checks IsVisible because it can be hidden while still loaded; settings is
        // highlighted whenever it is loaded, even after a panic hide.
        ApplySideButtonState(ToolsModeButton, _toolsWindow is not null && _toolsWindow.IsLoaded && _toolsWindow.IsVisible);
    }

    private async Task RefreshOnlineSessionsBadgeAsync()
    {
        try
        {
            var settings = DesktopSettingsStore.Load();
            // With no parseable seen time, every session with a parseable date counts as new.
            var hasSeenDate = DateTimeOffset.TryParse(settings.LastOnlineSessionsSeenUtc, out var seenDate);
            var sessions = await SharedSessionsService.LoadPublicSessionsAsync().ConfigureAwait(true);
            // PublishedAt is used, falling back to CreatedAt; a session whose date does not parse
            // is never counted.
            var count = sessions.Count(session =>
                DateTimeOffset.TryParse(session.PublishedAt ?? session.CreatedAt, out var publishedDate) &&
                (!hasSeenDate || publishedDate > seenDate));
            UpdateOnlineSessionsBadge(count);
        }
        catch
        {
            // Any failure while loading sessions clears the badge rather than leaving an old
            // count.
            UpdateOnlineSessionsBadge(0);
        }
    }

    private void MarkOnlineSessionsSeen()
    {
        var settings = DesktopSettingsStore.Load();
        // The round-trip "O" format keeps the offset and full precision, so
        // DateTimeOffset.TryParse in the refresh reads the same instant back.
        settings.LastOnlineSessionsSeenUtc = DateTimeOffset.UtcNow.ToString("O");
        DesktopSettingsStore.Save(settings);
        UpdateOnlineSessionsBadge(0);
    }

    private void UpdateOnlineSessionsBadge(int count)
    {
        // The count is stored even during a download, so SetOnlineSessionDownloadProgress can show
        // it once the download ends.
        _onlineSessionsNewCount = count;
        if (_onlineSessionDownloadActive)
        {
            return;
        }

        // Resets the compact round style that the download progress display changes.
        OnlineSessionsBadge.Width = 20;
        OnlineSessionsBadge.MinWidth = 20;
        OnlineSessionsBadge.Padding = new Thickness(0);
        OnlineSessionsBadge.Background = new SolidColorBrush(Color.FromArgb(204, 255, 20, 147));
        OnlineSessionsBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Counts above 99 read "99+", so 150 shows as "99+".
        OnlineSessionsBadgeText.Text = count > 99 ? "99+" : count.ToString();
        OnlineSessionsBadgeText.FontSize = 10;
    }

    public void SetOnlineSessionDownloadProgress(bool isActive, double percent = 0)
    {
        _onlineSessionDownloadActive = isActive;
        if (!isActive)
        {
            UpdateOnlineSessionsBadge(_onlineSessionsNewCount);
            return;
        }

        // Rounded and capped at 99 so the badge never reads 100 while the download is still
        // active; 99.6 rounds to 100 and shows 99%.
        var clampedPercent = Math.Clamp((int)Math.Round(percent), 0, 99);
        OnlineSessionsBadge.Visibility = Visibility.Visible;
        // NaN width lets the badge size itself to the wider progress text, with a 48-unit minimum.
        OnlineSessionsBadge.Width = double.NaN;
        OnlineSessionsBadge.MinWidth = 48;
        OnlineSessionsBadge.Padding = new Thickness(7, 0, 7, 0);
        OnlineSessionsBadge.Background = new SolidColorBrush(Color.FromArgb(232, 5, 5, 6));
        OnlineSessionsBadgeText.FontSize = 9;
        OnlineSessionsBadgeText.Text = $"↓ {clampedPercent}%";
    }

    private static void ApplySideButtonState(Button button, bool isActive)
    {
        // Every call creates new brushes; active buttons get a solid fill, inactive ones a mostly
        // transparent dark fill with a faint pink border.
        button.Background = isActive
            ? new SolidColorBrush(Color.FromRgb(255, 20, 147))
            : new SolidColorBrush(Color.FromArgb(51, 20, 20, 20));
        button.BorderBrush = isActive
            ? new SolidColorBrush(Color.FromRgb(255, 184, 218))
            : new SolidColorBrush(Color.FromArgb(102, 255, 20, 147));
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void LorvalixCloud_Click(object sender, RoutedEventArgs e)
    {
        OpenPhoneUrl("https://bambicloud.com/");
    }

    private void ZalriMex_Click(object sender, RoutedEventArgs e)
    {
        OpenPhoneUrl("https://www.zalrimex.com/");
    }

    private void DesktopGuides_Click(object sender, RoutedEventArgs e)
    {
        OpenPhoneUrl("https://www.zalrimex.com/desktop-app/guides?desktop=1");
    }

    private void SceneExtractorGuide_Click(object sender, RoutedEventArgs e)
    {
        OpenPhoneUrl("https://www.zalrimex.com/desktop-app/scene-extractor?desktop=1");
    }

    private void DesktopFeedback_Click(object sender, RoutedEventArgs e)
    {
        OpenPhoneUrl("https://www.zalrimex.com/desktop-app/feedback?desktop=1");
    }

    private void HypnoTube_Click(object sender, RoutedEventArgs e)
    {
        OpenPhoneUrl("https://hypnotube.com/");
    }

    private void BcqChat_Click(object sender, RoutedEventArgs e)
    {
        // Creates the chat window if it does not exist; the null check covers the case where it
        // was not created.
        StartBcqInBackground();
        if (_bcqWindow is null)
        {
            return;
        }

        // Show undoes the Hide from background start, and the state is reset in case the window
        // was minimized.
        _bcqWindow.Show();
        _bcqWindow.WindowState = WindowState.Normal;
        _bcqWindow.Activate();
    }

    private void StartBcqInBackground()
    {
        if (_bcqWindow is not null && _bcqWindow.IsLoaded)
        {
            return;
        }

        // The window is shown and hidden at once so it is created and loaded, and keeps running
        // hidden; IsLoaded then stays true until it is closed.
        _bcqWindow = new BcqWindow
        {
            Owner = this,
            ShowInTaskbar = true
        };
        // Clearing the field on close lets the next call create a new chat window.
        _bcqWindow.Closed += (_, _) => _bcqWindow = null;
        _bcqWindow.Show();
        _bcqWindow.Hide();
    }

    private void UpdateBcqUnreadBadge(int unread)
    {
        // The unread count comes from a static event, so the update runs on the UI thread through
        // Dispatcher.Invoke; counts above 99 read "99+".
        Dispatcher.Invoke(() =>
        {
            BcqUnreadBadge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
            BcqUnreadText.Text = unread > 99 ? "99+" : unread.ToString();
        });
    }

    private void LorvalixTrainer_Click(object sender, RoutedEventArgs e)
    {
        OpenPhoneUrl("https://app.lorvalix-trainer.com/");
    }

    private void SavePhoneFavorite_Click(object sender, RoutedEventArgs e)
    {
        // With the URL menu open the typed text is saved; otherwise the browser's current address,
        // without the cache-busting parameter that Navigate added.
        var rawUrl = _showUrlMenu ? PhoneUrlTextBox.Text : Browser.Source?.ToString() ?? "";
        var url = NormalizePhoneUrl(System.Text.RegularExpressions.Regex.Replace(rawUrl, @"[?&]desktop_cache=\d+(?=#|$)", ""));
        if (string.IsNullOrWhiteSpace(url))
        {
            StatusText.Text = "Open or type a URL first.";
            return;
        }

        if (_phoneFavoriteLinks.Any(link => string.Equals(NormalizePhoneUrl(link.Url), url, StringComparison.OrdinalIgnoreCase)))
        {
            StatusText.Text = "Link already saved.";
            return;
        }

        var title = BuildPhoneFavoriteTitle(url);
        _phoneFavoriteLinks.Add(new PhoneFavoriteLink { Title = title, Url = url });
        // Every add or delete writes the whole list back to settings at once.
        SavePhoneFavorites();
        StatusText.Text = $"Saved link: {title}";
    }

    private void OpenPhoneFavorite_Click(object sender, RoutedEventArgs e)
    {
        // The favorite is taken from the DataContext of the clicked element inside the bound list
        // item.
        if (sender is FrameworkElement { DataContext: PhoneFavoriteLink link })
        {
            OpenPhoneUrl(link.Url);
        }
    }

    private void DeletePhoneFavorite_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: PhoneFavoriteLink link })
        {
            return;
        }

        _phoneFavoriteLinks.Remove(link);
        SavePhoneFavorites();
        StatusText.Text = $"Deleted link: {link.Title}";
    }

    private void ZalriMexLogo_Click(object sender, MouseButtonEventArgs e)
    {
        OpenPhoneUrl("https://www.zalrimex.com/");
        e.Handled = true;
    }

    private void OpenPhoneUrl(string rawUrl)
    {
        _mode = CompanionMode.Phone;
        _showHomeMenu = false;
        _showUrlMenu = false;
        _isPanelOpen = true;
        ApplyPanelState();
        Navigate(rawUrl);
    }

    private void LoadPhoneFavorites()
    {
        _phoneFavoriteLinks.Clear();
        // Stored entries with blank URLs are dropped; blank titles are rebuilt from the host, and
        // URLs are normalized as they are read.
        foreach (var link in DesktopSettingsStore.Load().PhoneFavoriteLinks.Where(link => !string.IsNullOrWhiteSpace(link.Url)))
        {
            _phoneFavoriteLinks.Add(new PhoneFavoriteLink
            {
                Title = string.IsNullOrWhiteSpace(link.Title) ? BuildPhoneFavoriteTitle(link.Url) : link.Title.Trim(),
                Url = NormalizePhoneUrl(link.Url)
            });
        }

        RefreshPhoneFavoritesEmptyState();
    }

    private void SavePhoneFavorites()
    {
        // Settings are loaded fresh and only the favorites are replaced, so other stored settings
        // are kept when saving.
        var settings = DesktopSettingsStore.Load();
        // New objects are copied into the settings list rather than sharing the instances bound to
        // the UI.
        settings.PhoneFavoriteLinks = _phoneFavoriteLinks
            .Select(link => new PhoneFavoriteLink { Title = link.Title, Url = link.Url })
            .ToList();
        DesktopSettingsStore.Save(settings);
        RefreshPhoneFavoritesEmptyState();
    }

    private void RefreshPhoneFavoritesEmptyState()
    {
        NoPhoneFavoritesText.Visibility = _phoneFavoriteLinks.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private static string NormalizePhoneUrl(string? rawUrl)
    {
        // Null, empty or whitespace input gives the empty string, which SavePhoneFavorite_Click
        // treats as "nothing to save".
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            return "";
        }

        var url = rawUrl.Trim();
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url;
        }

        return url;
    }

    private static string BuildPhoneFavoriteTitle(string rawUrl)
    {
        var url = NormalizePhoneUrl(rawUrl);
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return uri.Host.Replace("www.", "", StringComparison.OrdinalIgnoreCase);
        }

        return url;
    }

    private void Navigate(string? rawUrl)
    {
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            return;
        }

        // Trims and adds a scheme the same way NormalizePhoneUrl does.
        var url = rawUrl.Trim();
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url;
        }

        try
        {
            // Zoom is set before the source changes so the new page loads at the frame's zoom
            // level.
            Browser.ZoomFactor = _deviceFrameMode == DeviceFrameMode.Tablet ? 0.92 : _zoomLevels[_zoomIndex];
            Browser.Source = new Uri(AddPhoneCacheBuster(url));
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not load URL: {ex.Message}";
        }
    }

    /// <summary>
    /// Only hosts ending in zalrimex.com get a desktop_cache=&lt;unix seconds&gt; parameter, so
    /// each load bypasses the cache. The parameter is joined with "&amp;" when a query is already
    /// present, and goes before any fragment.
    /// </summary>
    private static string AddPhoneCacheBuster(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !uri.Host.EndsWith("zalrimex.com", StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }

        var separator = string.IsNullOrEmpty(uri.Query) ? "?" : "&";
        var fragmentStart = url.IndexOf('#');
        return url.Insert(fragmentStart < 0 ? url.Length : fragmentStart, $"{separator}desktop_cache={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
    }

    private void SampleAudio_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the library is empty, which can only happen if the list was cleared.
        if (_libraryTracks.Count == 0)
        {
            return;
        }

        // The samples play in the panel's own player, which shows their list.
        _mode = CompanionMode.Player;
        _isPanelOpen = true;
        ApplyPanelState();
        // Selects the first entry so the list highlight matches the track about to play.
        LibraryList.SelectedIndex = 0;
        PlayTrack(0);
    }

    private void StopAudio_Click(object sender, RoutedEventArgs e)
    {
        StopNative_Click(sender, e);
    }

    private void LibraryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when the list is cleared or loses its selection, and that case
        // leaves the text unchanged.
        if (LibraryList.SelectedIndex >= 0)
        {
            if (LibraryList.SelectedItem is LibraryTrack track)
            {
                NowPlayingText.Text = $"Selected: {track.Title}";
            }
        }
    }

    private void LibraryList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        PlaySelectedTrack();
    }

    private void PlaySelected_Click(object sender, RoutedEventArgs e)
    {
        PlaySelectedTrack();
    }

    private void PlaySelectedTrack()
    {
        var index = LibraryList.SelectedIndex;
        // With no selection, playing falls back to the first track and selects it; an empty
        // library plays nothing.
        if (index < 0 && _libraryTracks.Count > 0)
        {
            index = 0;
            LibraryList.SelectedIndex = 0;
        }

        if (index >= 0)
        {
            PlayTrack(index);
        }
    }

    private void PlayTrack(int index)
    {
        // Out-of-range indices are ignored, which also stops MediaEnded from going past the end.
        if (index < 0 || index >= _libraryTracks.Count)
        {
            return;
        }

        var track = _libraryTracks[index];
        // The index is recorded before playing, so stop and end-of-track handling use it even if
        // starting playback throws.
        _currentTrackIndex = index;
        try
        {
            // Stopping before changing the source and resetting position makes each track start
            // from the beginning.
            SamplePlayer.Stop();
            SamplePlayer.Source = track.GetPlayableUri();
            SamplePlayer.Position = TimeSpan.Zero;
            SamplePlayer.Play();
            NowPlayingText.Text = $"Playing: {track.Title}";
            StatusText.Text = $"Native player: {track.Title}";
            ShowPrompt(track.Title);
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not play track: {ex.Message}";
        }
    }

    private void PauseNative_Click(object sender, RoutedEventArgs e)
    {
        SamplePlayer.Pause();
        StatusText.Text = "Native player paused.";
        ShowPrompt("Paused");
    }

    private void StopNative_Click(object sender, RoutedEventArgs e)
    {
        SamplePlayer.Stop();
        // Names the last played track if its index is still valid for the current list, which may
        // have been replaced by an API load.
        NowPlayingText.Text = _currentTrackIndex >= 0 && _currentTrackIndex < _libraryTracks.Count ? $"Stopped: {_libraryTracks[_currentTrackIndex].Title}" : "No native track selected";
        StatusText.Text = "Native player stopped.";
        ShowPrompt("Stopped");
    }

    private void SamplePlayer_MediaEnded(object sender, RoutedEventArgs e)
    {
        // Plays the next track in list order; with three tracks, the end of index 2 finishes the
        // queue instead of wrapping.
        if (_currentTrackIndex + 1 < _libraryTracks.Count)
        {
            LibraryList.SelectedIndex = _currentTrackIndex + 1;
            PlayTrack(_currentTrackIndex + 1);
            return;
        }

        NowPlayingText.Text = "Playlist complete";
        StatusText.Text = "Native player finished the free-library queue.";
        ShowPrompt("Playlist complete");
    }

    private void SeedFreeLibrary()
    {
        // All three samples use the same bundled file and differ only in id and title.
        var audioPath = Path.Combine(AppContext.BaseDirectory, "Assets", "sample.mp3");
        _libraryTracks.Add(new LibraryTrack(
            "free-chime-1",
            "Free Library Sample 1",
            "Bundled demo",
            audioPath,
            isLocal: true));
        _libraryTracks.Add(new LibraryTrack(
            "free-chime-2",
            "Free Library Sample 2",
            "Bundled demo",
            audioPath,
            isLocal: true));
        _libraryTracks.Add(new LibraryTrack(
            "free-chime-3",
            "Free Library Sample 3",
            "Bundled demo",
            audioPath,
            isLocal: true));
    }

    /// <summary>
    /// Async void so callers do not wait: the text shows for 1800 ms and is then collapsed, and
    /// panic hide calls it with an empty string to clear the prompt.
    /// </summary>
    private async void ShowPrompt(string text)
    {
        PromptText.Text = text;
        PromptText.Visibility = Visibility.Visible;
        await Task.Delay(1800);
        PromptText.Visibility = Visibility.Collapsed;
    }
}
