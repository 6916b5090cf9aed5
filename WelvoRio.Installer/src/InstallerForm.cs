/*
 * Shows a small dialog whose button runs the install on demand. InstallAsync drives the sequence:
 * it disables the button, unpacks the embedded archive on a worker thread, then back on the UI
 * thread writes the desktop shortcut, starts the launcher and closes the form. Any exception along
 * that path restores the controls so the button can be pressed again.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class InstallerForm : Form {
    /// <summary>
    /// These three controls are built in the constructor and later toggled by InstallAsync to
    /// reflect progress or failure.
    /// </summary>
    private readonly Label status;
    private readonly ProgressBar progress;
    private readonly Button installButton;

    public InstallerForm() {
        Text = "Instalar WelvoRio 8.0";
        ClientSize = new Size(500, 210);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(31, 35, 40);
        ForeColor = Color.White;

        Label title = new Label {
            Text = "WELVORIO 8.0",
            Font = new Font("Segoe UI", 22F, FontStyle.Bold),
            ForeColor = Color.FromArgb(235, 177, 63),
            AutoSize = true,
            Location = new Point(28, 22)
        };

        Label subtitle = new Label {
            Text = "Client oficial com atualizacao automatica",
            Font = new Font("Segoe UI", 10F),
            AutoSize = true,
            Location = new Point(31, 70)
        };

        status = new Label {
            Text = "Clique em Instalar para continuar.",
            AutoSize = false,
            Size = new Size(440, 24),
            Location = new Point(31, 105)
        };

        progress = new ProgressBar {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 25,
            Visible = false,
            Size = new Size(440, 18),
            Location = new Point(31, 132)
        };

        installButton = new Button {
            Text = "INSTALAR",
            Size = new Size(120, 34),
            Location = new Point(351, 163),
            BackColor = Color.FromArgb(143, 29, 22),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        installButton.FlatAppearance.BorderColor = Color.FromArgb(235, 177, 63);
        // Awaiting inside the handler returns control to the message loop during extraction, so
        // the marquee keeps animating.
        installButton.Click += async (s, e) => await InstallAsync();

        Controls.AddRange(new Control[] { title, subtitle, status, progress, installButton });
    }

    private async Task InstallAsync() {
        // Disabled first so a second click cannot start a parallel install; only the catch block
        // re-enables it.
        installButton.Enabled = false;
        progress.Visible = true;
        status.Text = "Instalando o client oficial...";

        try {
            string installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WelvoRio");

            // Extraction runs on the thread pool; the await resumes on the UI thread, so the
            // control updates and the COM shortcut call below run there.
            await Task.Run(() => ExtractPayload(installDir));
            CreateShortcut(installDir);

            status.Text = "Instalacao concluida. Abrindo o WelvoRio...";
            progress.Visible = false;
            ProcessStartInfo launch = new ProcessStartInfo();
            launch.FileName = Path.Combine(installDir, "WelvoRio-Launcher.exe");
            launch.WorkingDirectory = installDir;
            launch.UseShellExecute = true;
            Process.Start(launch);
            // The short pause leaves the success text visible before closing the main form, which
            // ends Application.Run.
            await Task.Delay(700);
            Close();
        } catch (Exception ex) {
            progress.Visible = false;
            installButton.Enabled = true;
            status.Text = "Falha na instalacao: " + ex.Message;
            MessageBox.Show(this, ex.Message, "WelvoRio - Falha na instalacao", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static void ExtractPayload(string installDir) {
        Directory.CreateDirectory(installDir);
        // A fresh Guid in the name keeps concurrent runs or leftover files from colliding.
        string tempZip = Path.Combine(Path.GetTempPath(), "WelvoRio-payload-" + Guid.NewGuid() + ".zip");

        try {
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("WelvoRio.Payload")) {
                if (resource == null) throw new InvalidOperationException("Pacote interno nao encontrado.");
                // The resource is copied to disk because ZipFile.OpenRead takes a file path.
                using (FileStream output = File.Create(tempZip)) resource.CopyTo(output);
            }

            using (ZipArchive archive = ZipFile.OpenRead(tempZip)) {
                // The trailing separator makes the prefix check exact: a sibling folder such as
                // "WelvoRio2" would otherwise pass.
                string root = Path.GetFullPath(installDir) + Path.DirectorySeparatorChar;
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    // GetFullPath resolves ".." segments, so an entry like "..\x.dll" becomes a
                    // path outside root and fails the check below.
                    string target = Path.GetFullPath(Path.Combine(installDir, entry.FullName));
                    // Ordinal, case-insensitive comparison matches how Windows treats path
                    // letters.
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Caminho invalido no pacote.");
                    // An empty Name means the entry's full name ends in a separator, so it only
                    // denotes a directory.
                    if (string.IsNullOrEmpty(entry.Name)) {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    // Parent folders are created here because an archive need not contain separate
                    // directory entries.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Overwrite is on so an earlier install is replaced rather than causing an
                    // error.
                    entry.ExtractToFile(target, true);
                }
            }
        } finally {
            // Runs on success and failure, removing the temp copy; files already extracted stay in
            // place.
            if (File.Exists(tempZip)) File.Delete(tempZip);
        }
    }

    private static void CreateShortcut(string installDir) {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string shortcutPath = Path.Combine(desktop, "WelvoRio 8.0.lnk");
        // The shell object is created late-bound from its ProgID, and dynamic dispatch reaches its
        // members without an interop assembly.
        dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        dynamic link = shell.CreateShortcut(shortcutPath);
        link.TargetPath = Path.Combine(installDir, "WelvoRio-Launcher.exe");
        link.WorkingDirectory = installDir;
        link.Description = "WelvoRio 8.0 - Launcher oficial";
        // The ",0" suffix selects the first icon resource in the executable.
        link.IconLocation = Path.Combine(installDir, "WelvoRio-Launcher.exe") + ",0";
        link.Save();
        // Releasing both COM objects frees them now instead of waiting for finalization; a stand-in
        // that is not COM has nothing to release.
        if (Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
        if (Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
    }

    /// <summary>
    /// The single-threaded apartment is needed by Windows Forms and by the COM shell object used in
    /// CreateShortcut.
    /// </summary>
    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new InstallerForm());
    }
}
