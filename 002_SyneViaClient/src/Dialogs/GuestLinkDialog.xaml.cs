/*
 * Switches between a form for a new guest link (duration and optional password) and a result panel
 * with QR code, URL and expiry. The link constructor chains to the basic one and goes straight to
 * the result. On a successful create, ShowResult stores the URL that Copy_Click later copies.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using SyneVia.Client.Api;
using SyneVia.Client.Services;

namespace SyneVia.Client.Dialogs;

/// <summary>
/// Crea un enlace para invitados, o muestra uno vigente, junto con su código QR.
/// </summary>
public partial class GuestLinkDialog : Window
{
    private readonly ClientSession _session;
    private readonly string _path;
    /// <summary>
    /// Empty until ShowResult runs; the copy button sits in the result panel, which only becomes
    /// visible after that.
    /// </summary>
    private string _url = string.Empty;

    /// <summary>Crea un enlace para el archivo o la carpeta indicados.</summary>
    public GuestLinkDialog(ClientSession session, string relativePath, string name)
    {
        InitializeComponent();
        _session = session;
        _path = relativePath;
        FileNameText.Text = name;
    }

    /// <summary>Muestra un enlace que ya existía.</summary>
    public GuestLinkDialog(ClientSession session, GuestLink link)
        : this(session, link.Path, link.Name)
    {
        ShowResult(link);
    }

    /// <summary>
    /// Set only after a successful create; stays false when the dialog was opened for an existing
    /// link.
    /// </summary>
    public bool Created { get; private set; }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        // Disabled while the request awaits so a second click cannot start another create; finally
        // re-enables it even after an error.
        CreateButton.IsEnabled = false;
        try
        {
            // Hours come from the selected item's Tag, e.g. the 7-day item has Tag 168; with no
            // selection or an unparsable Tag, 0 is sent.
            var hours = DurationCombo.SelectedItem is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out var h) ? h : 0;
            var link = await _session.Api.CreateGuestLinkAsync(_path, hours, PasswordInput.Password);
            Created = true;
            ShowResult(link);
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException messages are shown inline, and the form stays open
            // for another try.
            ErrorText.Text = ex.Message;
        }
        finally
        {
            CreateButton.IsEnabled = true;
        }
    }

    private void ShowResult(GuestLink link)
    {
        _url = link.Url;
        CreatePanel.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Visible;
        try
        {
            // If QR generation throws, only the image is hidden; the URL text and copy button
            // still work.
            QrImage.Source = QrCodes.Create(_url, pixelsPerModule: 8);
        }
        catch
        {
            QrImage.Visibility = Visibility.Collapsed;
        }

        UrlText.Text = _url;
        // Expiry is converted to local time and written in Spanish as the day, "de", the full
        // month name, then 24-hour time.
        var caducidad = Ui.AsOffset(link.ExpiresAt).ToLocalTime().ToString("d 'de' MMMM, HH:mm", new CultureInfo("es-ES"));
        ResultInfo.Text = (link.HasPassword ? "Protegido con contraseña · " : "")
            + $"Disponible hasta el {caducidad}. Funciona en la red de la casa, mientras el núcleo esté encendido.";
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        Ui.CopyToClipboard(_url);
        UiNotifications.Success("Enlace copiado.");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
