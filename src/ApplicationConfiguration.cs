namespace StoneAgeLauncher;

/// <summary>
/// Stands in for the startup class that modern .NET generates and net48 lacks.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
