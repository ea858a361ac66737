using System.Windows;

namespace OneDriveSyncFixer;

/// <summary>
/// The message box the windows use for errors, warnings and Yes/No confirmations, always owned by
/// the window that asks.
/// </summary>
internal static class AppDialog
{
    public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton buttons, MessageBoxImage image) =>
        MessageBox.Show(owner, text, caption, buttons, image);
}
