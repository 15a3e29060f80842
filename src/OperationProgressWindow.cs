/*
 * Shows the progress of a long operation with a title, message, bar and percent, and offers a
 * Cancel button. Cancel only disables the button, shows "Cancelling..." and raises
 * CancelRequested. Stopping the work and closing the window are left to whoever handles the event.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace CalvaVan;

public partial class OperationProgressWindow : Window
{
    public event EventHandler? CancelRequested;

    public OperationProgressWindow(string title)
    {
        InitializeComponent();
        TitleText.Text = title.ToUpperInvariant();
    }

    public void SetProgress(OperationProgress progress)
    {
        StatusText.Text = progress.Message;
        // Percent values outside 0 to 100 are clamped, so 130 shows as a full bar and "100%".
        ProgressBar.Value = Math.Clamp(progress.Percent, 0, 100);
        PercentText.Text = $"{Math.Clamp(progress.Percent, 0, 100):0}%";
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled so that CancelRequested is raised at most once per click path.
        CancelButton.IsEnabled = false;
        StatusText.Text = "Cancelling...";
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
