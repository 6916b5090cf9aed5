/*
 * Runs as a single-instance Windows Forms launcher that checks the game files under a "client"
 * folder next to the executable once its window is shown. Each file listed in the downloaded JSON
 * manifest is hashed, and any file that is missing or differs, or every file on a forced repair,
 * is queued. Queued files download into temporary files, and each is moved into place only after
 * its hash matches. A busy flag stops update runs from overlapping, and the play button depends
 * only on whether the client executable exists.
 */
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelvoRio.Launcher;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        // The mutex is held until Main returns; if another process already owns the name, first is
        // false and this instance exits without opening a window.
        using var mutex = new Mutex(true, "WelvoRio8Launcher", out var first);
        if (!first) return;
        ApplicationConfiguration.Initialize();
        Application.Run(new LauncherForm());
    }
}

/// <summary>
/// Properties missing from the JSON keep their empty defaults, so a manifest without "files" gives
/// an empty loop rather than a null list.
/// </summary>
internal sealed class LauncherManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("baseUrl")] public string BaseUrl { get; set; } = "";
    [JsonPropertyName("files")] public List<LauncherFile> Files { get; set; } = [];
}
internal sealed class LauncherFile
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}

internal sealed class LauncherForm : Form
{
    static readonly string ManifestUrl = ConfigurationManager.AppSettings["ManifestUrl"] ?? "https://gameportal.example/updates/manifest.json";
    static readonly string WebsiteUrl = ConfigurationManager.AppSettings["WebsiteUrl"] ?? "https://gameportal.example";
    /// <summary>
    /// Set for the whole of an update run, so clicking repair during the startup check or clicking
    /// it twice does nothing.
    /// </summary>
    bool busy;
    /// <summary>
    /// The timeout covers each request as a whole, including a full file download through
    /// GetStreamAsync.
    /// </summary>
    readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
    readonly Label status = new();
    readonly Label version = new();
    readonly ProgressBar progress = new();
    readonly Button play = new();
    readonly Button repair = new();
    readonly Button website = new();

    public LauncherForm()
    {
        Text = "WelvoRio 8.0 — Launcher Oficial";
        ClientSize = new Size(940, 560);
        MinimumSize = new Size(820, 500);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Color.FromArgb(9, 12, 18);
        ForeColor = Color.White;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackgroundImage = LoadEmbeddedImage("WelvoRio.Launcher.Background.jpg");
        BackgroundImageLayout = ImageLayout.Zoom;

        // This semi-transparent black layer fills the form and darkens the zoomed background, and
        // every other control is placed on it.
        var overlay = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(110, 0, 0, 0) };
        Controls.Add(overlay);

        var logo = new PictureBox
        {
            Image = LoadEmbeddedImage("WelvoRio.Launcher.Logo.png"),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Location = new Point(465, 30),
            Size = new Size(440, 180)
        };
        overlay.Controls.Add(logo);

        var panel = new Panel
        {
            BackColor = Color.FromArgb(225, 12, 16, 22),
            Location = new Point(455, 235),
            Size = new Size(455, 285),
            BorderStyle = BorderStyle.FixedSingle
        };
        overlay.Controls.Add(panel);

        var title = new Label
        {
            Text = "ATUALIZADOR OFICIAL",
            Font = new Font("Segoe UI Semibold", 16F, FontStyle.Bold),
            ForeColor = Color.FromArgb(236, 188, 72),
            Location = new Point(24, 22),
            AutoSize = true
        };
        panel.Controls.Add(title);

        status.Text = "Verificando os arquivos...";
        status.Font = new Font("Segoe UI", 10F);
        status.ForeColor = Color.Gainsboro;
        status.Location = new Point(25, 67);
        status.Size = new Size(400, 25);
        panel.Controls.Add(status);

        version.Text = "";
        version.Font = new Font("Segoe UI", 9F);
        version.ForeColor = Color.FromArgb(160, 170, 180);
        version.Location = new Point(25, 92);
        version.Size = new Size(400, 22);
        panel.Controls.Add(version);

        progress.Location = new Point(25, 121);
        progress.Size = new Size(402, 18);
        progress.Style = ProgressBarStyle.Marquee;
        progress.MarqueeAnimationSpeed = 25;
        panel.Controls.Add(progress);

        play.Text = "JOGAR AGORA";
        play.Enabled = false;
        play.Location = new Point(25, 158);
        play.Size = new Size(402, 48);
        play.FlatStyle = FlatStyle.Flat;
        play.FlatAppearance.BorderColor = Color.FromArgb(231, 175, 55);
        play.BackColor = Color.FromArgb(154, 37, 28);
        play.ForeColor = Color.White;
        play.Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold);
        play.Click += (_, _) => StartClient();
        panel.Controls.Add(play);

        repair.Text = "Verificar novamente";
        repair.Location = new Point(25, 222);
        repair.Size = new Size(195, 35);
        repair.FlatStyle = FlatStyle.Flat;
        repair.FlatAppearance.BorderColor = Color.FromArgb(80, 88, 98);
        repair.BackColor = Color.FromArgb(28, 34, 42);
        repair.ForeColor = Color.Gainsboro;
        // Exceptions raised while updating are caught inside UpdateClientAsync, so this async
        // handler does not pass them to the message loop.
        repair.Click += async (_, _) => await UpdateClientAsync(forceRepair: true);
        panel.Controls.Add(repair);

        website.Text = "Abrir site";
        website.Location = new Point(232, 222);
        website.Size = new Size(195, 35);
        website.FlatStyle = FlatStyle.Flat;
        website.FlatAppearance.BorderColor = Color.FromArgb(80, 88, 98);
        website.BackColor = Color.FromArgb(28, 34, 42);
        website.ForeColor = Color.Gainsboro;
        website.Click += (_, _) => Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
        panel.Controls.Add(website);

        // The check starts only once the window is visible, so the marquee and status text show
        // while it runs.
        Shown += async (_, _) => await UpdateClientAsync(false);
        // The shared HttpClient lives as long as the form and is disposed only when it closes.
        FormClosed += (_, _) => http.Dispose();
    }

    static Image LoadEmbeddedImage(string name)
    {
        // GDI+ reads the bitmap from its stream for as long as the bitmap lives, so it stays open.
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("Recurso visual ausente: " + name);
        return new Bitmap(stream);
    }

    async Task UpdateClientAsync(bool forceRepair)
    {
        // Re-entrancy guard: a run that is already in progress turns away any new request.
        if (busy) return;
        busy = true;
        play.Enabled = false;
        repair.Enabled = false;
        progress.Style = ProgressBarStyle.Marquee;
        try
        {
            status.Text = "Consultando a versão mais recente...";
            // A response of JSON null deserializes to null and becomes an error shown in the catch
            // block.
            var manifest = await http.GetFromJsonAsync<LauncherManifest>(ManifestUrl)
                ?? throw new InvalidOperationException("Manifesto de atualização vazio.");
            version.Text = "Versão disponível: " + manifest.Version;
            var root = Path.Combine(AppContext.BaseDirectory, "client");
            Directory.CreateDirectory(root);
            var pending = new List<LauncherFile>();
            foreach (var file in manifest.Files)
            {
                // An entry whose path escapes the client folder throws here, which stops the run
                // before anything is downloaded.
                var path = SafePath(root, file.Path);
                // The short-circuit skips hashing on a forced repair or when the file is missing,
                // so only existing files are hashed.
                if (forceRepair || !File.Exists(path) || !HashMatches(path, file.Sha256)) pending.Add(file);
            }
            progress.Style = ProgressBarStyle.Blocks;
            progress.Minimum = 0;
            // The floor of 1 keeps Maximum valid when nothing is pending, so setting Value to
            // Maximum later still fills the bar.
            progress.Maximum = Math.Max(1, pending.Count);
            progress.Value = 0;
            for (var i = 0; i < pending.Count; i++)
            {
                var file = pending[i];
                status.Text = $"Atualizando {i + 1} de {pending.Count}: {file.Path}";
                var target = SafePath(root, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Downloading to a sibling ".download" file means a failed transfer never
                // overwrites the current file.
                var temp = target + ".download";
                // Each segment is escaped separately so the slashes stay as separators; "data/my
                // file.dat" becomes "data/my%20file.dat" after one slash on the base URL.
                var url = manifest.BaseUrl.TrimEnd('/') + "/" + string.Join('/', file.Path.Split('/').Select(Uri.EscapeDataString));
                using (var input = await http.GetStreamAsync(url))
                using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    await input.CopyToAsync(output);
                // On a mismatch the temporary file is removed and the run stops: files already
                // moved stay, and later files are not tried.
                if (!HashMatches(temp, file.Sha256))
                {
                    File.Delete(temp);
                    throw new IOException("Falha na verificação de " + file.Path);
                }
                File.Move(temp, target, true);
                progress.Value = i + 1;
            }
            // This is written only after every queued file has downloaded and verified.
            File.WriteAllText(Path.Combine(root, "launcher-version.txt"), manifest.Version);
            status.Text = pending.Count == 0 ? "Seu client já está atualizado." : "Atualização concluída com sucesso.";
            progress.Value = progress.Maximum;
            // Play is enabled only by the executable being present, whatever the manifest lists.
            play.Enabled = File.Exists(Path.Combine(root, "WelvoRio-OpenGL.exe"));
        }
        catch (Exception ex)
        {
            status.Text = "Não foi possível atualizar.";
            MessageBox.Show("O launcher não conseguiu concluir a atualização.\n\n" + ex.Message,
                "WelvoRio 8.0", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The path is rebuilt here because the failure may have happened before root was set.
            play.Enabled = File.Exists(Path.Combine(AppContext.BaseDirectory, "client", "WelvoRio-OpenGL.exe"));
        }
        finally
        {
            // The repair button becomes usable again even after a failure, and play keeps whatever
            // state was set above.
            busy = false;
            repair.Enabled = true;
        }
    }

    /// <summary>
    /// Turns forward slashes into the platform separator, resolves the full path and rejects
    /// anything outside root. The trailing separator stops a sibling such as "client2" from
    /// passing, and "../x" resolves outside the folder and throws.
    /// </summary>
    static string SafePath(string root, string relative)
    {
        var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var safeRoot = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        if (!path.StartsWith(safeRoot, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Caminho inválido no manifesto.");
        return path;
    }

    static bool HashMatches(string path, string expected)
    {
        using var stream = File.OpenRead(path);
        // ToHexString returns uppercase hex, so the comparison ignores case to accept lowercase
        // manifest hashes.
        var hash = Convert.ToHexString(SHA256.HashData(stream));
        return hash.Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    void StartClient()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "client", "WelvoRio-OpenGL.exe");
        if (!File.Exists(exe))
        {
            MessageBox.Show("Client não encontrado. Use Verificar novamente.");
            return;
        }
        // Runs the client with its own folder as the working directory, then closes the launcher.
        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe)!, UseShellExecute = true });
        Close();
    }
}
