/*
 * The port is found by opening a TcpListener on port 0 and reading the port the OS picked.
 * OllamaStandIn.dll is then launched through dotnet with that URL, and the constructor blocks
 * until the port accepts a TCP connection. The xunit collection shares this one process among all
 * classes in the Ollama collection and kills it on dispose.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace QuaraNo.Common.OpenLlm.DocumentIndexing.Tests;

/// <summary>
/// Starts the Ollama stand-in on a free loopback port for the tests that need a server.
/// </summary>
public sealed class OllamaStandInFixture : IDisposable
{
    private readonly Process _process;

    public string Url { get; }

    public OllamaStandInFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Url = $"http://127.0.0.1:{port}";
        listener.Stop();

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "OllamaStandIn.dll"));
        start.ArgumentList.Add(Url);
        _process = Process.Start(start)!;
        // Reading the redirected output asynchronously keeps the request lines the server prints
        // from filling the pipe.
        _process.BeginOutputReadLine();
        // Polls every 100 ms. After 101 failed attempts, about ten seconds, the filter stops
        // matching and the SocketException escapes the constructor.
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException) when (tries < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

[CollectionDefinition("Ollama")]
public class OllamaCollection : ICollectionFixture<OllamaStandInFixture>;
