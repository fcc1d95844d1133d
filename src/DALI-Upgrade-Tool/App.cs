/*
 * Applies the application theme at startup by registering a custom accent from a XAML resource and
 * applying it with the theme already detected for the app.
 */
using System;

namespace DALI_Upgrade_Tool
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            MahApps.Metro.ThemeManager.AddAccent("CustomAccent", new Uri("pack://application:,,,/DALI Upgrade Tool;component/CustomAccents/customAccent.xaml"));
            var theme = MahApps.Metro.ThemeManager.DetectAppStyle(System.Windows.Application.Current);
            // Item1 of the detected style is the current theme, so only the accent changes, and
            // this happens before the base startup code runs.
            MahApps.Metro.ThemeManager.ChangeAppStyle(System.Windows.Application.Current, MahApps.Metro.ThemeManager.GetAccent("CustomAccent"), theme.Item1);
            base.OnStartup(e);
        }
    }
}
