/*
 * Row model for a person in the share list; Share is null until the file is shared with them,
 * which controls the badge.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyneVia.Client.Api;
using SyneVia.Client.Services;

namespace SyneVia.Client.Dialogs;

/// <summary>Persona a la que se puede compartir, con su avatar, ya sea compartida o no.</summary>
public sealed class SharePersonRow
{
    public required ShareUser User { get; init; }
    public ShareDto? Share { get; set; }
    public string Name => User.Name;
    public string Username => "@" + User.Username;
    public string Initials => Ui.Initials(Name);
    /// <summary>
    /// Uses the profile colour brush when Ui.ProfileColorBrush returns one, then the app's accent
    /// resource, then a fixed colour.
    /// </summary>
    public Brush AvatarFill =>
        Ui.ProfileColorBrush(User.ProfileColor)
        ?? Application.Current?.TryFindResource("AccentGradientBrush") as Brush
        ?? System.Windows.Media.Brushes.SlateBlue;
    /// <summary>
    /// White initials go on a profile colour and dark ones on either fallback fill.
    /// </summary>
    public Brush InitialsBrush =>
        Ui.ProfileColorBrush(User.ProfileColor) is not null ? System.Windows.Media.Brushes.White : Ui.Freeze("#08101F");
    public string Badge => Share is null ? string.Empty : "Ya compartido";
}
