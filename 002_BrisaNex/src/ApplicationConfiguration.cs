namespace BrisaNex;

/// <summary>
/// net48 has no source generator for this class; it applies the same defaults the generated one does.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
