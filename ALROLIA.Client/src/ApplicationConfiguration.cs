namespace ALROLIA.Client;

/// <summary>
/// What the .NET 6+ SDK generates for WinForms apps; on net48 it is written out here.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
