/*
 * Lets the user accept or pick a content root folder, builds its folder structure and hidden
 * state, and saves it as the configured root only after that succeeds.
 */
using System.Windows;
namespace CalvaVan;
public partial class ContentFolderSetupWindow : Window{
/// <summary>
/// The box starts with the saved root, or the default root when none is saved.
/// </summary>
public ContentFolderSetupWindow(){InitializeComponent();var settings=DesktopSettingsStore.Load();FolderBox.Text=string.IsNullOrWhiteSpace(settings.ContentRootFolder)?LorvalixContentFolders.DefaultRoot:settings.ContentRootFolder;}
/// <summary>
/// The dialog opens in the typed folder only if it exists.
/// </summary>
void Browse_Click(object sender,RoutedEventArgs e){var dialog=new Microsoft.Win32.OpenFolderDialog{Title="Choose ZalriMex content folder",InitialDirectory=System.IO.Directory.Exists(FolderBox.Text)?FolderBox.Text:""};if(dialog.ShowDialog(this)==true)FolderBox.Text=dialog.FolderName;}
/// <summary>
/// A blank box falls back to the default root; any exception before Save leaves settings unchanged
/// and keeps the window open showing the error.
/// </summary>
void UseCreate_Click(object sender,RoutedEventArgs e){var folder=string.IsNullOrWhiteSpace(FolderBox.Text)?LorvalixContentFolders.DefaultRoot:FolderBox.Text.Trim();try{LorvalixContentFolders.EnsureStructure(folder);LorvalixContentFolders.SetHidden(folder,HideFolderCheck.IsChecked==true);var settings=DesktopSettingsStore.Load();settings.ContentRootFolder=folder;settings.ContentRootConfigured=true;DesktopSettingsStore.Save(settings);DialogResult=true;Close();}catch(Exception ex){StatusText.Text="Could not create this folder. Choose another location. "+ex.Message;}}
void Close_Click(object sender,RoutedEventArgs e)=>Close();
void Window_MouseLeftButtonDown(object sender,System.Windows.Input.MouseButtonEventArgs e){if(e.ButtonState==System.Windows.Input.MouseButtonState.Pressed)DragMove();}}
