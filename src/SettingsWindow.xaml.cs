/*
 * Edits the desktop settings: where the content folder lives and whether it is hidden, the backend
 * type and MCP port, the LorvalixID sign-in, and the audio cache. The constructor reads the
 * settings once to fill the controls, and each action handler then works on its own fresh load or
 * through the helper services, so closing saves nothing. _root holds the content folder in use;
 * the folder box can differ from it until a move succeeds, and hiding always acts on _root. The
 * account and cache displays are rebuilt after each action that can change them.
 */
using System.Windows;
using System.Windows.Input;

namespace CalvaVan;

public partial class SettingsWindow : Window
{
    private static readonly string[] BackendTypes = ["bs-ui", "bs-mcp"];
    private string _root;

    public SettingsWindow()
    {
        InitializeComponent();
        var settings = DesktopSettingsStore.Load();
        // A blank stored folder means the default location is in use.
        _root = string.IsNullOrWhiteSpace(settings.ContentRootFolder) ? LorvalixContentFolders.DefaultRoot : settings.ContentRootFolder;
        RootBox.Text = _root;
        HideFolderCheck.IsChecked = LorvalixContentFolders.IsHidden(_root);
        BackendBox.ItemsSource = BackendTypes;
        // A missing backend type is shown as bs-ui; trimming lets a stored value with stray spaces
        // match its entry in BackendTypes.
        BackendBox.SelectedItem = (settings.BackendType ?? "bs-ui").Trim();
        McpPortBox.Text = settings.McpPort.ToString();
        ShowAccount(settings);
        ShowCacheSize();
    }

    private void ShowAccount(DesktopSettings settings)
    {
        // The signed-in state comes only from whether a token is saved, and exactly one of the two
        // panels is visible.
        var signedIn = !string.IsNullOrWhiteSpace(settings.LorvalixIdToken);
        SignInPanel.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SignedInPanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;

        // The supporter line is always present and the others are added only when non-blank; for
        // example an active but unconfirmed supporter reads "Supporter: active (not confirmed)".
        var lines = new List<string>
        {
            "Supporter: " + (settings.IsActiveSupporter ? "active" : "not active")
                + (settings.SupporterAccessValidated ? " (confirmed)" : " (not confirmed)")
        };
        if (!string.IsNullOrWhiteSpace(settings.SupporterStatus)) lines.Add("Status: " + settings.SupporterStatus);
        if (!string.IsNullOrWhiteSpace(settings.SupporterExpiresAt)) lines.Add("Expires: " + settings.SupporterExpiresAt);
        if (!string.IsNullOrWhiteSpace(settings.SupporterProvider)) lines.Add("Provider: " + settings.SupporterProvider);
        if (!string.IsNullOrWhiteSpace(settings.LastSupporterValidationUtc))
        {
            // A parsable time is shown in the local short date-and-time format; otherwise the
            // stored text is shown as is.
            var when = DateTimeOffset.TryParse(settings.LastSupporterValidationUtc, out var parsed)
                ? parsed.ToLocalTime().ToString("g")
                : settings.LastSupporterValidationUtc;
            lines.Add($"Last check: {when} - {settings.LastSupporterValidationMessage}");
        }
        SupporterText.Text = string.Join(Environment.NewLine, lines);
    }

    private void ShowCacheSize()
    {
        // Dividing by 1048576 (1024 × 1024) gives megabytes to one decimal, so 5,242,880 bytes
        // shows as "Cache: 5.0 MB".
        CacheSizeText.Text = $"Cache: {AudioCacheStore.GetCacheSizeBytes() / 1048576d:0.0} MB";
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(LorvalixIdBox.Text) || string.IsNullOrWhiteSpace(PinBox.Password))
        {
            StatusText.Text = "Enter your LorvalixID and PIN.";
            return;
        }

        // The button stays disabled during the await so a second click cannot start another
        // sign-in; finally re-enables it on every outcome.
        SignInButton.IsEnabled = false;
        StatusText.Text = "Signing in...";
        try
        {
            var result = await LorvalixIdSignInService.SignInAsync(LorvalixIdBox.Text, PinBox.Password);
            StatusText.Text = result.Message;
            if (result.SignedIn)
            {
                // The PIN is cleared only on success, so a failed attempt can be retried without
                // typing it again.
                PinBox.Clear();
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Sign-in failed: " + ex.Message;
        }
        finally
        {
            SignInButton.IsEnabled = true;
            // Settings are loaded again here, in finally, so the account panels show the stored
            // state even after an exception.
            ShowAccount(DesktopSettingsStore.Load());
        }
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        LorvalixIdSignInService.SignOut();
        ShowAccount(DesktopSettingsStore.Load());
        StatusText.Text = "Signed out.";
    }

    /// <summary>
    /// The chosen folder is where the content folder goes; it keeps its name, which can be edited
    /// before moving.
    /// </summary>
    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose where the ZalriMex content folder goes" };
        if (dialog.ShowDialog(this) == true)
        {
            // Keeps the last segment of the current box text; a box of "C:\Data\ZalriMex\" and a
            // chosen "D:\Media" give "D:\Media\ZalriMex".
            RootBox.Text = Path.Combine(dialog.FolderName, Path.GetFileName(RootBox.Text.Trim().TrimEnd('\\', '/')));
        }
    }

    private void MoveRoot_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(RootBox.Text))
        {
            StatusText.Text = "Enter the new content folder.";
            return;
        }

        try
        {
            // _root and the box change only after MoveRoot returns; on an exception _root keeps
            // the old folder.
            _root = LorvalixContentFolders.MoveRoot(RootBox.Text);
            RootBox.Text = _root;
            HideFolderCheck.IsChecked = LorvalixContentFolders.IsHidden(_root);
            StatusText.Text = "Content folder is now " + _root;
            ShowCacheSize();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not move the content folder. " + ex.Message;
        }
    }

    private void HideFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The click has already toggled IsChecked; the check is then read back from the
            // folder, so it shows the real state even when this fails.
            LorvalixContentFolders.SetHidden(_root, HideFolderCheck.IsChecked == true);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not change the folder. " + ex.Message;
        }
        HideFolderCheck.IsChecked = LorvalixContentFolders.IsHidden(_root);
    }

    private void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            AudioCacheStore.Clear();
            StatusText.Text = "Cache cleared.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not clear the cache. " + ex.Message;
        }
        ShowCacheSize();
    }

    private void SaveBackend_Click(object sender, RoutedEventArgs e)
    {
        // "0", "70000" or non-numeric text is rejected and nothing is saved.
        if (!int.TryParse(McpPortBox.Text.Trim(), out var port) || port is < 1 or > 65535)
        {
            StatusText.Text = "The MCP port must be a number from 1 to 65535.";
            return;
        }

        // A fresh load means only the backend type and port change; a missing selection is saved
        // as bs-ui.
        var settings = DesktopSettingsStore.Load();
        settings.BackendType = BackendBox.SelectedItem as string ?? "bs-ui";
        settings.McpPort = port;
        DesktopSettingsStore.Save(settings);
        StatusText.Text = "Backend saved.";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
