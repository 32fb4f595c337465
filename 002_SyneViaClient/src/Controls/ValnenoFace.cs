/*
 * Draws a fixed 200×200 vector face on a Canvas inside a Viewbox and reshapes it from the Mood
 * dependency property. Each change of Mood runs ApplyMood, which shows or hides the open or closed
 * eyes, brows, mouth shapes and symbols, shifts the eyes, and calls UpdateMotion. UpdateMotion
 * runs the floating animation and the random blink timer only while the control is loaded and the
 * mood is not "dormido", and stops both otherwise. The _moving flag keeps StartMotion from running
 * twice, and each blink stops the timer before scheduling the next random interval.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SyneVia.Client.Controls;

/// Rostro mínimo y vectorial de Valneno.
public sealed class ValnenoFace : UserControl
{
    /// <summary>
    /// Frozen via Freeze, so one static brush can be shared by every instance and element of the
    /// face.
    /// </summary>
    private static readonly Brush EyeBrush = Freeze(Color.FromRgb(46, 16, 101));
    private static readonly Brush StrokeBrush = Freeze(Color.FromRgb(109, 40, 217));

    /// <summary>
    /// The callback only fires when the value changes, so the default "feliz" look is applied by
    /// the constructor instead.
    /// </summary>
    public static readonly DependencyProperty MoodProperty =
        DependencyProperty.Register(
            nameof(Mood), typeof(string), typeof(ValnenoFace),
            new PropertyMetadata("feliz", (d, _) => ((ValnenoFace)d).ApplyMood()));

    public string Mood
    {
        get => (string)GetValue(MoodProperty);
        set => SetValue(MoodProperty, value);
    }

    private readonly Canvas _canvas;
    private readonly TranslateTransform _float, _look;
    private readonly ScaleTransform _blink;
    private readonly Canvas _eyes;
    private readonly Path _closedEyes, _mouth, _brows;
    private readonly Ellipse _mouthO;
    private readonly TextBlock _thinking, _sleep;
    private readonly DispatcherTimer _blinkTimer;
    private readonly Random _random;
    /// <summary>
    /// _loaded mirrors Loaded/Unloaded; _moving records that StartMotion has run, so UpdateMotion does
    /// not restart the float animation or reschedule the timer while already moving.
    /// </summary>
    private bool _loaded, _moving;

    public ValnenoFace()
    {
        _canvas = new Canvas { Width = 200, Height = 200 };
        _float = new TranslateTransform();
        // Centre (100, 92) is the vertical middle of the eyes (top 78, height 28), so a blink
        // squashes them toward their own centre line.
        _blink = new ScaleTransform(1, 1, 100, 92);
        _look = new TranslateTransform();
        _eyes = new Canvas();
        _blinkTimer = new DispatcherTimer();
        _random = new Random();

        // Globo de chat decorativo detrás del cuerpo.
        _canvas.Children.Add(Bubble(22, 168, 14));
        _canvas.Children.Add(Bubble(8, 186, 8));

        // Cuerpo lila en gradiente radial.
        Ellipse body = new()
        {
            Width = 160, Height = 156, Stroke = StrokeBrush, StrokeThickness = 4,
            Fill = new RadialGradientBrush(new GradientStopCollection
            {
                new(Color.FromRgb(196, 181, 253), 0),
                new(Color.FromRgb(167, 139, 250), 0.55),
                new(Color.FromRgb(139, 92, 246), 1),
            })
            {
                GradientOrigin = new Point(0.35, 0.30),
                Center = new Point(0.42, 0.38),
                RadiusX = 0.75, RadiusY = 0.75,
            },
        };
        // The body covers 22 to 182 horizontally and 18 to 174 vertically of the 200-unit canvas.
        Place(body, 22, 18);
        _canvas.Children.Add(body);
        Ellipse shine = new()
        {
            Width = 42, Height = 26,
            Fill = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)),
            RenderTransform = new RotateTransform(-28, 21, 13),
        };
        Place(shine, 50, 40);
        _canvas.Children.Add(shine);

        // Ojos y parpadeo.
        _eyes.Children.Add(Eye(76));
        _eyes.Children.Add(Eye(122));
        // The blink scale runs before the look offset, so the offset moves the eyes by its full
        // amount and is never squashed.
        _eyes.RenderTransform = new TransformGroup { Children = { _blink, _look } };
        _canvas.Children.Add(_eyes);

        // The two arcs sit over the open eyes (centres 76 and 122) and replace them only for
        // "dormido".
        _closedEyes = new Path
        {
            Stroke = EyeBrush, StrokeThickness = 4,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Data = Geometry.Parse("M 66,94 Q 76,102 86,94 M 112,94 Q 122,102 132,94"),
            Visibility = Visibility.Collapsed,
        };
        _canvas.Children.Add(_closedEyes);

        // Cejas (expresiones).
        _brows = new Path
        {
            Stroke = EyeBrush, StrokeThickness = 4,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Visibility = Visibility.Collapsed,
        };
        _canvas.Children.Add(_brows);

        // Boca.
        _mouth = new Path
        {
            Stroke = EyeBrush, StrokeThickness = 4,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        };
        _canvas.Children.Add(_mouth);
        _mouthO = new Ellipse { Width = 16, Height = 20, Fill = EyeBrush, Visibility = Visibility.Collapsed };
        // Top-left 92 with width 16 centres the O mouth at x = 100.
        Place(_mouthO, 92, 122);
        _canvas.Children.Add(_mouthO);

        // Símbolos de estado.
        _thinking = new TextBlock
        {
            Text = "…", FontSize = 34, FontWeight = FontWeights.Bold, Foreground = StrokeBrush,
            Visibility = Visibility.Collapsed,
        };
        Place(_thinking, 160, -6);
        _canvas.Children.Add(_thinking);
        _sleep = new TextBlock
        {
            Text = "z z", FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = StrokeBrush,
            Visibility = Visibility.Collapsed,
        };
        Place(_sleep, 150, 4);
        _canvas.Children.Add(_sleep);

        _canvas.RenderTransform = _float;
        // The Viewbox scales the fixed canvas uniformly to whatever size the control is given.
        Content = new Viewbox { Child = _canvas, Stretch = Stretch.Uniform };
        IsHitTestVisible = true;

        _blinkTimer.Tick += (_, _) => Blink();
        // Motion is tied to the visual tree: leaving it stops the timer and clears the animations.
        Loaded += (_, _) => { _loaded = true; UpdateMotion(); };
        Unloaded += (_, _) => { _loaded = false; UpdateMotion(); };
        // Needed because the property callback never runs for the default value.
        ApplyMood();
    }

    private void UpdateMotion()
    {
        // "dormido" halts motion even while loaded; any other mood restarts it.
        if (_loaded && Mood != "dormido")
        {
            if (!_moving) StartMotion();
        }
        else
        {
            // Clearing with null drops the animations, so the offset returns to its base 0 and the
            // eyes to full height 1.
            _moving = false;
            _blinkTimer.Stop();
            _float.BeginAnimation(TranslateTransform.YProperty, null);
            _blink.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        }
    }

    private void StartMotion()
    {
        _moving = true;
        // Moves from -5 to 5 over 2.4 s and back, a 4.8 s bob with smoothed turns.
        _float.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(-5, 5, TimeSpan.FromSeconds(2.4))
            {
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            });
        ScheduleBlink();
    }

    private void ScheduleBlink()
    {
        // The upper bound is exclusive, so the gap between blinks is 2500 to 5999 ms.
        _blinkTimer.Interval = TimeSpan.FromMilliseconds(_random.Next(2500, 6000));
        _blinkTimer.Start();
    }

    private void Blink()
    {
        // Stopping makes the timer one-shot; if motion was stopped before the tick, nothing is
        // rescheduled.
        _blinkTimer.Stop();
        if (!_moving)
        {
            return;
        }
        // Closes to 8 % height in 80 ms and reopens, about 160 ms per blink.
        _blink.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(1, 0.08, TimeSpan.FromMilliseconds(80)) { AutoReverse = true });
        ScheduleBlink();
    }

    private void ApplyMood()
    {
        // A null Mood is treated as "feliz".
        string mood = Mood ?? "feliz";
        bool closed = mood == "dormido";
        // Called first so that switching to or from "dormido" stops or resumes motion.
        UpdateMotion();

        _eyes.Visibility = closed ? Visibility.Collapsed : Visibility.Visible;
        _closedEyes.Visibility = closed ? Visibility.Visible : Visibility.Collapsed;
        _sleep.Visibility = closed ? Visibility.Visible : Visibility.Collapsed;
        _thinking.Visibility = mood == "pensando" ? Visibility.Visible : Visibility.Collapsed;
        _mouthO.Visibility = mood == "sorprendido" ? Visibility.Visible : Visibility.Collapsed;
        _mouth.Visibility = mood == "sorprendido" ? Visibility.Collapsed : Visibility.Visible;

        // "pensando" moves the eyes 6 right and 6 up; "triste" lowers them by 4.
        _look.X = mood == "pensando" ? 6 : 0;
        _look.Y = mood == "pensando" ? -6 : mood == "triste" ? 4 : 0;

        // Any unlisted mood, "feliz" included, gets the wide smile; "sorprendido" also gets it
        // here, but that path is hidden in favour of the O mouth.
        _mouth.Data = Geometry.Parse(mood switch
        {
            "pensando" => "M 90,132 Q 102,128 114,134",
            "serio" => "M 86,132 L 114,132",
            "enojado" => "M 82,138 Q 100,122 118,138",
            "triste" => "M 84,138 Q 100,126 116,138",
            "dormido" => "M 92,130 Q 100,134 108,130",
            _ => "M 76,124 Q 100,150 124,124",
        });

        // Only these four moods have brows; a null result hides the brow path.
        string? brows = mood switch
        {
            "enojado" => "M 62,70 L 86,80 M 138,70 L 114,80",
            "triste" => "M 64,80 L 86,72 M 136,80 L 114,72",
            "serio" => "M 64,74 L 88,74 M 112,74 L 136,74",
            "sorprendido" => "M 64,66 Q 76,58 88,66 M 112,66 Q 124,58 136,66",
            _ => null,
        };
        _brows.Visibility = brows == null ? Visibility.Collapsed : Visibility.Visible;
        if (brows != null)
        {
            _brows.Data = Geometry.Parse(brows!);
        }

        if (mood == "pensando")
        {
            // The ellipsis pulses between 25 % and full opacity, 600 ms each way, until the mood
            // changes.
            _thinking.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.25, 1, TimeSpan.FromMilliseconds(600))
                {
                    AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                });
        }
        else
        {
            // Passing null removes the pulse so opacity falls back to its base value.
            _thinking.BeginAnimation(OpacityProperty, null);
        }
    }

    /// <summary>
    /// x is the eye's centre: the 20-wide pupil starts at x - 10, and the glint sits up and to the
    /// left inside it.
    /// </summary>
    private static Canvas Eye(double x)
    {
        Canvas canvas = new();
        Ellipse eye = new() { Width = 20, Height = 28, Fill = EyeBrush };
        Place(eye, x - 10, 78);
        Ellipse glint = new() { Width = 7, Height = 8, Fill = Brushes.White };
        Place(glint, x - 5, 82);
        canvas.Children.Add(eye);
        canvas.Children.Add(glint);
        return canvas;
    }

    private static Ellipse Bubble(double x, double y, double size)
    {
        Ellipse bubble = new()
        {
            Width = size, Height = size,
            Fill = new SolidColorBrush(Color.FromArgb(0xCC, 0xC4, 0xB5, 0xFD)),
            Stroke = StrokeBrush, StrokeThickness = 2,
        };
        // Converts the centre point to the top-left corner Canvas positions use, e.g. centre (8,
        // 186) with size 8 gives (4, 182).
        Place(bubble, x - size / 2, y - size / 2);
        return bubble;
    }

    private static void Place(UIElement element, double x, double y)
    {
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
    }

    private static Brush Freeze(Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }
}
