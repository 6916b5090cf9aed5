/*
 * Applies process-wide Windows Forms defaults (visual styles, GDI text rendering) before Main
 * creates the form.
 */
namespace WelvoRio.Launcher
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
