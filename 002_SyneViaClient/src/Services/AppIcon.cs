/*
 * The program's chosen icon (AppIconChoice in the core keeps it per product): Initialize reads it
 * once, Set stores a new one and refreshes the shortcuts and the open windows, Preview gives the
 * image of either icon from the .ico files beside the executable.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SyneVia.Core.Installation;

namespace SyneVia.App.Services;

public static class AppIcon
{
    private static string _product = AppIconChoice.ClientProduct;

    public static IrisIcon Current { get; private set; }

    public static event Action? Changed;

    private static string Executable => Environment.ProcessPath ?? string.Empty;

    public static void Initialize(string product)
    {
        _product = product;
        Current = AppIconChoice.Load(product);
    }

    public static void Set(IrisIcon icon)
    {
        AppIconChoice.Save(_product, icon);
        Current = icon;
        RefreshShortcuts();
        if (Application.Current is { } app && Preview(icon) is { } image)
            foreach (Window window in app.Windows) window.Icon = image;
        Changed?.Invoke();
    }

    /// <summary>Tolerante a fallos: un acceso que no se puede tocar se deja como estaba.</summary>
    public static void RefreshShortcuts()
    {
        try { if (OperatingSystem.IsWindows()) AppIconChoice.UpdateShortcuts(_product, Executable); } catch { }
    }

    /// <summary>Ruta del .ico elegido, o null si no está junto al programa.</summary>
    public static string? IconFile(IrisIcon icon)
    {
        var file = Path.Combine(AppContext.BaseDirectory, AppIconChoice.FileName(icon));
        return File.Exists(file) ? file : null;
    }

    public static ImageSource? Preview(IrisIcon icon)
    {
        if (IconFile(icon) is not { } file) return null;
        try
        {
            var image = BitmapFrame.Create(new Uri(file), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }
}
