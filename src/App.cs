/*
 * Opens the desktop interface by creating and showing the main window once the application's
 * standard startup handling has run.
 */
using System.Windows;
using ToneBurst.UI;

namespace ToneBurst;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow();
        window.Show();
    }
}
