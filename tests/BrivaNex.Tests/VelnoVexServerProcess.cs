using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace BrivaNex.Tests;

/// <summary>Starts the VelnoVex stand-in server on a free 127.0.0.1 port and points RandomSignal at it.</summary>
public sealed class VelnoVexServerProcess : IDisposable
{
    private readonly Process _process;
    public string BaseUrl { get; }

    public VelnoVexServerProcess()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/custom-trade";
        Environment.SetEnvironmentVariable("VELNOVEX_BASE_URL", BaseUrl);

        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        var root = bin;
        while (!File.Exists(Path.Combine(root.FullName, "BrivaNex.sln"))) root = root.Parent;
        string dll = Path.Combine(root.FullName, "stubs", "VelnoVexServer", "bin", bin.Parent.Name, "net10.0", "VelnoVexServer.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:{port}")
            { RedirectStandardOutput = true, UseShellExecute = false });
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();

        using var http = new HttpClient();
        for (int i = 0; i < 100; i++)
        {
            try { http.GetStringAsync($"{BaseUrl}/getcallhistory?token=probe").Wait(); return; }
            catch (AggregateException) { Thread.Sleep(200); }
        }
        throw new InvalidOperationException("VelnoVex stand-in server did not start");
    }

    public string Get(string path) => new HttpClient().GetStringAsync($"{BaseUrl}/{path}").Result;

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
