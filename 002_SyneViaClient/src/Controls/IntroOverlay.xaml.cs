/*
 * Plays the opening sequence over the app: an opaque Curtain grid from the XAML holds a glow, the
 * logo and the title. PlayAsync runs its steps in order, awaiting logo-scaling tasks between them,
 * because Animate turns each DoubleAnimation into a task that completes on Completed. Layout keeps
 * a rectangle and a circle centred on the control, and the curtain is clipped to their even-odd
 * combination, so growing the circle's radius cuts a widening hole that shows what lies beneath.
 * Once the hole reaches the corners the control collapses and drops the clip.
 */
namespace SyneVia.Client.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

/// <summary>
/// Animación de apertura: aparecen la marca y el nombre, el nombre se retira hacia
/// la marca y por último se abre un agujero circular desde el centro que deja a la
/// vista la app.
/// </summary>
public partial class IntroOverlay : UserControl
{
    private readonly ScaleTransform _logoScale = new(1, 1);
    /// <summary>
    /// The title starts 24 units low and slides up to 0 as it fades in.
    /// </summary>
    private readonly TranslateTransform _titleShift = new(0, 24);
    /// <summary>
    /// Radius 0 leaves the even-odd clip covering the whole curtain until the hole grows.
    /// </summary>
    private readonly EllipseGeometry _hole = new(default, 0, 0);
    private readonly RectangleGeometry _bounds = new();

    public IntroOverlay()
    {
        InitializeComponent();
        Logo.RenderTransform = _logoScale;
        TitleText.RenderTransform = _titleShift;
        // Rerunning Layout on resize keeps the rectangle, the hole centre and the glow matched to
        // the current size.
        SizeChanged += (_, _) => Layout();
    }

    /// <summary>Muestra el telón opaco.</summary>
    public void Prepare()
    {
        Visibility = Visibility.Visible;
        Layout();
    }

    public async Task PlayAsync()
    {
        Prepare();
        var soft = new CubicEase { EasingMode = EasingMode.EaseInOut };

        // Surge la marca junto con el brillo.
        Animate(Glow, UIElement.OpacityProperty, 1, 520, soft);
        Animate(TitleText, UIElement.OpacityProperty, 1, 360, null, delay: 80);
        Animate(_titleShift, TranslateTransform.YProperty, 0, 360, new CubicEase(), delay: 80);
        await ScaleLogo(1.08, 300, soft);

        // El nombre se retira hacia la marca.
        Animate(TitleText, UIElement.OpacityProperty, 0, 180, null);
        await ScaleLogo(0.86, 200, soft);

        // El agujero se agranda hacia el exterior y la marca se disuelve dentro de él.
        var diagonal = Math.Sqrt(ActualWidth * ActualWidth + ActualHeight * ActualHeight) / 2;
        // Not awaited, so the logo keeps growing and fading while the hole opens.
        ScaleLogo(16, 560, new PowerEase { Power = 4, EasingMode = EasingMode.EaseIn });
        Animate(Logo, UIElement.OpacityProperty, 0, 340, null);
        var easeInOut = new CubicEase { EasingMode = EasingMode.EaseInOut };
        await Task.WhenAll(
            Animate(_hole, EllipseGeometry.RadiusXProperty, diagonal, 620, easeInOut),
            Animate(_hole, EllipseGeometry.RadiusYProperty, diagonal, 620, easeInOut));

        Visibility = Visibility.Collapsed;
        // Clearing the clip lets a later Layout build a new veil when the overlay is shown again.
        Curtain.Clip = null;
        _hole.BeginAnimation(EllipseGeometry.RadiusXProperty, null);
        _hole.BeginAnimation(EllipseGeometry.RadiusYProperty, null);
        _logoScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _logoScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        Logo.BeginAnimation(UIElement.OpacityProperty, null);
    }

    private void Layout()
    {
        var size = new Size(ActualWidth, ActualHeight);
        var center = new Point(size.Width / 2, size.Height / 2);
        _bounds.Rect = new Rect(size);
        _hole.Center = center;

        // The veil is built once while visible; later calls only move the shared geometries, which
        // the clip already references.
        if (Curtain.Clip is null && Visibility == Visibility.Visible)
        {
            var veil = new GeometryGroup { FillRule = FillRule.EvenOdd };
            veil.Children.Add(_bounds);
            veil.Children.Add(_hole);
            Curtain.Clip = veil;
        }

        // The glow is 1.1 times the shorter side, e.g. 660 for 800×600.
        var glow = Math.Min(size.Width, size.Height) * 1.1;
        Glow.Width = glow;
        Glow.Height = glow;
    }

    private Task ScaleLogo(double to, int milliseconds, IEasingFunction ease) =>
        Task.WhenAll(
            Animate(_logoScale, ScaleTransform.ScaleXProperty, to, milliseconds, ease),
            Animate(_logoScale, ScaleTransform.ScaleYProperty, to, milliseconds, ease));

    private static Task Animate(IAnimatable target, DependencyProperty property, double to, int milliseconds, IEasingFunction? ease, int delay = 0)
    {
        var done = new TaskCompletionSource();
        // HoldEnd keeps the target at its final value after the animation ends, and BeginTime
        // delays the start without delaying the task's creation.
        var animation = new DoubleAnimation(to, TimeSpan.FromMilliseconds(milliseconds))
        {
            BeginTime = TimeSpan.FromMilliseconds(delay),
            EasingFunction = ease,
            FillBehavior = FillBehavior.HoldEnd,
        };
        animation.Completed += (_, _) => done.TrySetResult();
        target.BeginAnimation(property, animation);
        return done.Task;
    }
}
