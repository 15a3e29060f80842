/*
 * A notice dialog shows a title, subtitle and message, with an optional action button and an
 * optional copy-to-clipboard button. Two static factories build preset notices tied to an owner
 * window. The primary button runs the stored action and then closes the dialog. The copy button
 * puts the stored text on the clipboard, and pressing the left mouse button anywhere drags the
 * window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace CalvaVan;

public partial class AccessNoticeWindow : Window
{
    private readonly Action? _primaryAction;
    private readonly string? _copyText;

    public AccessNoticeWindow(string title, string subtitle, string message, string primaryLabel, Action? primaryAction, bool compact = false, string? copyText = null)
    {
        InitializeComponent();
        TitleText.Text = title;
        SubtitleText.Text = subtitle;
        MessageText.Text = message;
        PrimaryButton.Content = primaryLabel;
        // The primary button is hidden when no action is given, so Primary_Click is only reachable
        // with a non-null action.
        PrimaryButton.Visibility = primaryAction is null ? Visibility.Collapsed : Visibility.Visible;
        _primaryAction = primaryAction;
        _copyText = copyText;
        CopyButton.Visibility = string.IsNullOrWhiteSpace(copyText) ? Visibility.Collapsed : Visibility.Visible;

        // Compact mode fixes the height at 160, hides the header close button and tightens the
        // message margins.
        if (compact)
        {
            Height = 160;
            MinHeight = 160;
            HeaderCloseButton.Visibility = Visibility.Collapsed;
            MessageText.Margin = new Thickness(0, 8, 0, 8);
        }
    }

    /// <summary>
    /// Owner is set on the notice by the object initializer after construction, and the settings
    /// window the action opens gets the same owner.
    /// </summary>
    public static AccessNoticeWindow LorvalixIdRequired(Window owner) =>
        new(
            title: "LORVALIXID REQUIRED",
            subtitle: "Secure anonymous login",
            message: "Log in with your LorvalixID and PIN to unlock connected desktop features like creator files, shared session downloads, likes, and private sync.",
            primaryLabel: "Open Settings",
            primaryAction: () => { new SettingsWindow { Owner = owner }.Show(); },
            copyText: null)
        { Owner = owner };

    /// <summary>
    /// The action opens a web page through OpenUrl, and the copy button stays hidden because
    /// copyText is null.
    /// </summary>
    public static AccessNoticeWindow SupporterRequired(Window owner) =>
        new(
            title: "SUPPORTER REQUIRED",
            subtitle: "Active LorvalixID supporter access",
            message: "Active supporters can share sessions with the community. Downloading shared sessions only needs a LorvalixID, but publishing requires active supporter access.",
            primaryLabel: "Support ZalriMex",
            primaryAction: () => OpenUrl("https://www.zalrimex.example/"),
            copyText: null)
        { Owner = owner };

    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        // The action runs before Close, so anything it opens appears while the notice is still up.
        // If the action throws, Close is skipped.
        _primaryAction?.Invoke();
        Close();
    }

    private static void OpenUrl(string url)
    {
        // UseShellExecute = true lets the shell hand the URL to its default handler instead of
        // trying to run it as an executable.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // This check mirrors the copy button's visibility rule from the constructor.
        if (!string.IsNullOrWhiteSpace(_copyText))
        {
            Clipboard.SetText(_copyText);
        }
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is pressed, so the state is checked first.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
