/*
 * Connects the chat control, the face, the shared power state, remembered facts and stories to the
 * server endpoints reached through the session's Api. On Loaded the view subscribes to
 * ValnenoPower.Changed, starts the memory and story loads, refreshes the brain status and then
 * greets. On Unloaded it unsubscribes and stops the story timer. Power changes go through
 * ValnenoPower.Set, and this view follows them in OnPowerChanged. The memory and story lists are
 * rebuilt from scratch on every load, and a 3-second timer keeps reloading stories while the
 * server reports one being read, with _rateStart holding the baseline for the time-left estimate.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyneVia.Client.Api;
using SyneVia.Client.Controls;
using SyneVia.Client.Services;

namespace SyneVia.Client.Views;

/// <summary>
/// Chat is Valneno's screen; everything he stores sits beside it so the owner
/// can read, correct, or erase it.
/// </summary>
public partial class ValnenoView : UserControl
{
    private readonly ClientSession _session;
    private readonly ValnenoFace _face = new();
    /// <summary>
    /// Created in the constructor; its MoodChanged drives the face, and its ActionRequested is
    /// passed on unchanged through this view's ActionRequested.
    /// </summary>
    private readonly ValnenoChatControl _chat;

    public event Action<string>? ActionRequested;
    /// <summary>
    /// Raised with the new checkbox value only after the setting has been saved.
    /// </summary>
    public event Action<bool>? BubbleToggled;

    /// <summary>Refresh cadence while a story is being read in the background.</summary>
    private readonly System.Windows.Threading.DispatcherTimer _storyTimer = new()
    {
        Interval = TimeSpan.FromSeconds(3),
    };
    /// <summary>Mirrors the server's idle timeout, shown in the power text.</summary>
    private int _idleMinutes = 30;

    /// <summary>Steps done when the current reading started, and when, for the ETA.</summary>
    private (long Id, DateTime Start, int Steps)? _rateStart;
    /// <summary>
    /// Id of the story the server says it is reading, replaced on every successful story load;
    /// StoryRow uses it to mark rows as running and to refuse starting a second story.
    /// </summary>
    private long? _readingStoryId;
    /// <summary>
    /// Makes LoadStoriesAsync non-reentrant, so timer ticks and button reloads never rebuild
    /// StoriesPanel at the same time.
    /// </summary>
    private bool _loadingStories;

    public ValnenoView(ClientSession session)
    {
        InitializeComponent();
        _session = session;
        FaceHost.Content = _face;

        _chat = new ValnenoChatControl(session);
        // Any mood other than "pensando" re-reads the memory list, so the list is refreshed each
        // time the chat leaves that state.
        _chat.MoodChanged += mood =>
        {
            _face.Mood = mood;
            if (mood != "pensando")
                _ = LoadMemoriesAsync();
        };
        _chat.ActionRequested += action => ActionRequested?.Invoke(action);
        ChatHost.Content = _chat;

        // Setting IsChecked from code raises no Click, so BubbleToggled is not fired at startup.
        BubbleCheck.IsChecked = ClientSettings.Current.ValnenoBubble;
        UpdatePower();

        // A tick that arrives while a load is still running returns at once because of the
        // _loadingStories guard.
        _storyTimer.Tick += async (_, _) => await LoadStoriesAsync();

        Loaded += async (_, _) =>
        {
            ValnenoPower.Changed += OnPowerChanged;
            _chat.FocusInput();
            // Memories and stories are started before the brain status is awaited, so the three
            // requests overlap; the greeting waits until all of them have finished.
            var memories = LoadMemoriesAsync();
            var stories = LoadStoriesAsync();
            await RefreshBrainStatusAsync();
            await memories;
            await stories;
            await _chat.GreetIfFirstTodayAsync();
        };
        Unloaded += (_, _) =>
        {
            ValnenoPower.Changed -= OnPowerChanged;
            // LoadStoriesAsync also checks IsLoaded before restarting the timer, so a load that
            // finishes after unloading cannot start polling again.
            _storyTimer.Stop();
        };
    }

    private void BubbleCheck_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a bool?, so both null and false count as off.
        var on = BubbleCheck.IsChecked == true;
        var settings = ClientSettings.Current;
        settings.ValnenoBubble = on;
        settings.Save();
        BubbleToggled?.Invoke(on);
    }

    /// <summary>Follows a power change made elsewhere, e.g. the bubble's button.</summary>
    private void OnPowerChanged(bool awake)
    {
        // BeginInvoke runs the update on this view's dispatcher. Going to sleep always shows
        // "dormido"; waking only replaces "dormido" with "feliz", so a mood such as "pensando" is
        // left as it is.
        Dispatcher.BeginInvoke(() =>
        {
            UpdatePower();
            if (!awake)
                _face.Mood = "dormido";
            else if (_face.Mood == "dormido")
                _face.Mood = "feliz";
        });
    }

    private void UpdatePower()
    {
        // An idle time of 30 shows "30 min". Exactly 60 shows "1 hora"; any other value, such as 90, shows "90 min".
        var wait = _idleMinutes == 60 ? "1 hora" : $"{_idleMinutes} min";
        PowerText.Text = ValnenoPower.Awake
            ? "Despierto. Se dormirá tras " + wait + " sin hablar."
            : "Durmiendo: no ocupa memoria. Se despierta al hablarle.";
        PowerButton.Content = ValnenoPower.Awake ? "Dormir ahora" : "Despertar";
    }

    private async void Power_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the request ends, so repeated clicks cannot overlap. The
        // finally block re-enables it on every path, including the early return after sleeping.
        PowerButton.IsEnabled = false;
        try
        {
            if (ValnenoPower.Awake)
            {
                var result = await IrisEndpoints.ValnenoPowerAsync(_session.Api, false);
                // Stores the state the server reports back rather than the requested one.
                ValnenoPower.Set(result.Awake);
                return;
            }
            // Waking loads the model into memory; the brain can take a while.
            _face.Mood = "pensando";
            PowerText.Text = "Despertando…";
            var woken = await IrisEndpoints.ValnenoPowerAsync(_session.Api, true);
            ValnenoPower.Set(woken.Awake);
            await RefreshBrainStatusAsync();
        }
        catch (Exception ex)
        {
            UiNotifications.Error("No se pudo cambiar el estado de Valneno: " + Ui.Describe(ex));
        }
        finally
        {
            PowerButton.IsEnabled = true;
            UpdatePower();
            if (!ValnenoPower.Awake)
                _face.Mood = "dormido";
        }
    }

    /// <summary>Learns which brain is running and whether it can see the database.</summary>
    private async Task RefreshBrainStatusAsync()
    {
        // Stays null only when both requests succeed and the history reports no BrainProblem;
        // otherwise it holds the text shown in ProblemBorder.
        string? problem = null;
        try
        {
            var state = await IrisEndpoints.ValnenoStateAsync(_session.Api);
            _idleMinutes = state.IdleMinutes;
            BrainText.Text = "Piensa con: " + state.Brain;
            ValnenoPower.Set(state.Awake);
            var history = await IrisEndpoints.ValnenoHistoryAsync(_session.Api);
            problem = history.BrainProblem;
        }
        catch (Exception ex)
        {
            // On failure _idleMinutes and BrainText keep their earlier values; only the problem
            // text and the mood change.
            problem = "no se pudo hablar con el núcleo (" + Ui.Describe(ex) + ")";
        }

        ProblemBorder.Visibility = problem == null ? Visibility.Collapsed : Visibility.Visible;
        ProblemText.Text = problem == null ? string.Empty : "Valneno está dormido: " + problem;
        // "feliz" needs both no problem and the awake state. For example, awake with a
        // BrainProblem still shows "dormido" together with the problem text.
        _face.Mood = problem == null && ValnenoPower.Awake ? "feliz" : "dormido";
        UpdatePower();
    }

    /// <summary>Facts come first: they are what he was deliberately told to remember.</summary>
    private async Task LoadMemoriesAsync()
    {
        IReadOnlyList<ValnenoMemory> all;
        try
        {
            all = (await IrisEndpoints.ValnenoMemoriesAsync(_session.Api)).Memories;
        }
        catch (Exception ex)
        {
            // A failed read replaces the list with the error text and leaves the summary count
            // out.
            MemoriesPanel.Children.Clear();
            MemoriesPanel.Children.Add(Muted("No se pudieron leer los recuerdos: " + Ui.Describe(ex)));
            return;
        }

        MemoriesPanel.Children.Clear();
        // Facts are shown in the reverse of the server's order. Summaries are only counted, and
        // memories of any other kind are not shown.
        var facts = all.Where(m => m.Kind == "fact").Reverse().ToList();
        var summaries = all.Count(m => m.Kind == "summary");

        // The empty message depends only on facts, so with no facts and 2 summaries the panel
        // shows the empty message followed by the summary line.
        if (facts.Count == 0)
            MemoriesPanel.Children.Add(Muted("Aún no ha guardado ningún recuerdo."));
        foreach (var memory in facts)
            MemoriesPanel.Children.Add(MemoryRow(memory));

        if (summaries > 0)
            MemoriesPanel.Children.Add(Muted(summaries == 1
                ? "Además recuerda 1 resumen de conversaciones pasadas."
                : $"Además recuerda {summaries} resúmenes de conversaciones pasadas."));
    }

    private FrameworkElement MemoryRow(ValnenoMemory memory)
    {
        var text = new TextBlock
        {
            Text = memory.Content,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

        var forget = new Button { Content = "\uE74D", ToolTip = "Olvidar", Width = 30, Height = 30, BorderThickness = new Thickness(0) };
        forget.SetResourceReference(FrameworkElement.StyleProperty, "IconButton");
        // Deletes by id and then reloads the whole list; on failure the row stays and an error is
        // shown.
        forget.Click += async (_, _) =>
        {
            try
            {
                await IrisEndpoints.DeleteValnenoMemoryAsync(_session.Api, memory.Id);
                await LoadMemoriesAsync();
            }
            catch (Exception ex)
            {
                UiNotifications.Error("No se pudo borrar el recuerdo: " + Ui.Describe(ex));
            }
        };

        // The text takes the star column so it wraps, and the forget button keeps its own size in
        // the auto column.
        var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(text);
        Grid.SetColumn(forget, 1);
        row.Children.Add(forget);

        var border = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 6, 6, 6),
            Margin = new Thickness(0, 3, 0, 3),
            Child = row,
        };
        border.SetResourceReference(Border.BackgroundProperty, "InputBackgroundBrush");
        return border;
    }

    private static TextBlock Muted(string text)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        block.SetResourceReference(FrameworkElement.StyleProperty, "MutedText");
        return block;
    }

    private async void AddMemory_Click(object sender, RoutedEventArgs e)
        => await AddMemoryAsync();

    private async void MemoryBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marked handled before the await, so Enter is not processed further by the TextBox.
            e.Handled = true;
            await AddMemoryAsync();
        }
    }

    private async Task AddMemoryAsync()
    {
        // Blank or whitespace-only input is ignored. The box is cleared only after the server
        // accepts the text, so a failed save keeps it for another try.
        var text = MemoryBox.Text.Trim();
        if (text.Length == 0)
            return;
        try
        {
            await IrisEndpoints.AddValnenoMemoryAsync(_session.Api, text);
            MemoryBox.Text = string.Empty;
            await LoadMemoriesAsync();
        }
        catch (Exception ex)
        {
            UiNotifications.Error("No se pudo guardar el recuerdo: " + Ui.Describe(ex));
        }
    }

    /// <summary>Stories waiting, reading, or already read, with the only buttons they need.</summary>
    private async Task LoadStoriesAsync()
    {
        // A call made while a load is already running is dropped, not queued. The flag is cleared
        // in finally, so an exception cannot leave it set.
        if (_loadingStories)
            return;
        _loadingStories = true;
        try
        {
            var result = await IrisEndpoints.ValnenoStoriesAsync(_session.Api);
            // Set before the rows are built because StoryRow reads it.
            _readingStoryId = result.ReadingStoryId;
            StoriesPanel.Children.Clear();

            if (result.Stories.Count == 0)
                StoriesPanel.Children.Add(Muted("Aún no hay ninguna historia."));
            foreach (var story in result.Stories)
                StoriesPanel.Children.Add(StoryRow(story));

            // Polling runs only while the server reports a story being read and the view is
            // loaded; a failed load also stops it.
            if (_readingStoryId != null && IsLoaded)
                _storyTimer.Start();
            else
                _storyTimer.Stop();
        }
        catch (Exception ex)
        {
            _storyTimer.Stop();
            StoriesPanel.Children.Clear();
            StoriesPanel.Children.Add(Muted("No se pudieron leer las historias: " + Ui.Describe(ex)));
        }
        finally
        {
            _loadingStories = false;
        }
    }

    private FrameworkElement StoryRow(ValnenoStory story)
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("es-ES");
        // A story counts as running if it is the server's current reading or its status is
        // "processing". Progress avoids dividing by zero: 45 of 120 steps gives 37.5, and 0 total
        // steps gives 0.
        var running = _readingStoryId == story.Id || story.Status == "processing";
        var percent = story.TotalSteps == 0 ? 0d : 100.0 * story.DoneSteps / story.TotalSteps;

        var title = new TextBlock
        {
            Text = story.Title,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

        // The date range appears only when both dates are present, with month names formatted in
        // es-ES.
        var span = story.FirstAt != null && story.LastAt != null
            ? " · " + story.FirstAt.Value.ToString("MMM yyyy", culture) + " – "
              + story.LastAt.Value.ToString("MMM yyyy", culture)
            : string.Empty;
        var by = Muted($"Con {story.Person} · {story.MessageCount.ToString("N0", culture)} mensajes{span}");

        string status;
        // "done" is checked before running, so a finished story never shows progress even if it is
        // still marked as reading.
        if (story.Status == "done")
            status = "Leída por completo. Valneno ya conoce esta historia.";
        else if (running)
            status = $"Leyendo… {percent:0.#} %" + Remaining(story);
        else if (story.Status == "error")
            status = "Se detuvo: " + story.Error;
        else
            status = story.DoneSteps == 0 ? "Lista para empezar." : $"En pausa · {percent:0.#} % leído.";
        var statusText = Muted(status);

        var bar = new ProgressBar
        {
            Value = percent,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = story.Status == "done" ? Visibility.Collapsed : Visibility.Visible,
        };
        bar.SetResourceReference(FrameworkElement.StyleProperty, "IrisProgressBar");

        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        if (story.Status != "done")
        {
            // Running shows "Pausar"; otherwise 0 steps done shows "Empezar" and any progress
            // shows "Continuar". The label and the captured running value last only until the next
            // reload rebuilds the rows.
            var toggle = SmallButton(running ? "Pausar" : story.DoneSteps == 0 ? "Empezar" : "Continuar",
                running ? "SecondaryButton" : "PrimaryButton");
            toggle.Click += async (_, _) =>
            {
                try
                {
                    if (running)
                        await IrisEndpoints.StoryActionAsync(_session.Api, story.Id, "pause");
                    // Only one story is read at a time, so say so instead of
                    // silently queueing behind another one.
                    else if (_readingStoryId is { } current && current != story.Id)
                        UiNotifications.Info("Valneno ya está leyendo otra historia. Páusela primero.");
                    else
                    {
                        await IrisEndpoints.StoryActionAsync(_session.Api, story.Id, "start");
                        // Clearing the baseline makes Remaining start a fresh rate measurement on
                        // the next render.
                        _rateStart = null;
                    }
                }
                catch (Exception ex)
                {
                    UiNotifications.Error(Ui.Describe(ex));
                }
                // Runs after a success or a caught failure, so the row always shows the server's
                // current state.
                await LoadStoriesAsync();
            };
            buttons.Children.Add(toggle);
        }

        var narrative = SmallButton(story.Narrative.Length == 0 ? "Escribir mi relato" : "Mi relato", "SecondaryButton");
        narrative.Click += async (_, _) =>
        {
            // A null result means the dialog was cancelled, and nothing is saved.
            var text = Dialogs.ValnenoStoryDialog.EditNarrative(Window.GetWindow(this), story.Title, story.Narrative);
            if (text == null)
                return;
            try
            {
                await IrisEndpoints.SaveStoryNarrativeAsync(_session.Api, story.Id, text);
                await LoadStoriesAsync();
            }
            catch (Exception ex)
            {
                UiNotifications.Error("No se pudo guardar el relato: " + Ui.Describe(ex));
            }
        };
        buttons.Children.Add(narrative);

        var remove = SmallButton("Eliminar", "GhostButton");
        remove.Click += async (_, _) =>
        {
            // Nothing is sent unless the owner confirms.
            if (!Dialogs.ConfirmDialog.Show(Window.GetWindow(this), "Eliminar historia",
                    "Valneno olvidará «" + story.Title + "» y todo lo que leyó de ella. " +
                    "Sus archivos originales no se tocan.", "Eliminar", danger: true))
                return;
            try
            {
                await IrisEndpoints.DeleteStoryAsync(_session.Api, story.Id);
                await LoadStoriesAsync();
            }
            catch (Exception ex)
            {
                UiNotifications.Error("No se pudo eliminar: " + Ui.Describe(ex));
            }
        };
        buttons.Children.Add(remove);

        var column = new StackPanel();
        column.Children.Add(title);
        column.Children.Add(by);
        column.Children.Add(bar);
        column.Children.Add(statusText);
        column.Children.Add(buttons);
        var border = new Border
        {
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 4, 0, 4),
            Child = column,
        };
        border.SetResourceReference(Border.BackgroundProperty, "InputBackgroundBrush");
        return border;
    }

    /// <summary>Rough ETA from the rate observed since this reading started.</summary>
    private string Remaining(ValnenoStory story)
    {
        var now = DateTime.UtcNow;
        // The baseline is reset when there is none, when it belongs to another story, or when
        // DoneSteps has fallen below it. The first render after a reset shows no estimate.
        if (_rateStart is not var (id, start, doneAt) || id != story.Id || story.DoneSteps < doneAt)
        {
            _rateStart = (story.Id, now, story.DoneSteps);
            return string.Empty;
        }
        var done = story.DoneSteps - doneAt;
        var elapsed = now - start;
        // An estimate needs at least 3 steps and 20 seconds since the baseline.
        if (done < 3 || elapsed.TotalSeconds < 20)
            return " · calculando cuánto falta…";
        // Seconds per step times the steps left. For example, 30 steps in 60 s with 160 left gives
        // 320 s, which Ceiling shows as "faltan unos 6 min".
        var left = TimeSpan.FromSeconds(elapsed.TotalSeconds / done * (story.TotalSteps - story.DoneSteps));
        if (left.TotalMinutes < 1)
            return " · casi listo";
        return left.TotalHours >= 1
            ? $" · faltan unas {left.TotalHours:0.#} h"
            : $" · faltan unos {Math.Ceiling(left.TotalMinutes):0} min";
    }

    private static Button SmallButton(string text, string style)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 6) };
        // A resource reference, so the button follows the style if that resource is replaced
        // later.
        button.SetResourceReference(FrameworkElement.StyleProperty, style);
        return button;
    }

    private async void NewStory_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Dialogs.ValnenoStoryDialog(_session) { Owner = Window.GetWindow(this) };
        // Returns when the dialog is cancelled or reports no created story.
        if (dialog.ShowDialog() != true || dialog.CreatedStoryId == null)
            return;
        _rateStart = null;
        await LoadStoriesAsync();
        // If the server is still reading another story, the new one is only saved, and the owner
        // is told to start it later.
        if (_readingStoryId is { } reading && reading != dialog.CreatedStoryId)
            UiNotifications.Info("La historia quedó guardada. Pulse «Empezar» cuando Valneno termine la que está leyendo.");
    }
}
