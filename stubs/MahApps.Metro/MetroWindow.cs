// Stands in for MahApps.Metro, which the package registry here does not serve: the Metro window is a plain WPF Window.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// Empty, unlike MahApps' MetroWindow, which draws its own title bar.
    /// </summary>
    public class MetroWindow : Window
    {
    }
}
