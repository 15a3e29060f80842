/*
 * Shows one image attachment in a draggable window, loading it from the attachment's absolute URL
 * and sizing and centering the window to fit. FitImageFrame is wired to both the window's Loaded
 * event and the bitmap's DownloadCompleted event, and it returns early until both have happened,
 * so whichever comes last does the sizing. The download button fetches the same URL into a
 * "downloads" folder under the configured content root. The open-folder button is enabled only
 * after a download succeeds.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace CalvaVan;

public partial class BcqImageViewerWindow : Window
{
    private readonly BcqAttachment _attachment;

    public BcqImageViewerWindow(BcqAttachment attachment)
    {
        _attachment = attachment;
        InitializeComponent();
        Loaded += (_, _) => FitImageFrame();
        TitleText.Text = "Filename: " + (attachment.FileName ?? "BCQ image");
        OpenFolderButton.IsEnabled = false;
        OpenFolderButton.Opacity = 0.45;
        // When the sender forbids downloads, the open-folder button also stays disabled, because
        // only a completed download enables it.
        if (!attachment.AllowDownload) { DownloadButton.IsEnabled = false; DownloadButton.Opacity = 0.45; StatusText.Text = "Downloads disabled by sender."; }
        // A null, empty or relative URL leaves the preview empty and shows no message.
        if (Uri.TryCreate(attachment.PublicUrl, UriKind.Absolute, out var uri))
        {
            var image = new BitmapImage();
            image.DownloadCompleted += (_, _) => FitImageFrame();
            image.BeginInit();
            image.UriSource = uri;
            image.EndInit();
            PreviewImage.Source = image;
        }
    }

    private void FitImageFrame()
    {
        if (!IsLoaded || PreviewImage.Source is not BitmapSource image || image.PixelWidth <= 0 || image.PixelHeight <= 0 || image is BitmapImage loading && loading.IsDownloading)
            return;
        UpdateLayout();
        var work = SystemParameters.WorkArea;
        // The window height not taken by the preview frame, plus 2, is added to the scaled image
        // height to give the window height.
        var borderChrome = ActualHeight - PreviewFrame.ActualHeight + 2;
        var maxWidth = Math.Max(1, work.Width * .9 - 28);
        var maxHeight = Math.Max(1, work.Height * .85 - borderChrome);
        // The scale is capped at 1, so small images are never enlarged. Example: a 4000x3000 image
        // in a 1920x1040 work area with 100 of chrome gives maxWidth 1700 and maxHeight 784, so
        // the scale is about 0.261 and the window is about 1073x884.
        var scale = Math.Min(1, Math.Min(maxWidth / image.PixelWidth, maxHeight / image.PixelHeight));
        Width = Math.Min(work.Width, Math.Max(300, image.PixelWidth * scale + 28));
        Height = Math.Min(work.Height, image.PixelHeight * scale + borderChrome);
        var centerX = Owner is null ? work.Left + work.Width / 2 : Owner.Left + Owner.ActualWidth / 2;
        var centerY = Owner is null ? work.Top + work.Height / 2 : Owner.Top + Owner.ActualHeight / 2;
        // The Math.Max keeps the clamp's upper bound from falling below its lower bound when the
        // window is as wide as the work area.
        Left = Math.Clamp(centerX - Width / 2, work.Left, Math.Max(work.Left, work.Right - Width));
        Top = Math.Clamp(centerY - Height / 2, work.Top, Math.Max(work.Top, work.Bottom - Height));
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_attachment.PublicUrl)) return;
        try
        {
            StatusText.Text = "Downloading...";
            var root = DesktopSettingsStore.Load().ContentRootFolder;
            var downloads = Path.Combine(string.IsNullOrWhiteSpace(root) ? LorvalixContentFolders.DefaultRoot : root, "downloads");
            Directory.CreateDirectory(downloads);
            // GetFileName keeps only the last path segment of the sender's name; an empty segment
            // falls back to a fixed name.
            var filename = Path.GetFileName(_attachment.FileName ?? "");
            if (string.IsNullOrWhiteSpace(filename)) filename = "bcq-image";
            var path = Path.Combine(downloads, filename);
            // An existing file with the same name is overwritten. Any network or disk error lands
            // in the catch and is shown in the status text.
            using var client = new HttpClient(); await File.WriteAllBytesAsync(path, await client.GetByteArrayAsync(_attachment.PublicUrl)); StatusText.Text = "Download complete."; OpenFolderButton.IsEnabled = true; OpenFolderButton.Opacity = 1;
        }
        catch (Exception ex) { StatusText.Text = "Download failed: " + ex.Message; }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var root = DesktopSettingsStore.Load().ContentRootFolder;
        var downloads = Path.Combine(string.IsNullOrWhiteSpace(root) ? LorvalixContentFolders.DefaultRoot : root, "downloads");
        Directory.CreateDirectory(downloads);
        // Shell execution opens the folder in the system's default file browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(downloads) { UseShellExecute = true });
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
}
