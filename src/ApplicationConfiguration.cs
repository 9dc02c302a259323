#nullable disable

// Initialisation de l'application WinForms (équivalent d'ApplicationConfiguration
// généré par le SDK .NET 8 avec UseWindowsForms)
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Must run before any form is created; WinForms rejects the rendering default once a
        // window exists.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
