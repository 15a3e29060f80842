/*
 * A dialog for naming a playlist, prefilled from an existing playlist when one is given. Save
 * requires a non-blank name, then raises SaveRequested with the window so a handler can read the
 * trimmed title, description and public flag.
 */
using System.Windows;
using System.Windows.Input;

namespace CalvaVan;

public partial class SavePlaylistWindow : Window
{
    public event Action<SavePlaylistWindow>? SaveRequested;

    public SavePlaylistWindow(LocalPlaylist? existing)
    {
        InitializeComponent();
        if (existing != null)
        {
            TitleBox.Text = existing.Title;
            DescriptionBox.Text = existing.Description;
            PublicBox.IsChecked = existing.IsPublic;
        }
    }

    public string PlaylistTitle => TitleBox.Text.Trim();
    public string Description => DescriptionBox.Text.Trim();
    public bool IsPublic => PublicBox.IsChecked == true;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(PlaylistTitle))
        {
            StatusText.Text = "Name is required.";
            return;
        }

        // The handler runs before Close, while the fields are still readable.
        SaveRequested?.Invoke(this);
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
