namespace MzansiCall;

/// <summary>
/// What the .NET 6+ generator writes for a default Windows Forms project; net48 has no generator.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
