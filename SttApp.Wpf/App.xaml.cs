/*
 * At startup, the saved settings are loaded and the replacements window opens.
 */
using System.Windows;
using SttApp.Core;

namespace SttApp.Wpf;

public partial class App : Application
{
    private void OnStartup(object sender, StartupEventArgs e) =>
        new ReplacementsWindow(AppSettings.Load()).Show();
}
