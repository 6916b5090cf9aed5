/*
 * Stand-in for the official update server, for runs and tests on this machine. It serves
 * GET /manifest.json, computed on each request from the files under a folder (real size and
 * sha256), and GET /files/<path> with those files. Usage: WelvoRio-UpdateServer.exe FOLDER [PREFIX] [VERSION]
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public static class UpdateServer
{
    static void Main(string[] args)
    {
        var prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:18080/";
        Start(args[0], prefix, args.Length > 2 ? args[2] : "8.0");
        Console.WriteLine("Serving " + args[0] + " at " + prefix);
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string folder, string prefix, string version)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                using var response = context.Response;
                var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                var file = Path.Combine(folder, path.Length > 7 ? path.Substring(7) : "");
                byte[] body;
                if (path == "/manifest.json") body = Encoding.UTF8.GetBytes(Manifest(folder, prefix + "files/", version));
                else if (path.StartsWith("/files/") && File.Exists(file)) body = File.ReadAllBytes(file);
                else { response.StatusCode = 404; continue; }
                response.OutputStream.Write(body, 0, body.Length);
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    static string Manifest(string folder, string baseUrl, string version)
    {
        var root = Path.GetFullPath(folder).TrimEnd('/') + "/";
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f).Select(f =>
        {
            using var sha = SHA256.Create();
            var hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(f))).Replace("-", "").ToLowerInvariant();
            return new { path = f.Substring(root.Length), size = new FileInfo(f).Length, sha256 = hash };
        });
        return JsonSerializer.Serialize(new { version, baseUrl, files });
    }
}
