using System.Net;
using System.Net.Sockets;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CalvaVan.Tests;

/// <summary>
/// Points the per-user stores (LocalApplicationData) and the content root at a fresh temp folder,
/// so every test starts from nothing.
/// </summary>
public abstract class IsolatedStoreTest : IDisposable
{
    protected IsolatedStoreTest()
    {
        Home = Directory.CreateTempSubdirectory("calvavan-test-").FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        // LocalApplicationData is "" unless the folder exists.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, "data")).FullName);
        ContentRoot = Path.Combine(Home, "content");
        var settings = DesktopSettingsStore.Load();
        settings.ContentRootFolder = ContentRoot;
        settings.ContentRootConfigured = true;
        DesktopSettingsStore.Save(settings);
    }

    protected string Home { get; }
    protected string ContentRoot { get; }

    /// <summary>
    /// A loopback port with nothing listening on it.
    /// </summary>
    protected static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public virtual void Dispose()
    {
        try
        {
            Directory.Delete(Home, true);
        }
        catch
        {
        }
    }
}
