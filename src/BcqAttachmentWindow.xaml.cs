/*
 * A dialog that collects the file paths of one chat message, with a checkbox for letting others
 * download them. Every path, whether it comes from the constructor or from the picker, goes
 * through AddPaths. AddPaths asks Refusal for a reason to reject the path and shows that reason in
 * the status text. The caller reads SelectedPaths and AllowDownload after the dialog returns true.
 * Attach will not close the dialog while the list is empty.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace CalvaVan;

/// <summary>
/// Chooses the files of one chat message and whether others may download them. The rules are
/// those the BCQ help gives: up to 4 files, 512 MB each, 1 GB a message, and no executables,
/// scripts, shortcuts, installers or macro-enabled documents.
/// </summary>
public partial class BcqAttachmentWindow : Window
{
    private const int MaxFiles = 4;
    private const long MaxFileBytes = 512L * 1024 * 1024;
    private const long MaxMessageBytes = 1024L * 1024 * 1024;
    /// <summary>
    /// Matched case-insensitively against Path.GetExtension, so "SETUP.EXE" is blocked as well. A
    /// name with no extension gives "" and passes this check.
    /// </summary>
    private static readonly HashSet<string> BlockedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".scr", ".pif", ".dll", ".cpl", ".msc", ".jar",
        ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".sh", ".reg",
        ".lnk", ".url",
        ".msi", ".msix", ".msixbundle", ".appx", ".appxbundle", ".msp", ".application",
        ".docm", ".dotm", ".xlsm", ".xltm", ".xlam", ".pptm", ".potm", ".ppsm", ".ppam", ".sldm",
    };
    private readonly ObservableCollection<string> _paths = new();

    public BcqAttachmentWindow(string[] initialPaths, bool allowDownload)
    {
        InitializeComponent();
        FileList.ItemsSource = _paths;
        AllowDownloadBox.IsChecked = allowDownload;
        AddPaths(initialPaths);
        // Opened from the + button with nothing chosen yet: go straight to the file picker.
        Loaded += (_, _) =>
        {
            if (_paths.Count == 0)
            {
                AddFiles_Click(this, new RoutedEventArgs());
            }
        };
    }

    public IEnumerable<string> SelectedPaths => _paths;

    public bool AllowDownload => AllowDownloadBox.IsChecked == true;

    private void AddPaths(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            var refusal = Refusal(path);
            // A refused path is skipped and the loop goes on. Each refusal overwrites the last
            // one, so only the final refusal stays visible.
            if (refusal is null)
            {
                _paths.Add(path);
            }
            else
            {
                StatusText.Text = refusal;
            }
        }
    }

    private string? Refusal(string path)
    {
        var name = Path.GetFileName(path);
        // FileInfo.Length needs the file to exist, and it is read before any rule is checked.
        var size = new FileInfo(path).Length;
        // The checks run in this order, so a duplicate is reported as a duplicate even when the
        // list is already full.
        if (_paths.Contains(path))
        {
            return $"{name} is already attached.";
        }
        if (_paths.Count >= MaxFiles)
        {
            return $"Up to {MaxFiles} files can be sent in one message.";
        }
        if (BlockedExtensions.Contains(Path.GetExtension(path)))
        {
            return $"{name} is blocked: executables, scripts, shortcuts, installers and macro-enabled documents can't be sent.";
        }
        if (size > MaxFileBytes)
        {
            return $"{name} is larger than 512 MB.";
        }
        // Re-reads the size of each attached file. For example, two files of 400 MB make 800 MB; a
        // third of 300 MB gives 1100 MB, which is more than 1024 MB, so it is refused.
        if (_paths.Sum(item => new FileInfo(item).Length) + size > MaxMessageBytes)
        {
            return $"{name} would take the message over 1 GB.";
        }
        return null;
    }

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "Attach files" };
        if (dialog.ShowDialog(this) == true)
        {
            // Clears any earlier refusal so the text reflects only this pick.
            StatusText.Text = "";
            AddPaths(dialog.FileNames);
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Each row's remove button carries its own path in Tag.
        if ((sender as FrameworkElement)?.Tag is string path)
        {
            _paths.Remove(path);
        }
    }

    private void Attach_Click(object sender, RoutedEventArgs e)
    {
        if (_paths.Count == 0)
        {
            StatusText.Text = "Choose at least one file.";
            return;
        }
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
