// Stands in for MahApps.Metro, which the package registry here does not serve: its message dialog is WPF's
// modal MessageBox owned by the window, with OK, or OK and Cancel, as its buttons.
using System.Threading.Tasks;
using System.Windows;

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative
    }

    public enum MessageDialogResult
    {
        Negative,
        Affirmative
    }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; }
        public string NegativeButtonText { get; set; }
    }

    public static class DialogManager
    {
        public static Task<MessageDialogResult> ShowMessageAsync(MetroWindow window, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            var buttons = style == MessageDialogStyle.Affirmative ? MessageBoxButton.OK : MessageBoxButton.OKCancel;
            // Settings are ignored in this stub, so the buttons read OK and Cancel whatever
            // AffirmativeButtonText and NegativeButtonText say, unlike MahApps. This call also
            // blocks until the box closes.
            var clicked = MessageBox.Show(window, message, title, buttons);
            return Task.FromResult(clicked == MessageBoxResult.OK ? MessageDialogResult.Affirmative : MessageDialogResult.Negative);
        }
    }
}
