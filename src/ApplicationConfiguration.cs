using System.Windows.Forms;

/// <summary>
/// Initialises Windows Forms application settings before any forms are created.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Throws once the first window exists, so it must run before any form is created.
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
