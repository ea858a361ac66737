using System.Windows;
using OneDriveSyncFixer.Core;

namespace OneDriveSyncFixer;

public partial class App : Application
{
    /// <summary>
    /// The one license service of the program. It is created before the main window, whose
    /// constructor reads it before InitializeComponent.
    /// </summary>
    internal static LicenseService Licensing { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Licensing = new LicenseService();
        new MainWindow().Show();
    }
}
