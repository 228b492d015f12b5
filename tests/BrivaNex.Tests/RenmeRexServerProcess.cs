using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace BrivaNex.Tests;

/// <summary>
/// Starts the RenmeRexServer stand-in (stubs/RenmeRexServer) on a free 127.0.0.1 port and stops it on Dispose.
/// </summary>
public sealed class RenmeRexServerProcess : IDisposable
{
    public const string ApiKey = "test-key";
    private readonly Process _process;

    public string BaseUrl { get; }
    public static string DataFolder => Path.Combine(RepoRoot, "stubs", "RenmeRexServer", "data");

    private static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "BrivaNex.sln"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    public RenmeRexServerProcess(int tokenLifetimeSeconds = 54000)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";

        // The test's own build configuration folder (bin/<Configuration>/<tfm>/) names the server's.
        string configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent.Name;
        string dll = Path.Combine(RepoRoot, "stubs", "RenmeRexServer", "bin", configuration, "net10.0", "RenmeRexServer.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", BaseUrl, "--ApiKey", ApiKey, "--TokenLifetimeSeconds", tokenLifetimeSeconds.ToString() },
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        var until = DateTime.Now.AddSeconds(30);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (DateTime.Now < until && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
