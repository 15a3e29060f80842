/*
 * A dialog that uploads a saved .bssession file to the shared sessions service. Picking a file
 * through Browse or SetSessionPath reads its manifest to fill empty title and description boxes
 * and to show a summary. Publishing first checks supporter access through the player window, then
 * the file and the title. During the upload it disables the button, reports progress to the bar
 * and status, and re-enables the button whatever the outcome.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace CalvaVan;

public partial class PublishSessionWindow : Window
{
    private readonly WinampPlayerWindow _playerWindow;

    public PublishSessionWindow(WinampPlayerWindow playerWindow)
    {
        InitializeComponent();
        _playerWindow = playerWindow;
    }

    public void SetSessionPath(string path)
    {
        FilePathBox.Text = path;
        TryLoadManifest(path);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a ZalriMex session",
            Filter = "ZalriMex sessions (*.bssession)|*.bssession",
            InitialDirectory = _playerWindow.GetSessionsFolder()
        };

        if (dialog.ShowDialog(this) == true)
        {
            SetSessionPath(dialog.FileName);
        }
    }

    private async void Publish_Click(object sender, RoutedEventArgs e)
    {
        // Access is checked before any input validation, so a user without access sees that
        // message even when the form is empty.
        if (!await _playerWindow.EnsureActiveSupporterSessionAccessAsync())
        {
            StatusText.Text = "Sharing sessions requires active supporter access.";
            return;
        }

        var path = FilePathBox.Text.Trim();
        // The path is trimmed before the existence check, and an empty path fails here.
        if (!File.Exists(path))
        {
            StatusText.Text = "Choose a session file first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(TitleBox.Text))
        {
            StatusText.Text = "Title is required.";
            return;
        }

        try
        {
            ShareButton.IsEnabled = false;
            // Progress<T> created on the UI thread posts its callbacks back to that thread, so the
            // bar and status text can be set directly.
            var progress = new Progress<OperationProgress>(p =>
            {
                ProgressBar.Value = p.Percent;
                StatusText.Text = p.Message;
            });
            var result = await SharedSessionsService.PublishSessionAsync(
                path,
                TitleBox.Text.Trim(),
                DescriptionBox.Text.Trim(),
                TagsBox.Text.Trim(),
                progress);
            // Only a "duplicate" status changes the message. A null result or any other status is
            // reported as published.
            StatusText.Text = result?.Status == "duplicate"
                ? "This session is already online."
                : "Session published.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Publish failed: {ex.Message}";
        }
        finally
        {
            ShareButton.IsEnabled = true;
        }
    }

    private void TryLoadManifest(string path)
    {
        try
        {
            var manifest = LorvalixSessionBundleExporter.ReadManifest(path);
            // Only empty fields are filled, so text the user already typed survives picking
            // another file.
            if (string.IsNullOrWhiteSpace(TitleBox.Text))
            {
                TitleBox.Text = manifest.Title;
            }

            if (string.IsNullOrWhiteSpace(DescriptionBox.Text))
            {
                DescriptionBox.Text = manifest.Description;
            }

            SummaryText.Text = LorvalixSessionBundleExporter.BuildSummary(path);
            StatusText.Text = "Review the session summary before sharing.";
        }
        catch (Exception ex)
        {
            SummaryText.Text = "";
            StatusText.Text = $"Could not read session: {ex.Message}";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void ResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // Resizes vertically only, clamped between MinHeight and 760. For example, a height of 700
        // dragged down by 100 becomes 760.
        Height = Math.Clamp(Height + e.VerticalChange, MinHeight, 760);
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
