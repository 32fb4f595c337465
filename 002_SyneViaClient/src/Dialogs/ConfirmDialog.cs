/*
 * Shows a modal question through the static Show method, which is the only way to build one
 * because the constructor is private. Show returns true only when the confirm button set
 * DialogResult. With danger set, the icon and confirm button take the danger brushes and style
 * from resources.
 */
using System.Windows;
using System.Windows.Media;

namespace SyneVia.Client.Dialogs
{
    public partial class ConfirmDialog : Window
    {
        private ConfirmDialog(string title, string message, string confirmText, bool danger)
        {
            InitializeComponent();
            TitleText.Text = title;
            MessageText.Text = message;
            ConfirmButton.Content = confirmText;
            if (danger)
            {
                IconBorder.Background = (Brush)FindResource("DangerSoftBrush");
                IconBorder.BorderBrush = (Brush)FindResource("DangerBrush");
                IconText.Foreground = (Brush)FindResource("DangerBrush");
                IconText.Text = "\uE7BA"; // Error badge
                ConfirmButton.Style = (Style)FindResource("DangerButton");
                // These colors are set after the style because local values take precedence over
                // style setters.
                ConfirmButton.Background = (Brush)FindResource("DangerBrush");
                ConfirmButton.Foreground = Brushes.White;
                ConfirmButton.BorderBrush = Brushes.Transparent;
            }
        }

        public static bool Show(Window owner, string title, string message,
            string confirmText = "Aceptar", bool danger = false)
        {
            var dialog = new ConfirmDialog(title, message, confirmText, danger);
            // Without an owner the dialog is centered on the screen instead of over a parent
            // window.
            if (owner != null) dialog.Owner = owner;
            else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Closing the window without either button gives no true result, and comparing with
            // true turns that into false.
            return dialog.ShowDialog() == true;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
