using System.Windows;
using System.Windows.Input;

namespace CalvaVan;

/// <summary>
/// One titled paragraph of a help window.
/// </summary>
public sealed record HelpSection(string Heading, string Text);

/// <summary>
/// Modeless help window listing its sections under an upper-case title.
/// </summary>
public partial class HelpPanelWindow : Window
{
    public HelpPanelWindow(string title, IEnumerable<HelpSection> sections)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title.ToUpperInvariant();
        SectionList.ItemsSource = sections.ToList();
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
