/*
 * Test helpers that find the repository root from the test binaries and pick a free loopback URL.
 */
using System.Net;
using System.Net.Sockets;

namespace GameCore.Tests;

public static class TestSupport
{
    /// <summary>The folder holding GameCore.sln.</summary>
    public static string RepoRoot()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "GameCore.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        return root;
    }

    public static string FreeUrl()
    {
        // Port 0 asks the operating system for an unused port, which is read back before the
        // listener stops.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        return url;
    }
}
