/*
 * Runs the installer form with its data and desktop folders redirected to a fresh temporary home,
 * then checks what lands there. Each test builds a form from an installer type, clicks its install
 * button through Ui.Run and collects the texts of any message boxes. The installer type is either
 * the built installer with its real payload, or one compiled here from the installer's source with
 * a chosen embedded payload or none. Dispose kills any process whose command line mentions this
 * test's home, such as a launcher started by an install.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO.Compression;
using Microsoft.CSharp;
using Xunit;

namespace WelvoRio.Tests;

/// <summary>
/// Runs the installer's window with the XDG data and desktop folders in a fresh folder, so the
/// install folder and the desktop lie under it; other payloads come from the installer's own source compiled with them.
/// </summary>
public sealed class InstallerTests : IDisposable
{
    readonly string home = Path.Combine(Path.GetTempPath(), "welvorio-home-" + Guid.NewGuid());

    public InstallerTests()
    {
        // Mono keeps HOME from its first read, but reads these two on every call.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "share"));
        // CreateDirectory's result gives the full path, and the desktop folder must exist before
        // the installer writes the shortcut into it.
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Directory.CreateDirectory(Path.Combine(home, "Desktop")).FullName);
    }

    public void Dispose()
    {
        // Only processes started from under this test's home match, so other processes on the
        // machine are left running.
        foreach (var process in Process.GetProcesses().Where(p => CommandLine(p).Contains(home))) process.Kill();
    }

    static string CommandLine(Process process)
    {
        // A read that fails with IOException counts as an empty command line, so that process is
        // not matched.
        try { return File.ReadAllText("/proc/" + process.Id + "/cmdline"); } catch (IOException) { return ""; }
    }

    string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelvoRio");

    /// <summary>Clicks INSTALAR and waits until the form closes or the button is enabled again.</summary>
    static (Form Form, List<string> Messages) Install(Type installer)
    {
        // Taking a Type lets one helper drive both the built installer and the freshly compiled
        // ones.
        var form = (Form)Activator.CreateInstance(installer);
        var button = Ui.Field<Button>(form, "installButton");
        var messages = Ui.Run(form, () => button.Enabled, button.PerformClick);
        return (form, messages);
    }

    static Type Compile(byte[]? payload)
    {
        // A new folder per compile keeps each test's assembly and payload file apart; the dll is
        // named after that folder.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvorio-installer-" + Guid.NewGuid())).FullName;
        var options = new CompilerParameters(new[] { "System.dll", "System.Core.dll", "System.Drawing.dll", "System.Windows.Forms.dll",
            "System.IO.Compression.dll", "System.IO.Compression.FileSystem.dll", "Microsoft.CSharp.dll", "Microsoft.VisualBasic.dll" },
            Path.Combine(dir, Path.GetFileName(dir) + ".dll"));
        // With a null payload no resource is embedded, which the missing-payload test relies on.
        if (payload != null)
        {
            File.WriteAllBytes(Path.Combine(dir, "WelvoRio.Payload"), payload);
            // CodeDom names the resource after the file, so the installer finds it as
            // WelvoRio.Payload.
            options.EmbeddedResources.Add(Path.Combine(dir, "WelvoRio.Payload"));
        }
        var sources = Path.Combine(AppContext.BaseDirectory, "sources");
        var result = new CSharpCodeProvider().CompileAssemblyFromFile(options,
            Path.Combine(sources, "InstallerForm.cs"), Path.Combine(sources, "WScriptShell.cs"));
        // CodeDom's Errors collection also holds warnings, so a warning fails here too.
        Assert.Empty(result.Errors);
        return result.CompiledAssembly.GetType("InstallerForm");
    }

    [Fact]
    public void InstallExtractsTheLauncherWritesTheShortcutAndStartsIt()
    {
        // The assembly-qualified name loads the built installer with its real embedded payload.
        var (form, messages) = Install(Type.GetType("InstallerForm, WelvoRio-Installer")!);

        Assert.Empty(messages);
        Assert.True(form.IsDisposed);
        var launcher = Path.Combine(InstallDir, "WelvoRio-Launcher.exe");
        Assert.True(File.Exists(launcher));
        Assert.True(File.Exists(launcher + ".config"));
        // The shortcut stub writes a 76-byte header (4+16+4+32+4+4+12) and then strings each
        // preceded by a 2-byte length. Every string therefore starts at an even offset, and
        // reading the whole file as UTF-16 keeps their text intact.
        var shortcut = File.ReadAllText(Path.Combine(home, "Desktop", "WelvoRio 8.0.lnk"), System.Text.Encoding.Unicode);
        Assert.Contains(launcher, shortcut);
        Assert.Contains("WelvoRio 8.0 - Launcher oficial", shortcut);
        // The launcher starts asynchronously; Eventually polls for about ten seconds.
        Assert.True(Ui.Eventually(() => Process.GetProcesses().Any(p => CommandLine(p).Contains(launcher))));
    }

    [Fact]
    public void EntryEscapingTheInstallFolderIsRefused()
    {
        using var zip = new MemoryStream();
        // A naive extraction would place this entry beside the install folder rather than inside
        // it.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("../evil.txt").Open())) writer.Write("evil");

        var (form, messages) = Install(Compile(zip.ToArray()));

        Assert.Equal("Falha na instalacao: Caminho invalido no pacote.", Ui.Field<Label>(form, "status").Text);
        Assert.Contains(messages, m => m.Contains("Caminho invalido no pacote."));
        Assert.False(File.Exists(Path.Combine(InstallDir, "..", "evil.txt")));
    }

    [Fact]
    public void MissingPayloadIsRefused()
    {
        // No embedded payload is the case under test.
        var (form, messages) = Install(Compile(null));

        Assert.Equal("Falha na instalacao: Pacote interno nao encontrado.", Ui.Field<Label>(form, "status").Text);
        Assert.Contains(messages, m => m.Contains("Pacote interno nao encontrado."));
    }
}
