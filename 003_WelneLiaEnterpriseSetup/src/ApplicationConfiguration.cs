using System.Windows.Forms;

namespace WelneLia.Enterprise.Setup;

/// <summary>
/// Stand-in for the ApplicationConfiguration class that the .NET Windows Forms source generator
/// emits. net48 has no generator, so this applies the parts of its defaults that exist there.
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>Enables visual styles and makes controls default to GDI text rendering.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
