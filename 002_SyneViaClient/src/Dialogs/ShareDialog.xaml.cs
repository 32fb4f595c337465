/*
 * Lets the signed-in user share one item, named by a relative path, with other users of the cloud,
 * or stop an existing share of it. LoadAsync fetches the outgoing shares and the user list
 * together, pairs each user with any share of this exact path, and builds the rows. UpdateButtons
 * then offers Share for people without a share and Stop for people with one. Both actions call the
 * API and then rerun LoadAsync, so after a successful change the list and buttons reflect what the
 * server now holds.
 */
using System.Windows;
using System.Windows.Input;
using SyneVia.Client.Api;
using SyneVia.Client.Services;

namespace SyneVia.Client.Dialogs;

public partial class ShareDialog : Window
{
    private readonly ClientSession _session;
    private readonly string _path;
    private readonly string _name;

    public ShareDialog(ClientSession session, string relativePath, string name)
    {
        InitializeComponent();
        _session = session;
        _path = relativePath;
        _name = name;

        TitleText.Text = $"Compartir «{name}»";

        PeopleList.SelectionChanged += (_, _) => UpdateButtons();
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>Everyone on this cloud, and with whom this item is already shared.</summary>
    private async Task LoadAsync()
    {
        try
        {
            // Both requests are started before either is awaited, so they run at the same time.
            var sharesTask = IrisEndpoints.SharesAsync(_session.Api);
            var usersTask = IrisEndpoints.ShareUsersAsync(_session.Api);
            var shares = await sharesTask;
            var users = await usersTask;

            // Paths are compared without leading or trailing slashes and ignoring case, so
            // "/Docs/a.txt" matches "docs/a.txt"; if one recipient has several shares of it, only
            // the first is kept.
            var existing = shares.Outgoing
                .Where(share => string.Equals(share.Path?.Trim('/'), _path.Trim('/'), StringComparison.OrdinalIgnoreCase))
                .GroupBy(share => share.Recipient.Id)
                .ToDictionary(group => group.Key, group => group.First());

            var rows = users.Users
                .Select(user => new SharePersonRow { User = user, Share = existing.GetValueOrDefault(user.Id) })
                .ToList();

            // The rows are new objects on every load, so the selection is carried over by user id;
            // otherwise a refresh after sharing would drop it.
            var previous = (PeopleList.SelectedItem as SharePersonRow)?.User.Id;
            PeopleList.ItemsSource = rows;
            if (previous is { } id)
                PeopleList.SelectedItem = rows.FirstOrDefault(r => r.User.Id == id);

            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = existing.Count switch
            {
                0 => string.Empty,
                1 => "Compartido con 1 persona.",
                _ => $"Compartido con {existing.Count} personas.",
            };
        }
        catch (Exception ex)
        {
            StatusText.Text = $"No se pudo leer con quién compartes: {Ui.Describe(ex)}";
        }
        UpdateButtons();
    }

    private SharePersonRow? Selected => PeopleList.SelectedItem as SharePersonRow;

    private void UpdateButtons()
    {
        var row = Selected;
        ShareButton.IsEnabled = row is not null && row.Share is null;
        StopButton.Visibility = row?.Share is not null ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Share_Click(object sender, RoutedEventArgs e)
    {
        var row = Selected;
        // Checked again here because the double-click handler calls this method directly rather
        // than through the enabled button.
        if (row is null || row.Share is not null)
            return;

        try
        {
            // Disabled while the request runs so a second click cannot send it twice; LoadAsync or
            // the catch block turn it back on through UpdateButtons.
            ShareButton.IsEnabled = false;
            await IrisEndpoints.ShareAsync(_session.Api, _path, row.User.Username);
            UiNotifications.Success($"Compartiste «{_name}» con {row.Name}.");
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = Ui.Describe(ex);
            UpdateButtons();
        }
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        var share = Selected?.Share;
        if (share is null)
            return;

        try
        {
            StopButton.IsEnabled = false;
            await IrisEndpoints.RemoveShareAsync(_session.Api, share.Id);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = Ui.Describe(ex);
        }
        finally
        {
            // Turned back on after success as well; whether the button is shown at all is left to
            // UpdateButtons.
            StopButton.IsEnabled = true;
        }
    }

    private void PeopleList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var row = Selected;
        if (row is not null && row.Share is null && ShareButton.IsEnabled)
            Share_Click(sender, e);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
