/*
 * A borderless, transparent, always-on-top window that keeps an animated face in a screen corner.
 * Above the face it stacks a collapsible chat panel and a short-lived speech balloon. The
 * constructor builds the whole visual tree in code, passes the chat control's mood and action
 * events on to the face and to this window's own events, and restores a saved position. Mouse
 * handlers on the face tell a click, which toggles the chat, from a drag, which moves the window
 * and saves where it ends up. Power state lives in ValnenoPower: the context menu changes it
 * through a server call, and the face follows it through the Changed event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SyneVia.Client.Api;
using SyneVia.Client.Services;

namespace SyneVia.Client.Controls;

/// <summary>
/// Valneno anclado en la esquina del escritorio, sin marco: solo el duende sobre un fondo
/// transparente. Haciendo clic se despliegan la conversacion y su caja de texto encima del duende
/// (el duende se queda en su sitio), en un panel flotante con sombra suave; un nuevo clic la pliega
/// y deja el duende vivo.
/// </summary>
public sealed class ValnenoBubbleWindow : Window
{
    /// <summary>
    /// PlaceInitially also uses this size to work out where the face sits inside the window, so it
    /// must stay in step with the face's margins set below.
    /// </summary>
    private const double FaceSize = 104;

    private readonly ClientSession _session;
    private readonly ValnenoFace _face = new() { Width = FaceSize, Height = FaceSize, Cursor = Cursors.Hand };
    private readonly Border _chatPanel;
    private readonly ValnenoChatControl _chat;
    private readonly Border _balloon;
    private readonly TextBlock _balloonText;
    /// <summary>
    /// Each reply shown in the balloon restarts this timer, so the balloon stays up 14 seconds
    /// after the latest reply, not the first one.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _balloonTimer = new()
    {
        Interval = TimeSpan.FromSeconds(14)
    };
    /// <summary>
    /// Window-relative point of a pending left press on the face. It is null when no press is
    /// pending or once a press has become a drag, which is how the button-up handler knows not to
    /// toggle the chat.
    /// </summary>
    private Point? _pressPoint;
    private bool _dragged;

    /// <summary>
    /// These events only report requests; the window itself does not open IRIS, hide itself or run
    /// actions.
    /// </summary>
    public event Action? OpenInIrisRequested;
    public event Action? HideRequested;
    public event Action<string>? ActionRequested;

    public ValnenoBubbleWindow(ClientSession session)
    {
        _session = session;
        Title = "Valneno";
        Width = 390;
        Height = 620;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        // With ShowActivated false, showing the window does not take focus; SetChatOpen calls
        // Activate explicitly when the chat opens.
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.Manual;

        _chat = new ValnenoChatControl(session);
        _chat.MoodChanged += mood => _face.Mood = mood;
        _chat.ActionRequested += action => ActionRequested?.Invoke(action);

        // Cabecera de la conversacion, con su boton de cerrar (plegar).
        var header = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        var title = new TextBlock
        {
            Text = "Valneno",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        var close = new Button { Content = "\uE711", ToolTip = "Cerrar", HorizontalAlignment = HorizontalAlignment.Right, BorderThickness = new Thickness(0) };
        close.SetResourceReference(FrameworkElement.StyleProperty, "IconButton");
        // Closing here only collapses the panel; the window and the face stay on screen.
        close.Click += (_, _) => SetChatOpen(false);
        header.Children.Add(title);
        header.Children.Add(close);

        var chatStack = new Grid();
        chatStack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        chatStack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        chatStack.Children.Add(header);
        Grid.SetRow(_chat, 1);
        chatStack.Children.Add(_chat);

        _chatPanel = new Border
        {
            CornerRadius = new CornerRadius(22),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 12, 16, 14),
            Margin = new Thickness(8, 8, 8, 6),
            Child = chatStack,
            Visibility = Visibility.Collapsed,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 2, Opacity = 0.25 }
        };
        _chatPanel.SetResourceReference(Border.BackgroundProperty, "CardBackgroundBrush");
        _chatPanel.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");

        _balloonText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13.5, LineHeight = 19 };
        _balloonText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        _balloon = new Border
        {
            CornerRadius = new CornerRadius(18, 18, 6, 18),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(40, 0, 16, 4),
            Child = _balloonText,
            HorizontalAlignment = HorizontalAlignment.Right,
            Visibility = Visibility.Collapsed,
            Cursor = Cursors.Hand,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 14, ShadowDepth = 1, Opacity = 0.2 }
        };
        _balloon.SetResourceReference(Border.BackgroundProperty, "CardBackgroundBrush");
        _balloon.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        // Clicking the balloon opens the full chat, which also hides the balloon.
        _balloon.MouseLeftButtonUp += (_, _) => SetChatOpen(true);
        _balloonTimer.Tick += (_, _) => HideBalloon();

        _face.HorizontalAlignment = HorizontalAlignment.Right;
        _face.Margin = new Thickness(0, 0, 14, 6);
        _face.ToolTip = "Valneno";
        _face.MouseLeftButtonDown += Face_MouseLeftButtonDown;
        _face.MouseMove += Face_MouseMove;
        _face.MouseLeftButtonUp += Face_MouseLeftButtonUp;
        // The context menu is attached to the face only, so right-clicking the chat panel or the
        // balloon shows no menu.
        _face.ContextMenu = BuildMenu();

        // El panel de la conversacion se extiende hacia arriba por encima del duende;
        // la burbuja va justo encima del duende (su cola puntiaguda le apunta).
        var stack = new Grid();
        // Row 0 takes all spare height, so the chat panel grows upward while the balloon and face
        // rows size to their content and stay pinned to the bottom.
        stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        stack.Children.Add(_chatPanel);
        Grid.SetRow(_balloon, 1);
        stack.Children.Add(_balloon);
        Grid.SetRow(_face, 2);
        stack.Children.Add(_face);
        Content = stack;

        // Placement reads Width and Height, which are fixed above at 390 by 620.
        PlaceInitially();
        _face.Mood = ValnenoPower.Awake ? "feliz" : "dormido";
        ValnenoPower.Changed += OnPowerChanged;
        // Unsubscribing on close stops ValnenoPower from calling into, and holding on to, a closed
        // window.
        Closed += (_, _) => ValnenoPower.Changed -= OnPowerChanged;
        // Al perder el foco se pliega el panel de la conversacion; el duende se queda.
        Deactivated += (_, _) =>
        {
            // The panel stays open if keyboard focus is still inside the chat control when the
            // window loses activation.
            if (_chatPanel.Visibility == Visibility.Visible && !_chat.IsKeyboardFocusWithin)
            {
                SetChatOpen(false);
            }
        };
    }

    public void SetMood(string mood)
    {
        _face.Mood = mood;
    }

    private void OnPowerChanged(bool awake)
    {
        // Runs the change on the window's dispatcher, so the face is only touched on its UI
        // thread, whatever thread raises Changed.
        Dispatcher.BeginInvoke(() =>
        {
            if (!awake)
            {
                _face.Mood = "dormido";
            }
            else if (_face.Mood == "dormido")
            {
                _face.Mood = "feliz";
            }
        });
    }

    /// <summary>Muestra la respuesta de Valneno en el globo que aparece sobre el duende.</summary>
    public void Say(ValnenoReply reply)
    {
        // The mood is applied even when the balloon is skipped, so the face still reacts to
        // replies that the open chat shows itself.
        _face.Mood = reply.Mood;
        if (_chatPanel.Visibility == Visibility.Visible)
        {
            // el chat integrado ya muestra la respuesta; no duplicar
            return;
        }

        _balloonText.Text = reply.Text;
        _balloon.Visibility = Visibility.Visible;
        _balloon.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        // Stop followed by Start resets the interval, giving this reply a fresh 14 seconds.
        _balloonTimer.Stop();
        _balloonTimer.Start();
    }

    private void HideBalloon()
    {
        _balloonTimer.Stop();
        _balloon.Visibility = Visibility.Collapsed;
    }

    public void SetChatOpen(bool open)
    {
        // The balloon is hidden on both open and close, and Say skips it while the panel is
        // visible, so it never shows over the open panel.
        HideBalloon();
        _chatPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        if (open)
        {
            Activate();
            _chat.FocusInput();
            // The greeting task is not awaited, so opening returns at once; whether a greeting is
            // shown is up to the chat control.
            _ = _chat.GreetIfFirstTodayAsync();
        }
    }

    private async Task SetPowerAsync(bool wake)
    {
        try
        {
            // The server's answer, not the requested value, is stored, so ValnenoPower ends up
            // matching what the server reports.
            var power = await IrisEndpoints.ValnenoPowerAsync(_session.Api, wake);
            ValnenoPower.Set(power.Awake);
        }
        catch
        {
            // Sin sesión o sin red: se queda el estado actual.
        }
        // Runs after success or failure, so a "pensando" face set by the menu while waking always
        // gives way to the stored state.
        _face.Mood = ValnenoPower.Awake ? "feliz" : "dormido";
    }

    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();
        menu.Items.Add(MenuItem("Hablar con Valneno", () => SetChatOpen(true)));
        // The header set here is replaced each time the menu opens, and the click reads
        // ValnenoPower when it happens, so the item sleeps or wakes by the current state rather
        // than by its text.
        var power = MenuItem("Dormir ahora", () =>
        {
            if (ValnenoPower.Awake)
            {
                _ = SetPowerAsync(false);
            }
            else
            {
                _face.Mood = "pensando";
                _ = SetPowerAsync(true);
            }
        });
        menu.Opened += (_, _) => power.Header = ValnenoPower.Awake
            ? "Dormir ahora (libera memoria)"
            : "Despertar";
        menu.Items.Add(power);
        menu.Items.Add(MenuItem("Abrir Valneno en IRIS", () => OpenInIrisRequested?.Invoke()));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem("Ocultar la burbuja", () => HideRequested?.Invoke()));
        return menu;
    }

    private static MenuItem MenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    private void Face_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        _pressPoint = e.GetPosition(this);
        _dragged = false;
        // Capture keeps move and button-up events coming to the face even if the pointer leaves it
        // before release.
        _face.CaptureMouse();
    }

    private void Face_MouseMove(object? sender, MouseEventArgs e)
    {
        if (_pressPoint is not { } start || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var now = e.GetPosition(this);
        // A move under 4 units on both axes still counts as a click; a press at (300, 560) moved
        // to (302, 563) is ignored, while a move to (305, 560) starts a drag.
        if (Math.Abs(now.X - start.X) < 4 && Math.Abs(now.Y - start.Y) < 4)
        {
            return;
        }

        _dragged = true;
        // Clearing the press point makes the later button-up skip the chat toggle, and releasing
        // capture hands the mouse over to the window's own move loop.
        _pressPoint = null;
        _face.ReleaseMouseCapture();
        try
        {
            // DragMove throws InvalidOperationException when the left button is no longer down;
            // otherwise it returns once the button is released, so the new position is saved after
            // it.
            DragMove();
        }
        catch (InvalidOperationException)
        {
            // Algun evento perdido dejo el boton sin pulsar; no pasa nada.
        }

        SavePosition();
    }

    private void Face_MouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        _face.ReleaseMouseCapture();
        // Only a press that began on the face and never became a drag toggles the chat panel.
        if (_pressPoint is not null && !_dragged)
        {
            SetChatOpen(_chatPanel.Visibility != Visibility.Visible);
        }

        _pressPoint = null;
    }

    private void PlaceInitially()
    {
        var area = SystemParameters.WorkArea;
        // The default spot is the bottom-right of the work area: for a work area ending at 1920 by
        // 1040, Left is 1920 - 390 - 12 = 1518 and Top is 1040 - 620 - 4 = 416.
        Left = area.Right - Width - 12;
        Top = area.Bottom - Height - 4;

        var stored = ClientSettings.Current.ValnenoBubblePosition;
        if (stored is null)
        {
            return;
        }

        // The stored value is expected as "Left;Top" in invariant culture, as SavePosition writes
        // it; anything else keeps the default spot.
        var parts = stored.Split(';');
        if (parts.Length == 2 && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)
            && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y))
        {
            // Solo si el duende sigue dentro de la pantalla (la resolucion puede haber cambiado).
            var faceLeft = x + Width - FaceSize - 14;
            var faceTop = y + Height - FaceSize - 6;
            // The face's right margin of 14 and bottom margin of 6 fix its place in the window.
            // For a saved (1000, 300) the face spans x from 1272 to 1376 and y from 810 to 914,
            // and the saved spot is used only if that square lies wholly inside the virtual
            // screen.
            if (faceLeft >= SystemParameters.VirtualScreenLeft
                && faceLeft + FaceSize <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
                && faceTop >= SystemParameters.VirtualScreenTop
                && faceTop + FaceSize <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
            {
                Left = x;
                Top = y;
            }
        }
    }

    private void SavePosition()
    {
        try
        {
            var settings = ClientSettings.Current;
            // Invariant culture keeps a period as the decimal separator, so the parse in
            // PlaceInitially reads the value back under any user locale.
            settings.ValnenoBubblePosition = Left.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                            + ";" + Top.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // This runs after every drag, since Face_MouseMove calls it once DragMove returns.
            settings.Save();
        }
        catch
        {
            // Sin permiso para escribir la configuracion: se pierde solo la posicion guardada.
        }
    }
}
