/*
 * A preview window that shows a file name, generated prompt text and a status line. Its Import,
 * Sort and Save buttons only raise events, leaving the owner to do the work and push results back
 * through PromptText, UpdateText and SetStatus.
 */
using System.Windows;
using System.Windows.Input;

namespace CalvaVan;

public partial class PromptGeneratedPreviewWindow : Window
{
    public event EventHandler? ImportRequested;
    public event EventHandler? SortRequested;
    public event EventHandler? SaveRequested;

    public PromptGeneratedPreviewWindow()
    {
        InitializeComponent();
    }

    public string FileName
    {
        get => FileNameText.Text;
        set => FileNameText.Text = value;
    }

    public string PromptText
    {
        get => GeneratedPreviewText.Text;
        set => GeneratedPreviewText.Text = value;
    }

    public void SetStatus(string message)
    {
        StatusText.Text = message;
    }

    public void UpdateText(string text)
    {
        // Skips the update while the text box or a child has keyboard focus, so a background
        // refresh can't overwrite what the user is typing. The PromptText setter has no such
        // guard.
        if (!GeneratedPreviewText.IsKeyboardFocusWithin)
        {
            GeneratedPreviewText.Text = text;
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e) => ImportRequested?.Invoke(this, EventArgs.Empty);
    private void Sort_Click(object sender, RoutedEventArgs e) => SortRequested?.Invoke(this, EventArgs.Empty);
    private void Save_Click(object sender, RoutedEventArgs e) => SaveRequested?.Invoke(this, EventArgs.Empty);
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Lets the window be dragged by pressing the left button anywhere on it. DragMove is only
    /// valid while that button is held down.
    /// </summary>
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
