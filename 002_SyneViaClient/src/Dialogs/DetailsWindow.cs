/*
 * Shows the details of a file or folder in two stages. The constructor fills the header from the
 * listing's FileItem. Once the window is loaded, LoadAsync fetches the full details and appends
 * cards to SectionsPanel in this order: General, Origin for files only, each section sent by the
 * server, Location when both coordinates exist, and last the thumbnail. Card, Row and AddSection
 * share one layout: a title, then rows with a 190-pixel label column and a value column that fills
 * the rest. Links open in the default browser only for http and https addresses.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using SyneVia.Client.Api;
using SyneVia.Client.Services;

namespace SyneVia.Client.Dialogs
{
    public partial class DetailsWindow : Window
    {
        /// <summary>
        /// Session whose Api and Thumbnails this window uses, and which is passed to the Explorer
        /// helper.
        /// </summary>
        private readonly ClientSession _session;
        /// <summary>
        /// The listed item; its Path keys the details request, and its IsDirectory and HasThumbnail
        /// flags decide what is fetched.
        /// </summary>
        private readonly FileItem _item;

        public DetailsWindow(ClientSession session, FileItem item)
        {
            InitializeComponent();
            _session = session;
            _item = item;
            Title = "Detalles de " + item.Name;

            NameText.Text = item.Name;
            IconGlyph.Text = Ui.CategoryGlyph(item.Category, item.IsDirectory);
            IconGlyph.Foreground = Ui.CategoryBrush(item.Category, item.IsDirectory);
            SummaryText.Text = item.IsDirectory
                ? "Carpeta"
                : $"{Ui.CategoryLabel(item.Category)} · {Ui.FormatBytes(item.Size)}";

            // Disponible con cualquier rol (solo guarda una copia para ti en esta PC), carpetas
            // fuera: no tendrían «carpeta» útil que mostrar.
            ShowInFolderButton.Visibility = item.IsDirectory ? Visibility.Collapsed : Visibility.Visible;
            ShowInFolderButton.ToolTip = "Baja una copia a esta PC y la muestra en el Explorador";

            // Details are fetched after Loaded, so the window first appears with its loading text,
            // which LoadAsync then replaces.
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            FileDetails details;
            try
            {
                details = await IrisEndpoints.DetailsAsync(_session.Api, _item.Path);
            }
            catch (Exception ex)
            {
                // On failure the loading text becomes the error, and no card or thumbnail is
                // added.
                LoadingText.Text = "No se pudieron leer los detalles: " + Ui.Describe(ex);
                return;
            }
            LoadingText.Visibility = Visibility.Collapsed;

            AddSection("General", General(details));

            // Folders get no Origin card at all, not even the note for an unknown origin.
            if (!details.Item.IsDirectory)
                AddOrigin(details.Origin);

            foreach (var section in details.Sections)
                AddSection(section.Title, section.Entries.Select(entry => (entry.Label, entry.Value)));

            // The location card needs both coordinates; a latitude without a longitude shows
            // nothing.
            if (details.Latitude is { } latitude && details.Longitude is { } longitude)
                AddLocation(latitude, longitude);

            await LoadThumbnailAsync();
        }

        /// <summary>Lo que ya se sabía del archivo sin abrirlo, del propio listado.</summary>
        private static IEnumerable<(string Label, string Value)> General(FileDetails details)
        {
            var item = details.Item;
            yield return ("Nombre", item.Name);
            if (!item.IsDirectory)
            {
                yield return ("Tipo", $"{Ui.CategoryLabel(item.Category)} ({item.Mime})");
                yield return ("Tamaño", $"{Ui.FormatBytes(item.Size)} ({item.Size:N0} bytes)");
            }
            // The folder is everything before the last slash. 'Fotos/2023/a.jpg' gives
            // 'Fotos/2023', shown as 'Inicio › Fotos › 2023'. 'a.jpg' has no slash (-1), and
            // '/a.jpg' has its slash at index 0, which is not above 0, so both show 'Inicio'.
            var slash = item.Path.LastIndexOf('/');
            var folder = slash > 0 ? item.Path[..slash] : string.Empty;
            yield return ("Ubicación en IRIS", folder.Length == 0 ? "Inicio" : "Inicio › " + folder.Replace("/", " › "));
            yield return ("Modificado", LongDate(Ui.AsOffset(item.ModifiedAt)));
            if (details.AddedAt is { } addedAt)
                yield return ("Agregado a IRIS", LongDate(Ui.AsOffset(addedAt)));
            if (!string.IsNullOrWhiteSpace(item.Sha256))
                yield return ("Huella SHA-256", item.Sha256);
        }

        /// <summary>De dónde vino el archivo: el dato que un equipo no sabría decir sin meterse al disco.</summary>
        private void AddOrigin(FileOrigin origin)
        {
            // A null origin still gets a card, holding an explanatory note instead of rows.
            if (origin is null)
            {
                var unknown = Card("Origen");
                ((StackPanel)unknown.Child).Children.Add(new TextBlock
                {
                    Text = "IRIS no tiene registrado de dónde vino este archivo: se subió antes de "
                        + "que IRIS guardara el origen, o se copió directamente a la carpeta de almacenamiento.",
                    Style = (Style)FindResource("MutedText"),
                    TextWrapping = TextWrapping.Wrap,
                });
                SectionsPanel.Children.Add(unknown);
                return;
            }

            // The source row always comes first; the device row is labeled 'Equipo' for web
            // uploads and 'Dispositivo' for every other source.
            var rows = new List<(string Label, string Value)> { ("Subido desde", SourceLabel(origin.Source)) };
            if (!string.IsNullOrWhiteSpace(origin.Device))
                rows.Add((origin.Source == "web" ? "Equipo" : "Dispositivo", origin.Device));
            if (!string.IsNullOrWhiteSpace(origin.App))
                rows.Add(("Programa", origin.App));
            if (!string.IsNullOrWhiteSpace(origin.OriginalPath))
                rows.Add((origin.Source == "copy" ? "Copiado de" : "Ruta original", origin.OriginalPath));
            if (origin.OriginalModifiedAt is { } fechaOriginal)
                rows.Add(("Fecha original del archivo", LongDate(Ui.AsOffset(fechaOriginal))));
            if (!string.IsNullOrWhiteSpace(origin.Address))
                rows.Add(("Dirección IP", origin.Address));

            // AddSection returns the card's inner StackPanel, so the link rows below land in the
            // same card as the table.
            var section = AddSection("Origen", rows);

            // Los enlaces van debajo de la tabla, como vínculos de verdad.
            if (IsWebAddress(origin.DownloadUrl))
                AddLinkRow(section, "Descargado de", origin.DownloadUrl);
            // The referrer is skipped when it equals the download address, so the same link is not
            // listed twice.
            if (IsWebAddress(origin.ReferrerUrl) && origin.ReferrerUrl != origin.DownloadUrl)
                AddLinkRow(section, "Desde la página", origin.ReferrerUrl);
        }

        /// <summary>Ubicación + mapa abierto en el navegador.</summary>
        private void AddLocation(double latitude, double longitude)
        {
            // Invariant culture keeps a dot as the decimal separator on every locale, and
            // '0.######' drops trailing zeros, so 40.416800 prints as 40.4168.
            var coordinates = string.Create(CultureInfo.InvariantCulture, $"{latitude:0.######}, {longitude:0.######}");
            var section = AddSection("Ubicación", new[] { ("Coordenadas", coordinates) });
            // The map URL is also built with invariant culture, so a comma locale cannot break the
            // query; in the map fragment, 17 is the zoom, followed by latitude and longitude.
            var mapUrl = string.Create(CultureInfo.InvariantCulture, $"https://www.openstreetmap.org/?mlat={latitude}&mlon={longitude}#map=17/{latitude}/{longitude}");
            AddLinkRow(section, "Mapa", mapUrl, "Ver en el mapa");
        }

        private StackPanel AddSection(string title, IEnumerable<(string Label, string Value)> rows)
        {
            var card = Card(title);
            // The null-forgiving cast relies on Card always setting a StackPanel as the border's
            // child.
            var stack = (StackPanel)card.Child!;
            foreach (var (label, value) in rows)
                stack.Children.Add(Row(label, SelectableText(value)));
            SectionsPanel.Children.Add(card);
            return stack;
        }

        private void AddLinkRow(StackPanel section, string label, string url, string? text = null)
        {
            // new Uri throws on a malformed address; the callers pass only addresses that passed
            // IsWebAddress or were built in AddLocation.
            var link = new Hyperlink(new Run(text ?? url)) { NavigateUri = new Uri(url) };
            // A Hyperlink outside a navigation host does not follow NavigateUri by itself, so the
            // event opens the address and is marked handled.
            link.RequestNavigate += (_, e) => { OpenUrl(e.Uri.AbsoluteUri); e.Handled = true; };
            var value = new TextBlock(link)
            {
                TextWrapping = TextWrapping.Wrap,
                ToolTip = url,
                Foreground = (Brush)FindResource("AccentSecondaryBrush"),
            };
            section.Children.Add(Row(label, value));
        }

        private Border Card(string title)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = title,
                Style = (Style)FindResource("SectionTitleText"),
                Margin = new Thickness(0, 0, 0, 8),
            });
            return new Border
            {
                Style = (Style)FindResource("CardBorder"),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 0, 0, 12),
                Child = stack,
            };
        }

        private Grid Row(string label, FrameworkElement value)
        {
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            // The fixed label width keeps values aligned across every card, whatever the label
            // length.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(new TextBlock
            {
                Text = label,
                Style = (Style)FindResource("MutedText"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 12, 0),
            });
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
            return grid;
        }

        /// <summary>Un valor copiable: la IP, el SHA-256 o la ruta original hay que poder coger.</summary>
        private TextBox SelectableText(string value) => new TextBox
        {
            Text = value,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = (Brush)FindResource("TextBrush"),
            Padding = new Thickness(0),
            TextWrapping = TextWrapping.Wrap,
            Cursor = Cursors.IBeam,
            FocusVisualStyle = null,
        };

        private async Task LoadThumbnailAsync()
        {
            // Folders, and items the listing marks as having no thumbnail, skip the request.
            if (_item.IsDirectory || !_item.HasThumbnail)
                return;
            try
            {
                // A null image leaves the icon in place.
                var image = await _session.Thumbnails.GetAsync(_item, 256);
                if (image is null)
                    return;
                // UniformToFill covers the whole frame and crops what overflows rather than
                // leaving bars.
                ThumbnailFrame.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
                ThumbnailFrame.Visibility = Visibility.Visible;
                // The glyph is hidden only once an image is ready, so any failure leaves the icon
                // showing.
                IconGlyph.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // Ventana de detalles, no de errores: sin imagen se queda el icono.
            }
        }

        /// <summary>Origen en palabras que entiende quien mira los detalles.</summary>
        internal static string SourceLabel(string source) => source switch
        {
            "pc" => "PC (IRIS para Windows)",
            "web" => "Navegador web",
            "android" => "Celular (app de Android)",
            "android-backup" => "Copia automática del celular",
            "copy" => "Copia dentro de IRIS",
            _ => source,
        };

        /// <summary>
        /// Converts to the machine's local time zone, then formats in Spanish (Spain) with the
        /// weekday and month spelled out and a 24-hour time.
        /// </summary>
        private static string LongDate(DateTimeOffset value) =>
            value.ToLocalTime().ToString("dddd d 'de' MMMM 'de' yyyy, HH:mm", CultureInfo.GetCultureInfo("es-ES"));

        /// <summary>
        /// Only absolute http or https addresses pass; null, relative paths and other schemes such
        /// as file or mailto give false.
        /// </summary>
        private static bool IsWebAddress(string value) =>
            Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

        private static void OpenUrl(string url)
        {
            // Checked again here so that only web addresses reach the shell, whatever the link was
            // given.
            if (!IsWebAddress(url)) return;
            // UseShellExecute has Windows open the address with the default browser.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { /* sin navegador asociado no se puede abrir: la ventana sigue siendo útil */ }
        }

        private async void ShowInFolder_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the copy is fetched so it cannot start twice, and
            // the finally block re-enables it even if the helper throws.
            ShowInFolderButton.IsEnabled = false;
            try { await FileShell.ShowInExplorerAsync(_session, _item); }
            finally { ShowInFolderButton.IsEnabled = true; }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown runs before the focused control handles the key, so Escape closes the
            // window even from a text box.
            if (e.Key == Key.Escape) Close();
        }
    }
}
