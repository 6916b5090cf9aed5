/*
 * Tests the launcher form against an in-process HTTP listener whose responses come from the routes
 * dictionary. Publish fills that dictionary with a version 8.0 manifest and its files. Every
 * request under /files/ is recorded in downloads, so tests can tell which files were fetched. The
 * client folder is deleted before each test, so each run starts without game files. RunUpdate
 * treats the repair button being enabled again as the end of an update.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelvoRio.Launcher;
using Xunit;

namespace WelvoRio.Tests;

/// <summary>Runs the launcher's window against an update server on the address its App.config names.</summary>
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// The assertions read the game files the launcher writes from this folder.
    /// </summary>
    static readonly string Client = Path.Combine(AppContext.BaseDirectory, "client");
    /// <summary>
    /// The built client stub, which on start writes client-started.txt into its working directory.
    /// </summary>
    static readonly byte[] ClientExe = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "stubs", "WelvoRio-OpenGL.exe"));
    readonly HttpListener server = new();
    readonly Dictionary<string, byte[]> routes = new();
    readonly List<string> downloads = new();

    public LauncherTests()
    {
        if (Directory.Exists(Client)) Directory.Delete(Client, true);
        server.Prefixes.Add("http://127.0.0.1:18080/");
        server.Start();
        Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                var path = context.Request.Url.AbsolutePath;
                // The lock guards downloads, which the test thread also reads. The recorded path
                // drops the seven characters of "/files/", so "/files/map.dat" gives "map.dat".
                if (path.StartsWith("/files/")) lock (downloads) downloads.Add(path.Substring(7));
                // Routes are filled by Publish before any form is created, so lookups here see the
                // finished dictionary; an unknown path gets 404.
                if (routes.TryGetValue(path, out var body)) context.Response.OutputStream.Write(body, 0, body.Length);
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
    }

    public void Dispose() => server.Close();

    /// <summary>
    /// Gives 64 uppercase hex digits without dashes.
    /// </summary>
    static string Sha(byte[] body) => BitConverter.ToString(SHA256.Create().ComputeHash(body)).Replace("-", "");

    /// <summary>Publishes version 8.0 with these files; a given sha256 replaces the real one.</summary>
    void Publish(params (string Path, byte[] Body, string? Sha)[] files)
    {
        // Each file is served at /files/ plus its path, matching the baseUrl the manifest gives.
        foreach (var file in files) routes["/files/" + file.Path] = file.Body;
        // Sizes are the real body lengths; only the hash can be overridden, to make a download
        // fail its check.
        routes["/manifest.json"] = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            version = "8.0",
            baseUrl = "http://127.0.0.1:18080/files/",
            files = files.Select(f => new { path = f.Path, size = f.Body.Length, sha256 = f.Sha ?? Sha(f.Body) })
        }));
    }

    static List<string> RunUpdate(LauncherForm form, Action? act = null) =>
        Ui.Run(form, () => Ui.Field<Button>(form, "repair").Enabled, act);

    [Fact]
    public void StartupUpdateDownloadsFilesWritesVersionAndEnablesPlay()
    {
        var map = Encoding.UTF8.GetBytes("map");
        Publish(("WelvoRio-OpenGL.exe", ClientExe, null), ("data/map.dat", map, null));
        var form = new LauncherForm();

        Assert.Empty(RunUpdate(form));

        Assert.Equal(ClientExe, File.ReadAllBytes(Path.Combine(Client, "WelvoRio-OpenGL.exe")));
        Assert.Equal(map, File.ReadAllBytes(Path.Combine(Client, "data", "map.dat")));
        Assert.Equal("8.0", File.ReadAllText(Path.Combine(Client, "launcher-version.txt")));
        Assert.True(Ui.Field<Button>(form, "play").Enabled);
        Assert.Equal("Atualização concluída com sucesso.", Ui.Field<Label>(form, "status").Text);
    }

    [Fact]
    public void HashMismatchRemovesTheDownloadAndStops()
    {
        Publish(("data/map.dat", Encoding.UTF8.GetBytes("map"), Sha(Encoding.UTF8.GetBytes("other"))));
        var form = new LauncherForm();

        var messages = RunUpdate(form);

        Assert.Contains(messages, m => m.Contains("Falha na verificação de data/map.dat"));
        // GetFiles would throw if the client folder were missing, so this also shows the folder
        // exists but holds nothing.
        Assert.Empty(Directory.GetFiles(Client, "*", SearchOption.AllDirectories));
        Assert.Equal("Não foi possível atualizar.", Ui.Field<Label>(form, "status").Text);
    }

    [Fact]
    public void PathEscapingClientStopsBeforeAnyDownload()
    {
        // The valid file is listed first, so an empty downloads list shows that every path is
        // checked before anything is fetched.
        Publish(("ok.dat", Encoding.UTF8.GetBytes("ok"), null), ("../evil.dat", Encoding.UTF8.GetBytes("evil"), null));

        var messages = RunUpdate(new LauncherForm());

        Assert.Contains(messages, m => m.Contains("Caminho inválido no manifesto."));
        Assert.Empty(downloads);
        // "../evil.dat" from the client folder resolves into the base directory.
        Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, "evil.dat")));
    }

    [Fact]
    public void RepairDownloadsAFileWhoseHashAlreadyMatches()
    {
        var map = Encoding.UTF8.GetBytes("map");
        Publish(("map.dat", map, null));
        Directory.CreateDirectory(Client);
        // The local copy already matches the published hash, so the startup update has nothing to
        // fetch.
        File.WriteAllBytes(Path.Combine(Client, "map.dat"), map);
        var form = new LauncherForm();
        var repair = Ui.Field<Button>(form, "repair");
        var clicked = false;

        Ui.Run(form, () =>
        {
            // Before the click this waits for the startup update to finish. After the click it
            // reports whether repair has finished, and the form closes once it has.
            if (!repair.Enabled || clicked) return repair.Enabled;
            Assert.Empty(downloads);
            clicked = true;
            repair.PerformClick();
            return false;
        });

        // Exactly one fetch, and it happened after the click, because downloads was empty when
        // repair was pressed.
        Assert.Equal(new[] { "map.dat" }, downloads);
        Assert.Equal("Atualização concluída com sucesso.", Ui.Field<Label>(form, "status").Text);
    }

    [Fact]
    public void PlayStartsTheClientInItsFolderAndCloses()
    {
        Publish(("WelvoRio-OpenGL.exe", ClientExe, null));
        var form = new LauncherForm();
        var play = Ui.Field<Button>(form, "play");

        // done never holds, so the form closes either by the launcher itself after Play or on the
        // 30-second limit. IsDisposed tells the two apart.
        Ui.Run(form, () => { if (play.Enabled) play.PerformClick(); return false; });

        Assert.True(form.IsDisposed);
        // The marker appearing in the client folder shows the client ran with that folder as its
        // working directory.
        Assert.True(Ui.Eventually(() => File.Exists(Path.Combine(Client, "client-started.txt"))));
    }

    [Fact]
    public void PlayWithoutTheClientShowsTheMessage()
    {
        // Nothing is published and the client folder was deleted, so there is no client executable
        // to start.
        var form = new LauncherForm();
        var startClient = typeof(LauncherForm).GetMethod("StartClient", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var tried = false;

        // StartClient runs inside the Shown handler; the message box it opens is closed by Ui's
        // timer, and its text is returned.
        var messages = Ui.Run(form, () => tried, () => { startClient.Invoke(form, null); tried = true; });

        Assert.Contains(messages, m => m.Contains("Client não encontrado"));
    }

    [Fact]
    public void SecondStartExitsWhileTheMutexIsHeld()
    {
        // The test thread owns the mutex from creation, so Main on another thread finds it already
        // held.
        using var mutex = new Mutex(true, "WelvoRio8Launcher");
        var main = typeof(LauncherForm).Assembly.GetType("WelvoRio.Launcher.Program")!
            .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!;
        // Background, so a Main that never returns cannot keep the test process alive.
        var second = new Thread(() => main.Invoke(null, null)) { IsBackground = true };

        second.Start();

        // True only if Main returned within five seconds.
        Assert.True(second.Join(5000));
    }
}
