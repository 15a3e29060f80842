/*
 * Plays one video attachment inside an embedded WebView2 browser in a borderless window, and can
 * save the file to a local downloads folder when the sender allows downloads. The constructor sets
 * up the window, the Escape key and the download button, then starts loading the video once the
 * window has loaded. The Closed handler sets a flag that the async load checks after each await.
 * Download and open-folder both build the same folder path from the desktop settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;

namespace CalvaVan;

public partial class BcqVideoViewerWindow : Window
{
    private readonly BcqAttachment _attachment;
    /// <summary>
    /// Set when the window closes. LoadVideoAsync checks it after each await, because the player is
    /// disposed on close.
    /// </summary>
    private bool _closed;

    public BcqVideoViewerWindow(BcqAttachment attachment)
    {
        _attachment = attachment;
        InitializeComponent();
        TitleText.Text = "Filename: " + (attachment.FileName ?? "BCQ video");

        // Zero caption height and zero border thickness remove the system title bar and the resize
        // border.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(0),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false
        });

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };

        // NavigationCompleted writes this same message again after a successful load, because that
        // handler replaces the status text.
        if (!attachment.AllowDownload)
        {
            DownloadButton.IsEnabled = false;
            DownloadButton.Opacity = 0.45;
            StatusText.Text = "Downloads disabled by sender.";
        }

        Loaded += async (_, _) => await LoadVideoAsync();
        Closed += (_, _) =>
        {
            _closed = true;
            VideoPlayer.Dispose();
        };
    }

    private async Task LoadVideoAsync()
    {
        StatusText.Text = "Loading video...";
        try
        {
            if (!Uri.TryCreate(_attachment.StreamEmbedUrl ?? _attachment.PublicUrl ?? _attachment.StreamMp4Url, UriKind.Absolute, out var uri) ||
                uri.Scheme is not ("https" or "http"))
            {
                throw new InvalidOperationException("No playable video URL was provided.");
            }

            // A fixed per-user folder lets the WebView2 profile data persist between viewer
            // windows.
            var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaVan", "VideoWebView");

            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
            if (_closed) return;
            await VideoPlayer.EnsureCoreWebView2Async(environment);
            if (_closed) return;

            VideoPlayer.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // Marking the request handled stops the page from opening popup windows.
            VideoPlayer.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
            VideoPlayer.CoreWebView2.NavigationCompleted += (_, e) =>
            {
                StatusText.Text = e.IsSuccess
                    ? _attachment.AllowDownload ? "" : "Downloads disabled by sender."
                    : $"Video could not load: {e.WebErrorStatus}";
            };
            VideoPlayer.CoreWebView2.WebMessageReceived += (_, e) =>
            {
                if (e.TryGetWebMessageAsString() == "video-error")
                {
                    StatusText.Text = "This video could not play. It may still be processing or its format may be unsupported.";
                }
            };

            // The hosted embed player page is opened directly. Any other URL is wrapped in a
            // minimal page that holds a video element.
            if (uri.Host.Equals("iframe.mediadelivery.net", StringComparison.OrdinalIgnoreCase))
            {
                VideoPlayer.CoreWebView2.Navigate(uri.AbsoluteUri);
            }
            else
            {
                // HTML-encoding keeps quotes in the URL from ending the src attribute early.
                var src = WebUtility.HtmlEncode(uri.AbsoluteUri);
                // Braces are doubled because of the interpolated string. The onerror script posts
                // "video-error", which the WebMessageReceived handler shows as a playback message.
                VideoPlayer.NavigateToString($"<!doctype html><html><head><meta name='viewport' content='width=device-width'><style>html,body{{margin:0;width:100%;height:100%;background:#050506}}video{{width:100%;height:100%;object-fit:contain}}</style></head><body><video controls autoplay playsinline src=\"{src}\" onerror=\"window.chrome.webview.postMessage('video-error')\"></video></body></html>");
            }
        }
        catch (Exception ex)
        {
            // Nothing is written once the window has closed.
            if (!_closed) StatusText.Text = "Video could not load: " + ex.Message;
        }
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        // With no open link, the button does nothing and shows no message.
        if (string.IsNullOrWhiteSpace(_attachment.OpenUrl)) return;
        try
        {
            StatusText.Text = "Downloading...";
            // An empty setting falls back to the default root. OpenFolder_Click repeats this path
            // logic, so the two must stay in sync.
            var root = DesktopSettingsStore.Load().ContentRootFolder;
            var dir = Path.Combine(string.IsNullOrWhiteSpace(root) ? LorvalixContentFolders.DefaultRoot : root, "downloads");
            Directory.CreateDirectory(dir);
            // GetFileName keeps only the last path segment, so a name like "..\x.mp4" is saved as
            // "x.mp4" inside the downloads folder, and an empty segment falls back to a fixed name.
            // An existing file with that name is overwritten.
            var filename = Path.GetFileName(_attachment.FileName ?? "");
            var path = Path.Combine(dir, string.IsNullOrWhiteSpace(filename) ? "bcq-video.mp4" : filename);
            using var http = new HttpClient();
            // The whole file is held in memory before it is written to disk.
            var bytes = await http.GetByteArrayAsync(_attachment.OpenUrl);
            await File.WriteAllBytesAsync(path, bytes);
            StatusText.Text = "Download complete.";
            // The open-folder button is enabled only after a download succeeds.
            OpenFolderButton.IsEnabled = true;
            OpenFolderButton.Opacity = 1;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Download failed: " + ex.Message;
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var root = DesktopSettingsStore.Load().ContentRootFolder;
        var dir = Path.Combine(string.IsNullOrWhiteSpace(root) ? LorvalixContentFolders.DefaultRoot : root, "downloads");
        Directory.CreateDirectory(dir);
        // UseShellExecute hands the folder path to the shell to open, instead of trying to run it
        // as a program.
        Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
