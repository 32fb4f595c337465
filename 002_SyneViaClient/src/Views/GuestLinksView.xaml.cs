/*
 * Lists the user's guest links as cards and offers copy, QR and revoke actions for each one.
 * LoadAsync fetches the whole list and rebuilds the panel, both on load and on refresh. CreateCard
 * builds one card with an icon, a summary line and three buttons whose handlers capture that link.
 * Revoking asks for confirmation, calls the server and then reloads the list, whether or not the
 * call succeeded. Expiry turns the expiry time into the short text shown in the summary line.
 */
using SyneVia.Client.Api;
using SyneVia.Client.Dialogs;
using SyneVia.Client.Services;
using System.Windows;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;

namespace SyneVia.Client.Views;

/// <summary>Gestión de los enlaces de invitado: listado, copia, QR y retirada.</summary>
public partial class GuestLinksView
{
    private static readonly System.Globalization.CultureInfo Spanish = new("es-ES");

    private readonly ClientSession _session;

    public GuestLinksView(ClientSession session)
    {
        InitializeComponent();
        _session = session;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var links = (await IrisEndpoints.LinksAsync(_session.Api)).Links;
            // The panel is cleared only after the fetch returns, so a failed request leaves the
            // previous cards on screen.
            LinksPanel.Children.Clear();
            foreach (var link in links)
            {
                LinksPanel.Children.Add(CreateCard(link));
            }
            EmptyPanel.Visibility = links.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            UiNotifications.ReportError("No se pudieron cargar los enlaces.", ex);
        }
    }

    private Border CreateCard(GuestLink link)
    {
        var grid = new Grid();
        // There are three columns: a fixed-size icon, the info block that takes the remaining
        // width, and the action buttons at their natural size.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The icon glyph differs for password-protected links.
        var icon = new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(13),
            Margin = new Thickness(0, 0, 14, 0),
            Background = (System.Windows.Media.Brush)FindResource("AccentSoftBrush"),
            Child = new TextBlock
            {
                Text = link.HasPassword ? "\uE72E" : "\uE71B",
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 17,
                Foreground = (System.Windows.Media.Brush)FindResource("AccentSecondaryBrush"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        grid.Children.Add(icon);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock { Text = link.Name, FontWeight = FontWeights.SemiBold, FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis });
        // The summary joins size, expiry and download count, uses the singular for exactly one
        // download, and appends a note when a password is set.
        info.Children.Add(new TextBlock
        {
            Text = $"{Ui.FormatBytes(link.Size)} · {Expiry(Ui.AsOffset(link.ExpiresAt))} · {(link.Downloads == 1 ? "1 descarga" : $"{link.Downloads} descargas")}" +
                   (link.HasPassword ? " · con contraseña" : string.Empty),
            Style = (Style)FindResource("FaintText"),
            Margin = new Thickness(0, 2, 0, 0)
        });
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var qr = new Button { Content = "Ver QR", Style = (Style)FindResource("SecondaryButton"), Margin = new Thickness(0, 0, 8, 0) };
        // The QR dialog is modal and owned by the window that hosts this view.
        qr.Click += (_, _) => new GuestLinkDialog(_session, link) { Owner = Window.GetWindow(this) }.ShowDialog();
        var copy = new Button { Content = "Copiar", Style = (Style)FindResource("SecondaryButton"), Margin = new Thickness(0, 0, 8, 0) };
        copy.Click += (_, _) =>
        {
            Ui.CopyToClipboard(link.Url);
            UiNotifications.Success("Enlace copiado.");
        };
        var revoke = new Button { Content = "Retirar", Style = (Style)FindResource("DangerButton") };
        revoke.Click += async (_, _) =>
        {
            // Cancelling the confirmation leaves the link untouched and skips the reload.
            if (!ConfirmDialog.Show(Window.GetWindow(this), "¿Retirar el enlace?",
                    $"El enlace de «{link.Name}» dejará de funcionar al instante.", "Retirar", danger: true))
            {
                return;
            }
            try
            {
                await IrisEndpoints.RevokeLinkAsync(_session.Api, link.Id);
            }
            catch (Exception ex)
            {
                UiNotifications.ReportError("No se pudo retirar el enlace.", ex);
            }
            // Reloads even after a failed revoke, so the list reflects what the server currently
            // holds.
            await LoadAsync();
        };
        actions.Children.Add(qr);
        actions.Children.Add(copy);
        actions.Children.Add(revoke);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        return new Border
        {
            Style = (Style)FindResource("CardBorder"),
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 0, 0, 10),
            Child = grid
        };
    }

    private static string Expiry(DateTimeOffset expiresAt)
    {
        // Measured against the current UTC time; a time that is already past or exactly due reads
        // as expired.
        var left = expiresAt - DateTimeOffset.UtcNow;
        if (left <= TimeSpan.Zero)
        {
            return "caducado";
        }
        if (left.TotalHours < 1)
        {
            // Minutes are truncated but never shown as zero: 30 seconds left gives 0.5 minutes,
            // which truncates to 0 and is displayed as 1 min.
            return $"caduca en {Math.Max(1, (int)left.TotalMinutes)} min";
        }
        // Under a day shows whole hours, so 5 h 40 min reads as 5 h; a day or more shows the local
        // date and time instead.
        return left.TotalDays < 1
            ? $"caduca en {(int)left.TotalHours} h"
            : "hasta el " + expiresAt.ToLocalTime().ToString("d MMM, HH:mm", Spanish);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();
}
