/*
 * Runs the launch sequence at startup and on the Launch button, and shows a status and log text
 * while it runs. TryLaunchAsync asks MutatorExperienceService to start or reach the backend,
 * builds a WinampPlayerWindow from the scripts it returns, docks and shows that player, then hides
 * the launcher. On failure the player is closed and the launcher comes back so the user can retry.
 * The _launching flag keeps a second launch from starting while one is still running. The launcher
 * also reappears when its player is hidden, and Launch then restores that hidden player.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace CalvaVan;

public partial class LauncherWindow : Window
{
    /// <summary>
    /// Set for the whole of TryLaunchAsync so that the Loaded launch and button clicks never
    /// overlap. It is cleared in the finally block.
    /// </summary>
    private bool _launching;

    public LauncherWindow()
    {
        InitializeComponent();
        // The window starts a launch on its own as soon as it is loaded, without waiting for a
        // click.
        Loaded += async (_, _) => await TryLaunchAsync();
    }

    private void Launch_Click(object sender, RoutedEventArgs e)
    {
        // A player of this launcher hidden with "_" is shown again instead of a second launch.
        if (OwnedWindows.OfType<WinampPlayerWindow>().FirstOrDefault(player => !player.IsPlayerVisible) is { } hidden)
        {
            // The launcher hides before the player and its panes are restored, so only one of the
            // two is on screen.
            Hide();
            hidden.RestorePlayerAndPanes();
            return;
        }

        _ = TryLaunchAsync();
    }

    /// <summary>
    /// The player this launcher opened was hidden: the launcher shows again as the way back.
    /// </summary>
    public void ShowForHiddenPlayer()
    {
        StatusText.Text = "Player hidden. Launch shows it again.";
        Show();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // Drag-resizing never shrinks the window below MinWidth or MinHeight.
        Width = Math.Max(MinWidth, Width + e.HorizontalChange);
        Height = Math.Max(MinHeight, Height + e.VerticalChange);
    }

    private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove works only while the left button is down, so other button states are ignored.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private async Task TryLaunchAsync()
    {
        // The early return happens before the button is touched, so a skipped call leaves the
        // running launch's state alone.
        if (_launching)
        {
            return;
        }

        _launching = true;
        // This check only chooses which status and log messages are shown below. The launch call
        // itself is the same in every branch.
        var bs2Waiting = await LocalBackendService.IsZalriMex2RunningAsync();
        LaunchButton.IsEnabled = false;
        var settings = DesktopSettingsStore.Load();
        // A missing backend type counts as "bs-ui", and surrounding spaces are ignored, so only an
        // exact "bs-mcp" takes this branch.
        var throughMcp = (settings.BackendType ?? "bs-ui").Trim() == "bs-mcp";
        if (throughMcp)
        {
            StatusText.Text = "Starting BS-MCP and launching player...";
            // A port of zero or less is shown as 1337.
            LogText.Text = "Launching through BS-MCP on 127.0.0.1:" + (settings.McpPort > 0 ? settings.McpPort : 1337);
        }
        else if (bs2Waiting)
        {
            StatusText.Text = "ZalriMex2 is open and waiting for the app...";
            LogText.Text = "Sending wakeGoodGirl instead of launching a second backend...";
        }
        else
        {
            StatusText.Text = "Starting backend and player...";
            LogText.Text = "";
        }

        WinampPlayerWindow? player = null;
        try
        {
            // LaunchPlayerAsync resumes off the UI thread after ConfigureAwait(false), so log
            // messages are marshalled back with Dispatcher.Invoke before they touch LogText.
            var result = await MutatorExperienceService.LaunchPlayerAsync(msg => Dispatcher.Invoke(() => LogText.Text = msg));
            var debug = string.Join(Environment.NewLine, result.Debug);
            // The cast gives null when Data is not a script array, and the player library is then
            // built from an empty list.
            var onlineScripts = result.Data as BackendScriptInfo[];
            var library = PlayerLibraryService.LoadFromBackendScripts(onlineScripts ?? Array.Empty<BackendScriptInfo>());
            player = new WinampPlayerWindow(library);
            player.ShowForDockHost(this);
            // The launcher hides once the player is shown and is shown again on failure, with the
            // player closed, so the user can retry.
            Hide();
            Trace.WriteLine("MainWindow: about to Show");
            player.Show();
            Trace.WriteLine("MainWindow: Show returned");
            // Any error from the first Activate is ignored so that it cannot turn a shown player
            // into a failed launch.
            try { player.Activate(); } catch { }
            Trace.WriteLine("MainWindow: about to dock");

            if (result.Success)
            {
                var list = onlineScripts ?? Array.Empty<BackendScriptInfo>();
                var baseUrl = await BackendScriptService.ResolveBackendBaseUrlAsync();
                StatusText.Text = $"READY: {list.Length} script(s), base {baseUrl}";
                player.Activate();
                // With no scripts in the result, the player fetches the list itself in a
                // fire-and-forget call queued on the dispatcher. Any failure there appears in the
                // player's status, not in the launcher.
                if (list.Length == 0)
                {
                    _ = Dispatcher.InvokeAsync(async () =>
                    {
                        try { await player.LoadBackendScriptsAsync(msg => player.SetStatus(msg)); }
                        catch (Exception ex) { player.SetStatus("Backend list failed: " + ex.Message); }
                    });
                }
            }
            else
            {
                StatusText.Text = "Could not launch player";
                LogText.Text = result.Message + Environment.NewLine + debug;
                // The player was already shown before the result was checked, so a failed result
                // closes it again.
                player.Close();
                Show();
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not launch player";
            LogText.Text = ex.GetType().Name + ": " + ex.Message;
            player?.Close();
            Show();
        }
        finally
        {
            _launching = false;
            // The button is re-enabled on every path, including exceptions.
            LaunchButton.IsEnabled = true;
        }
    }
}
