namespace DrataLix.UpdateInfoGenerator;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Per-monitor DPI awareness must be set before any window is created.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Runs the generator form as the single window; the message loop ends when it closes.
        Application.Run(new GeneratorForm());
    }
}
