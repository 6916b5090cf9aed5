/*
 * Applies process-wide Windows Forms defaults (visual styles, GDI text rendering, system-aware
 * DPI) before Main creates the form.
 */
namespace WelvoRio.Launcher
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
        }
    }
}
