namespace DrataLix.UpdateInfoGenerator;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Per-monitor DPI awareness must be set before any window is created.
#if NET
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Runs the generator form as the single window; the message loop ends when it closes.
        Application.Run(new GeneratorForm());
    }
}
