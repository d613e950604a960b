// Stand-in for the DaldeVex License Cloud (licence server): loopback only, refuses every activation and heartbeat, serves data packs from a folder.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LicenseCloud;

/// <summary>
/// GET /health; POST /v1/activate and /v1/heartbeat (always ok:false);
/// GET /v1/datapack/latest (newest file of the folder: version, sha256, size, file) and
/// GET /v1/datapack/files/{file} (the file as stored).
/// </summary>
public sealed class LicenseCloudServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _packDir;

    public LicenseCloudServer(int port, string packDir)
    {
        _packDir = Path.GetFullPath(packDir);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(Loop);
    }

    public static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: LicenseCloud <port> [datapack-folder]");
            return 2;
        }
        var dir = args.Length > 1 ? args[1] : Directory.GetCurrentDirectory();
        using var server = new LicenseCloudServer(port, dir);
        Console.WriteLine($"License Cloud stand-in on http://127.0.0.1:{port}/ (data packs: {server._packDir}). Ctrl+C stops.");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { Handle(ctx); }
            catch (Exception ex) { Reply(ctx, 500, new { ok = false, message = ex.Message }); }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
        var method = ctx.Request.HttpMethod;
        Console.WriteLine($"{method} {path}");
        switch (path)
        {
            case "/health":
                Reply(ctx, 200, new { ok = true, service = "license-cloud-stand-in" });
                return;
            case "/v1/activate" when method == "POST":
                Reply(ctx, 403, new { ok = false, message = "License Cloud stand-in: activation refused (this server issues no seats)." });
                return;
            case "/v1/heartbeat" when method == "POST":
                Reply(ctx, 403, new { ok = false, message = "License Cloud stand-in: heartbeat refused (this server knows no seats)." });
                return;
            case "/v1/datapack/latest" when method == "GET":
                var newest = Directory.Exists(_packDir)
                    ? new DirectoryInfo(_packDir).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
                    : null;
                if (newest is null)
                {
                    Reply(ctx, 404, new { ok = false, message = "No data pack in " + _packDir });
                    return;
                }
                var sha = Sha256(newest.FullName);
                Reply(ctx, 200, new { ok = true, version = sha[..12], sha256 = sha, size = newest.Length, file = newest.Name });
                return;
        }
        if (method == "GET" && path.StartsWith("/v1/datapack/files/", StringComparison.Ordinal))
        {
            var name = Uri.UnescapeDataString(path["/v1/datapack/files/".Length..]);
            var file = Path.Combine(_packDir, name);
            if (name != Path.GetFileName(name) || !File.Exists(file))
            {
                Reply(ctx, 404, new { ok = false, message = "No such data pack: " + name });
                return;
            }
            var bytes = File.ReadAllBytes(file);
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
            return;
        }
        Reply(ctx, 404, new { ok = false, message = $"Unknown endpoint {method} {path}" });
    }

    private static string Sha256(string file)
    {
        using var s = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }

    private static void Reply(HttpListenerContext ctx, int status, object body)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
