using System.Net.Sockets;
using System.Security.Cryptography;

namespace Launcher.Tests;

/// <summary>
/// A patch server on 127.0.0.1 for the tests: serves Files by path, answers "Range: bytes=N-" with
/// 206 and Content-Range, and records the ranges asked for.
/// </summary>
sealed class ListServer : IDisposable
{
    private readonly HttpListener listener = new();
    public readonly Dictionary<string, byte[]> Files = new();
    public readonly List<string> Ranges = new();
    /// <summary>A pause after each 1 KiB piece of a body, for a slow but steady server.</summary>
    public int PauseMs;
    public string Url { get; }

    public ListServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        Task.Run(Serve);
    }

    /// <summary>Serves the files and a list of them named listName; total overrides totalBytes.</summary>
    public void Publish(string listName, string format, Dictionary<string, byte[]> files, long? total = null)
    {
        foreach (var file in files) Files[file.Key] = file.Value;
        Files[listName] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            format,
            totalBytes = total ?? files.Values.Sum(f => (long)f.Length),
            files = files.Select(f => new { path = f.Key, bytes = f.Value.Length, sha256 = Hash(f.Value) }),
        });
    }

    public static string Hash(byte[] data) => BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "");

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch { return; }
            var response = context.Response;
            if (!Files.TryGetValue(Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')), out var data)) response.StatusCode = 404;
            else
            {
                long from = 0;
                if (context.Request.Headers["Range"] is { } range)
                {
                    lock (Ranges) Ranges.Add(range);
                    from = long.Parse(range.Substring(6).TrimEnd('-'));
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", $"bytes {from}-{data.Length - 1}/{data.Length}");
                }
                response.ContentLength64 = data.Length - from;
                for (var at = (int)from; at < data.Length; at += 1024)
                {
                    await response.OutputStream.WriteAsync(data, at, Math.Min(1024, data.Length - at));
                    await Task.Delay(PauseMs);
                }
            }
            response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
