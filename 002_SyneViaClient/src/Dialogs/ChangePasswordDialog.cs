/*
 * Collects the current password and a new one typed twice, and checks them locally in a fixed
 * order before asking the server for the change. The first failing check writes its message and
 * focuses the box to correct. During the request, the _busy flag and the disabled Save button
 * block a second submission, and the finally block restores the button. Success sets DialogResult
 * to true, which closes the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using SyneVia.Client.Api;
using SyneVia.Client.Services;
using SyneVia.Core.Security;

namespace SyneVia.Client.Dialogs
{
    /// <summary>
    /// Obligatoria tras el primer login: la cuenta llega con la contraseña
    /// inicial, y aquí se elige una propia. Tiene que saber la actual (demuestra que es suya).
    /// La nueva debe ser larga y distinta de la inicial.
    /// </summary>
    public partial class ChangePasswordDialog : Window
    {
        /// <summary>
        /// API client supplied by the caller and used only for the change-password request.
        /// </summary>
        private readonly IrisApi _api;
        /// <summary>
        /// True while a request is in flight; Save_Click returns at once if it is set, so repeated
        /// clicks during the await are ignored.
        /// </summary>
        private bool _busy;

        public ChangePasswordDialog(IrisApi api, UserDto user, string currentPassword = "")
        {
            InitializeComponent();
            _api = api;
            AccountText.Text = $"Cuenta: @{user.Username} · cambio obligatorio en el primer acceso";
            // A password already known from sign-in can be prefilled so the user types only the
            // new one; the default empty string leaves the box blank.
            CurrentPasswordBox.Password = currentPassword;
            Loaded += (_, _) =>
            {
                // Con la actual ya rellenada, el cursor va a la nueva contraseña.
                if (currentPassword.Length > 0) NewPasswordBox.Focus();
                else CurrentPasswordBox.Focus();
            };
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            ErrorText.Text = string.Empty;
            var current = CurrentPasswordBox.Password;
            var next = NewPasswordBox.Password;
            var repeat = RepeatPasswordBox.Password;

            if (current.Length == 0)
            {
                ErrorText.Text = "Escribe la contraseña actual.";
                CurrentPasswordBox.Focus();
                return;
            }
            // The length counts characters, so a nine-character password such as 'abcdefghi' is
            // rejected here.
            if (next.Length < PasswordPolicy.MinLength)
            {
                ErrorText.Text = "La nueva contraseña debe tener al menos 10 caracteres.";
                NewPasswordBox.Focus();
                return;
            }
            if (next != repeat)
            {
                ErrorText.Text = "Las contraseñas nuevas no coinciden.";
                RepeatPasswordBox.Focus();
                return;
            }
            // Ordinal comparison is case-sensitive, so 'Secret12345' and 'secret12345' count as
            // different and pass.
            if (string.Equals(current, next, StringComparison.Ordinal))
            {
                ErrorText.Text = "La nueva contraseña debe ser distinta de la inicial.";
                NewPasswordBox.Focus();
                return;
            }

            _busy = true;
            SaveButton.IsEnabled = false;
            SaveButton.Content = "Guardando…";
            try
            {
                await IrisEndpoints.ChangePasswordAsync(_api, current, next);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ErrorText.Text = Ui.Describe(ex);
                // The current password is selected after a failure so it can be retyped in one go.
                CurrentPasswordBox.SelectAll();
                CurrentPasswordBox.Focus();
            }
            finally
            {
                _busy = false;
                SaveButton.IsEnabled = true;
                SaveButton.Content = "Cambiar contraseña";
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
