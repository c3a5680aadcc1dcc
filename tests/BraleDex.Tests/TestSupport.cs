using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

// The checksum cache and the content cache are single files under LocalApplicationData, so the
// tests that touch them run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraleDex.Tests;

internal static class TestSupport
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a folder of the test run before any
    /// launcher code reads it, so no test writes into the machine's home.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewTempFolder());
    }

    public static string NewTempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "BraleDexTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}

/// <summary>
/// A local HttpListener on 127.0.0.1 that serves the bytes put into Files under their path, and
/// 404 for anything else.
/// </summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    public string BaseUrl { get; }

    public LocalServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Put(string path, string text) => Files[path] = Encoding.UTF8.GetBytes(text);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }

            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
            if (Files.TryGetValue(path, out var body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
