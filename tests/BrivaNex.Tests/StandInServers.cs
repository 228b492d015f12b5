/*
 * Runs a server project's built dll from the repository's stubs folder under the dotnet host on a
 * loopback port. The constructor blocks until that port accepts a TCP connection, and Dispose
 * kills the process tree. Subclasses name the project and add command-line arguments:
 * RenmeRexServerProcess passes an API key and a token lifetime, and VelnoVexServerProcess points
 * the VELNOVEX_BASE_URL environment variable at its server.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace BrivaNex.Tests;

/// <summary>
/// Starts a stand-in server of stubs/ (built beside the tests) on a free 127.0.0.1 port, waits until it
/// accepts connections, and stops it on Dispose.
/// </summary>
public abstract class StandInServerProcess : IDisposable
{
    private readonly Process _process;

    /// <summary>http://127.0.0.1:port</summary>
    public string BaseUrl { get; }

    protected static string RepoRoot
    {
        get
        {
            // Climbs up from the test output folder until it reaches the folder that holds
            // BrivaNex.sln.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "BrivaNex.sln"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    protected StandInServerProcess(string project, params string[] args)
    {
        // Binding port 0 lets the OS choose a free port; the listener is then stopped so the
        // server can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";

        // The test's own build configuration folder (bin/<Configuration>/<tfm>/) names the server's.
        string configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent.Name;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // For a test built to bin/Debug/net10.0/, this loads
        // stubs/<project>/bin/Debug/net10.0/<project>.dll.
        start.ArgumentList.Add(Path.Combine(RepoRoot, "stubs", project, "bin", configuration, "net10.0", project + ".dll"));
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add(BaseUrl);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        _process = Process.Start(start);
        // Both redirected streams are read asynchronously and thrown away, so the child never
        // stalls on a full output pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // Retries every 100 ms. Once 30 seconds pass or the process exits, the exception filter
        // fails and the SocketException leaves the constructor.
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

/// <summary>The market-data stand-in (stubs/RenmeRexServer), logging in with ApiKey.</summary>
public sealed class RenmeRexServerProcess(int tokenLifetimeSeconds = 54000)
    : StandInServerProcess("RenmeRexServer", "--ApiKey", ApiKey, "--TokenLifetimeSeconds", tokenLifetimeSeconds.ToString())
{
    public const string ApiKey = "test-key";
    public static string DataFolder => Path.Combine(RepoRoot, "stubs", "RenmeRexServer", "data");
}

/// <summary>The broker stand-in (stubs/VelnoVexServer); RandomSignal is pointed at it.</summary>
public sealed class VelnoVexServerProcess : StandInServerProcess
{
    public VelnoVexServerProcess() : base("VelnoVexServer") =>
        Environment.SetEnvironmentVariable("VELNOVEX_BASE_URL", BaseUrl + "/custom-trade");

    public string Get(string path) => new HttpClient().GetStringAsync($"{BaseUrl}/custom-trade/{path}").Result;
}
