using System.Windows;
using System.Windows.Input;

namespace CalvaVan;

public partial class ToolsWindow : Window
{
    private static PromptBuilderWindow? _promptBuilderWindow;
    private static LauncherWindow? _launcherWindow;

    public ToolsWindow()
    {
        InitializeComponent();
    }

    private void PromptBuilder_Click(object sender, RoutedEventArgs e)
        => _promptBuilderWindow = ShowTool(_promptBuilderWindow, () => new PromptBuilderWindow());

    private void Launcher_Click(object sender, RoutedEventArgs e)
        => _launcherWindow = ShowTool(_launcherWindow, () => new LauncherWindow());

    /// <summary>
    /// One window per tool, even across reopened panes: an open one is brought forward, a closed
    /// one is made anew. Tools share this pane's owner, so they outlive the pane and hide with the
    /// rail.
    /// </summary>
    private T ShowTool<T>(T? window, Func<T> create) where T : Window
    {
        if (window is null || !window.IsLoaded)
        {
            window = create();
            window.Owner = Owner;
        }

        window.Show();
        window.Activate();
        return window;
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
