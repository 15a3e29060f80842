using System.Windows;
using System.Windows.Input;

namespace CalvaVan;

/// <summary>
/// Asks for the name and description of a session export. It is a modeless pane: the player
/// stacks, hides and closes it with its other panes, and the export waits on ShowForResultAsync.
/// </summary>
public partial class SessionNameWindow : Window
{
    private readonly TaskCompletionSource<bool?> _result = new();
    private bool _accepted;

    public SessionNameWindow(string defaultTitle)
    {
        InitializeComponent();
        TitleBox.Text = defaultTitle;
        // Any close (X, Cancel, the player closing its panes) ends the wait; only Export gives true.
        Closed += (_, _) => _result.TrySetResult(_accepted);
    }

    public string SessionTitle => TitleBox.Text.Trim();
    public string Description => DescriptionBox.Text.Trim();

    public void SetExportSummary(string summary) => SummaryText.Text = summary;

    /// <summary>
    /// Shows the pane as one of the player's panes (owned by it, at its left edge and width), first
    /// placed below the window that asked, and completes when it closes.
    /// </summary>
    public Task<bool?> ShowForResultAsync(Window owner, Window player)
    {
        Owner = player;
        Width = player.Width;
        Left = player.Left;
        Top = owner.Top + owner.ActualHeight + 8;
        Show();
        TitleBox.Focus();
        TitleBox.SelectAll();
        return _result.Task;
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // A name made only of spaces counts as missing.
        if (string.IsNullOrWhiteSpace(SessionTitle))
        {
            StatusText.Text = "Name is required.";
            return;
        }

        _accepted = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
