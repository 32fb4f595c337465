/*
 * Opens a library item: unshared audio plays in the main window's player, queued with its unshared
 * siblings, and anything else opens in a modal preview over same-share, non-directory, non-audio
 * siblings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SyneVia.Client.Api;
using SyneVia.Client.Dialogs;
using SyneVia.Client.Services;
using SyneVia.Client.ViewModels;

namespace SyneVia.Client.Views;

/// <summary>Очерёдание аудиофайлов во встроенном плеере воспроизведения вместо окна предпросмотра.</summary>
internal static class LibraryUi
{
    public static void OpenFile(FrameworkElement owner, ClientSession session,
        IReadOnlyList<FileItemViewModel> siblings, FileItemViewModel item)
    {
        // Shared audio, or an owner not hosted in a MainWindow, falls through to the preview path.
        if (AudioPlayerService.IsAudio(item.Item) && item.ShareId is null
            && Window.GetWindow(owner) is MainWindow mainWindow)
        {
            mainWindow.Player.Play(
                siblings.Where(x => x.ShareId is null).Select(x => x.Item),
                item.Item);
            return;
        }

        var list = siblings.Where(x => !x.IsDirectory
                && !AudioPlayerService.IsAudio(x.Item)
                && x.ShareId == item.ShareId)
            .ToList();
        // Matches by relative path, ignoring case.
        var idx = list.FindIndex(x =>
            string.Equals(x.RelativePath, item.RelativePath, StringComparison.OrdinalIgnoreCase));
        // An item filtered out above, such as shared audio, is missing from the list, so the
        // preview shows only that item.
        if (idx < 0)
        {
            list = [item];
            idx = 0;
        }

        var preview = new PreviewWindow(session, list.Select(x => x.Item).ToList(), idx, item.ShareId)
        {
            Owner = Window.GetWindow(owner)
        };
        // Blocks until the preview closes.
        preview.ShowDialog();
    }
}
