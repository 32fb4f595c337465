/*
 * Builds a chat panel with a scrolling stack of message bubbles above an input pill that holds
 * voice, mic and send buttons. Typed text sent with Enter and dictated text both go through
 * SendAsync. A per-panel _busy flag keeps greeting and sending from overlapping and holds off
 * history reloads while they run. While loaded, each panel listens to a static ConversationChanged
 * event, which other panels raise after they change the conversation, and then reloads the server
 * history. The read-aloud preference is static, so all panels share it, and it is tagged with the
 * account it belongs to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SyneVia.Client.Api;
using SyneVia.Client.Services;

namespace SyneVia.Client.Controls;

/// <summary>
/// Valneno's conversation panel. One conversation, shared with every other place he
/// appears. It loads the server's history when it opens, so it is the same conversation
/// everywhere. It can greet once a day, and lets him be spoken with by voice or text,
/// with Valneno's replies read aloud.
/// </summary>
public sealed class ValnenoChatControl : UserControl
{
    private const string GlyphFont = "Segoe Fluent Icons, Segoe MDL2 Assets";
    /// <summary>
    /// Caps what the user can type into the box through the TextBox's MaxLength.
    /// </summary>
    private const int MaxMessageLength = 4000;

    // Shared by every panel, remembered for the account it was loaded for.
    private static bool _voiceOn;
    /// <summary>
    /// Holds the account whose preference _voiceOn stores; it is null until the preference is first
    /// loaded or set, so a session for any other account fetches it again.
    /// </summary>
    private static Guid? _voiceUser;

    // Frozen brushes used only on this screen.
    private static readonly Brush ValnenoBubbleBrush = Ui.Freeze("#2EA78BFA");
    private static readonly Brush ValnenoNameBrush = Ui.Freeze("#8B5CF6");

    /// <summary>
    /// SendAsync and the other request methods add and remove temporary bubbles here.
    /// LoadHistoryAsync rebuilds the whole list from the server.
    /// </summary>
    private readonly StackPanel _messages = new() { Margin = new Thickness(0, 0, 4, 6) };
    private readonly ClientSession _session;
    private readonly ScrollViewer _scroller;
    private readonly TextBox _input;
    private readonly Button _mic;
    private readonly Button _voice;
    private readonly Button _send;
    /// <summary>
    /// Set while a greeting or a send is in flight; SendAsync, Mic_Click, GreetIfFirstTodayAsync,
    /// OnConversationChanged and LoadHistoryAsync all check it.
    /// </summary>
    private bool _busy;
    // Set when a history load was skipped because the panel was busy, so the next change reloads.
    private bool _historyPending;

    /// <summary>Raised with Valneno's mood whenever it changes.</summary>
    public event Action<string>? MoodChanged;

    /// <summary>Raised for every action code Valneno emits (e.g. open-remote-control).</summary>
    public event Action<string>? ActionRequested;

    /// <summary>Raised after the conversation changes, so every open panel can reload it.</summary>
    private static event Action<ValnenoChatControl>? ConversationChanged;

    public ValnenoChatControl(ClientSession session)
    {
        _session = session;

        _scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _messages,
        };

        _input = new TextBox
        {
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = false,
            MaxHeight = 110,
            MaxLength = MaxMessageLength,
            FontSize = 13.5,
            Padding = new Thickness(4, 6, 4, 6),
        };
        // Resource references rather than fixed brushes, so the text follows theme changes at run
        // time.
        _input.SetResourceReference(ForegroundProperty, "TextBrush");
        _input.SetResourceReference(TextBoxBase.CaretBrushProperty, "TextBrush");
        _input.KeyDown += Input_KeyDown;

        var placeholder = new TextBlock
        {
            Text = "Escríbale a Valneno…",
            Margin = new Thickness(7, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            FontSize = 13.5,
        };
        placeholder.SetResourceReference(TextBlock.ForegroundProperty, "TextFaintBrush");
        // The placeholder shares column 0 with the transparent TextBox underneath it and does not
        // take clicks; it hides as soon as the box holds any text.
        _input.TextChanged += (_, _) => placeholder.Visibility =
            _input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        _mic = GlyphButton("\uE720", "Hablarle (micrófono)");
        _mic.Click += Mic_Click;
        _voice = GlyphButton("\uE767", "Que Valneno responda en voz alta");
        // Flips the shared static preference; this panel's button updates at once, and other
        // panels show the change the next time they load.
        _voice.Click += (_, _) => SetVoice(!VoiceOn);
        _send = GlyphButton("\uE724", "Enviar");
        _send.Click += async (_, _) => await SendAsync();
        _send.Foreground = ValnenoNameBrush; // the send button takes his color.

        // The star column gives the text all remaining width; the voice, mic and send buttons size
        // to content in columns 1 to 3.
        var bar = new Grid();
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.Children.Add(placeholder);
        bar.Children.Add(_input);
        AddAt(bar, _voice, 1);
        AddAt(bar, _mic, 2);
        AddAt(bar, _send, 3);

        var pill = new Border
        {
            CornerRadius = new CornerRadius(20),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 4, 6, 4),
            Child = bar,
        };
        pill.SetResourceReference(BackgroundProperty, "InputBackgroundBrush");
        pill.SetResourceReference(BorderBrushProperty, "BorderSoftBrush");

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(_scroller);
        Grid.SetRow(pill, 1);
        root.Children.Add(pill);
        Content = root;
        // Draws the button from whatever preference is already held, before the server's value
        // arrives on load.
        UpdateVoiceButton();

        // While shown, follow changes made to the conversation by any other panel.
        Loaded += async (_, _) =>
        {
            // Subscribing on Loaded and removing on Unloaded stops the static event from keeping a
            // removed panel alive and reloading it; a panel added again subscribes again.
            ConversationChanged += OnConversationChanged;
            await LoadVoiceAsync();
            await LoadHistoryAsync();
        };
        Unloaded += (_, _) => ConversationChanged -= OnConversationChanged;
    }

    /// <summary>Whether Valneno's replies are read aloud; chosen once per account.</summary>
    public bool VoiceOn => _voiceOn;

    private async Task LoadVoiceAsync()
    {
        // The same account reuses the static value with no request. A new account id triggers a
        // fetch. If the fetch fails, _voiceUser is left unchanged, so the next load tries again.
        if (_voiceUser == _session.User.Id) { UpdateVoiceButton(); return; }
        try { _voiceOn = (await IrisEndpoints.PreferencesAsync(_session.Api)).ValnenoVoice; _voiceUser = _session.User.Id; }
        catch { /* keep the current choice */ }
        UpdateVoiceButton();
    }

    /// <summary>
    /// Updates the local state and the button before the save, so the change shows at once; if the
    /// save fails, the error is reported and the local choice stays.
    /// </summary>
    private async void SetVoice(bool on)
    {
        _voiceOn = on;
        _voiceUser = _session.User.Id;
        // Turning voice off also stops any reply being read aloud right now.
        if (!on) ValnenoVoice.Stop();
        UpdateVoiceButton();
        try { await IrisEndpoints.SavePreferencesAsync(_session.Api, valnenoVoice: on); }
        catch (Exception exception) { UiNotifications.ReportError("No se pudo guardar la preferencia de voz.", exception); }
    }

    private void UpdateVoiceButton()
    {
        _voice.Content = VoiceOn ? "\uE767" : "\uE74F";
        // Clearing the local purple brush, then linking to the muted theme brush when off, lets
        // the off state follow the theme.
        _voice.Foreground = VoiceOn ? ValnenoNameBrush : null;
        if (!VoiceOn) _voice.SetResourceReference(ForegroundProperty, "TextMutedBrush");
        _voice.ToolTip = VoiceOn ? "Voz activada: Valneno le responde hablando" : "Voz desactivada: solo texto";
    }

    /// <summary>Put the cursor in the message box (used when he is brought to the front).</summary>
    public void FocusInput()
    {
        // Queues the focus call on the dispatcher instead of running it inline.
        Dispatcher.BeginInvoke(() => _input.Focus());
    }

    /// <summary>Remembered per account, so the day's first visit to each server greets.</summary>
    private string GreetedKey => $"{_session.Server.ServerId:N}:{_session.User.Id:N}";

    /// <summary>Greet once per day per server and account.</summary>
    public async Task GreetIfFirstTodayAsync()
    {
        // A fixed culture-invariant date format in local time, so the check is a plain string
        // match against the stored value.
        var today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var settings = ClientSettings.Current;
        // A key not yet stored gives null, which never matches today, so the call greets. A busy
        // panel returns without recording anything, so a later call can still greet.
        if (_busy || settings.ValnenoGreeted.GetValueOrDefault(GreetedKey) == today) return;

        _busy = true;
        var thinking = Bubble(false, "…");
        _messages.Children.Add(thinking);
        ScrollToEnd();
        MoodChanged?.Invoke("pensando");
        try
        {
            var reply = await IrisEndpoints.ValnenoGreetAsync(_session.Api);
            // The reply's asleep flag drives the power state whether or not the greeting counts.
            ValnenoPower.Set(!reply.Asleep);
            _messages.Children.Remove(thinking);
            _messages.Children.Add(Bubble(false, reply.Text));
            ScrollToEnd();
            MoodChanged?.Invoke(reply.Mood);
            // Only an awake greeting is recorded; a sleeping reply is still shown, but the next
            // call the same day greets again.
            if (!reply.Asleep)
            {
                settings.ValnenoGreeted[GreetedKey] = today;
                settings.Save();
                // Speech is started and not awaited, so the method goes on while the text is read.
                if (VoiceOn) ValnenoVoice.SpeakAsync(reply.Text);
            }
        }
        catch
        {
            // On failure the dots vanish and no greeting is recorded, so a later call retries.
            _messages.Children.Remove(thinking);
            MoodChanged?.Invoke("feliz");
        }
        finally { _busy = false; ConversationChanged?.Invoke(this); }
    }

    /// <summary>
    /// A null sender (from NotifyConversationChanged) reloads every panel. The panel that raised
    /// the event skips, since its own bubbles already show the exchange, and a busy panel skips so
    /// its pending bubbles stay. LoadHistoryAsync catches its own errors, so the discarded task
    /// carries no exception.
    /// </summary>
    private void OnConversationChanged(ValnenoChatControl? sender)
    {
        if ((!ReferenceEquals(sender, this) || _historyPending) && !_busy) _ = LoadHistoryAsync();
    }

    private async Task LoadHistoryAsync()
    {
        _historyPending = false;
        try
        {
            var history = await IrisEndpoints.ValnenoHistoryAsync(_session.Api);
            ValnenoPower.Set(history.Awake);
            // Checked after the await because a send or greeting may have started during the
            // fetch; clearing now would drop its bubbles. The power state is still applied.
            if (_busy) { _historyPending = true; return; }
            _messages.Children.Clear();
            // An empty history shows a local welcome bubble, which does not come from the server.
            if (history.Messages.Count == 0)
                _messages.Children.Add(Bubble(false, "Aquí estoy. Cuando quiera, hablamos."));
            foreach (var message in history.Messages)
                _messages.Children.Add(Bubble(message.FromUser, message.Text));
            ScrollToEnd();
        }
        catch (Exception exception)
        {
            // Any failure replaces the whole list with one bubble that describes the error.
            if (_busy) { _historyPending = true; return; }
            _messages.Children.Clear();
            _messages.Children.Add(Bubble(false, "No pude leer nuestra conversación: " + Ui.Describe(exception)));
        }
    }

    /// <summary>Call after any edit to the conversation so every open panel reloads it.</summary>
    public static void NotifyConversationChanged() => ConversationChanged?.Invoke(null);

    private async void Input_KeyDown(object sender, KeyEventArgs e)
    {
        // Plain Enter sends. Shift+Enter returns early and is left to the TextBox. Marking the
        // event handled keeps Enter from reaching anything else.
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        e.Handled = true;
        await SendAsync();
    }

    /// <summary>Dictate, then send -- same as typed text.</summary>
    private async void Mic_Click(object sender, RoutedEventArgs e)
    {
        // Dictation is ignored while a greeting or send runs; disabling the button during
        // listening blocks a second click.
        if (_busy) return;
        _mic.IsEnabled = false;
        _mic.Foreground = ValnenoNameBrush; // lit while it is listening.
        var hint = Bubble(false, "Le escucho…");
        _messages.Children.Add(hint);
        ScrollToEnd();
        MoodChanged?.Invoke("sorprendido");
        try
        {
            var heard = await ValnenoVoice.ListenAsync();
            _messages.Children.Remove(hint);
            // An empty or whitespace transcript shows a retry bubble and sends nothing.
            if (string.IsNullOrWhiteSpace(heard))
            {
                MoodChanged?.Invoke("pensando");
                _messages.Children.Add(Bubble(false, "No le escuché bien, Señor. ¿Lo intenta otra vez?"));
                ScrollToEnd();
                return;
            }
            // Dictated text goes through the box, so SendAsync trims, echoes and clears it like
            // typed text; if a request became busy meanwhile, the text stays in the box.
            _input.Text = heard;
            await SendAsync();
        }
        catch (Exception exception)
        {
            _messages.Children.Remove(hint);
            // ListenProblem turns the exception into the message shown to the user.
            _messages.Children.Add(Bubble(false, ValnenoVoice.ListenProblem(exception)));
            ScrollToEnd();
            MoodChanged?.Invoke("serio");
        }
        finally
        {
            _mic.IsEnabled = true;
            // Whatever the outcome, the button comes back enabled and in the muted theme colour.
            _mic.SetResourceReference(ForegroundProperty, "TextMutedBrush");
        }
    }

    private async Task SendAsync()
    {
        var text = _input.Text.Trim();
        // Whitespace-only input trims to empty and sends nothing; the box keeps its contents.
        if (_busy || text.Length == 0) return;

        _busy = true;
        _send.IsEnabled = false;
        _input.Text = string.Empty;
        // Stops any earlier reply still being read, so the new reply does not talk over it.
        ValnenoVoice.Stop();
        // The user's bubble appears at once; the next history reload replaces it with the server's
        // copy.
        _messages.Children.Add(Bubble(true, text));
        var thinking = Bubble(false, "…");
        _messages.Children.Add(thinking);
        ScrollToEnd();
        MoodChanged?.Invoke("pensando");
        try
        {
            var reply = await IrisEndpoints.ValnenoChatAsync(_session.Api, text);
            ValnenoPower.Set(!reply.Asleep);
            _messages.Children.Remove(thinking);
            _messages.Children.Add(Bubble(false, reply.Text));
            ScrollToEnd();
            MoodChanged?.Invoke(reply.Mood);

            if (VoiceOn) ValnenoVoice.SpeakAsync(reply.Text);
            // Each action code is raised in order, and only after a successful reply has been
            // shown.
            foreach (var action in reply.Actions) ActionRequested?.Invoke(action);
        }
        catch (Exception exception)
        {
            _messages.Children.Remove(thinking);
            _messages.Children.Add(Bubble(false, "Algo falló al pensar mi respuesta: " + Ui.Describe(exception)));
            // On failure the user's bubble stays and the typed text is not put back in the box.
            MoodChanged?.Invoke("triste");
        }
        finally
        {
            _busy = false;
            _send.IsEnabled = true;
            // Other panels are told even after a failure; then the cursor goes back to the box for
            // the next message.
            ConversationChanged?.Invoke(this);
            _input.Focus();
        }
    }

    /// <summary>
    /// User bubbles sit on the right with the accent brush and a 48-pixel left gutter. Valneno's sit
    /// on the left with his brush. The smaller bottom corner points to the speaker's side, and
    /// MaxWidth caps the wrap width.
    /// </summary>
    private FrameworkElement Bubble(bool fromUser, string text)
    {
        var label = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13.5,
            LineHeight = 19,
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

        var bubble = new Border
        {
            Child = label,
            Padding = new Thickness(13, 9, 13, 9),
            Margin = fromUser ? new Thickness(48, 4, 0, 4) : new Thickness(0, 4, 48, 4),
            HorizontalAlignment = fromUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            CornerRadius = fromUser ? new CornerRadius(18, 18, 6, 18) : new CornerRadius(18, 18, 18, 6),
            MaxWidth = 520,
        };
        if (fromUser) bubble.SetResourceReference(BackgroundProperty, "AccentSoftBrush");
        else bubble.Background = ValnenoBubbleBrush;
        return bubble;
    }

    private void ScrollToEnd()
    {
        // Queued on the dispatcher instead of run inline; it is called after bubbles are added or
        // removed.
        Dispatcher.BeginInvoke(() => _scroller.ScrollToEnd());
    }

    private Button GlyphButton(string glyph, string tooltip)
    {
        var button = new Button
        {
            Content = glyph,
            ToolTip = tooltip,
            Margin = new Thickness(4, 0, 0, 0),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Bottom,
            FontFamily = new FontFamily(GlyphFont),
        };
        // The glyph font renders the escape strings passed in as icons; the IconButton style comes
        // from the app's resources.
        button.SetResourceReference(StyleProperty, "IconButton");
        return button;
    }

    private static void AddAt(Grid grid, UIElement element, int column)
    {
        // Sets the attached column before adding, so the element lands in that column of the grid.
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }
}
