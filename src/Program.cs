namespace LorreTor;

internal static class Program
{
    /// <summary>"--tray" starts the companion hidden in the tray, with the API and F10 running.</summary>
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm(args.Contains("--tray")));
    }
}
