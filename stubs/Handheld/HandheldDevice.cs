// The handheld stand-in's device: creates the real app with MauiProgram.CreateMauiApp(), lets App
// create its window, does what MAUI's Android platform would, and carries out the commands a
// person gives it in place of the screen, the keys and the scanner.
using System.Collections;
using System.Reflection;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Syncfusion.Maui.DataGrid;
using ZensaRo.Services.Messages;

namespace Handheld;

public sealed class HandheldDevice
{
    public const string Prompt = "zensaro> ";
    private const BindingFlags Internal = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    private readonly TextWriter _out;
    private readonly MainLoop _loop = new();
    private readonly SwitchedConnectivity _network = new();
    private readonly string _dataFolder;
    private IMauiContext _context = null!;
    private Window _window = null!;
    private TaskCompletionSource<string>? _answer;
    private IView? _focused;
    private Page? _shown;
    private Task _navigation = Task.CompletedTask;
    private readonly Dictionary<int, View> _cells = [];

    public HandheldDevice(string dataFolder, TextWriter output)
    {
        _dataFolder = dataFolder;
        _out = output;
        AlertPresenter = async (page, alert) =>
        {
            _out.WriteLine($"[alert] {alert.Title}: {alert.Message} ({string.Join("/", new[] { alert.Accept, alert.Cancel }.Where(b => b != null))})");
            string reply = await Ask();
            // Where MAUI shows an alert and gives true only when its accept button is tapped, this
            // presenter waits for the next command line instead: it gives true only when that line
            // equals the Accept text, ignoring case, and false for any other reply, including an
            // empty one or an alert with no Accept button.
            return alert.Accept != null && string.Equals(reply, alert.Accept, StringComparison.OrdinalIgnoreCase);
        };
        ActionSheetPresenter = async (page, sheet) =>
        {
            _out.WriteLine($"[choose] {sheet.Title}: {string.Join(" | ", sheet.Buttons.Append(sheet.Cancel))}");
            string reply = await Ask();
            // Where MAUI gives the text of the tapped button, this takes the first button whose
            // text contains the typed reply, ignoring case. An empty reply, or one that no button
            // contains, gives sheet.Cancel, which may itself be null.
            return sheet.Buttons.FirstOrDefault(b => reply.Length > 0 && b.Contains(reply, StringComparison.OrdinalIgnoreCase)) ?? sheet.Cancel;
        };
    }

    public Func<Page, AlertArguments, Task<bool>> AlertPresenter { get; }
    public Func<Page, ActionSheetArguments, Task<string>> ActionSheetPresenter { get; }

    private Shell Shell => (Shell)_window.Page!;
    private Page Page => Shell.CurrentPage;

    /// <summary>Starts the app as Android would and shows its first screen.</summary>
    public void Start()
    {
        Directory.CreateDirectory(_dataFolder);
        SynchronizationContext.SetSynchronizationContext(_loop);
        DispatcherProvider.SetCurrent(_loop);
        typeof(Preferences).GetMethod("SetDefault", Internal)!.Invoke(null, [new FilePreferences(Path.Combine(_dataFolder, "preferences.txt"))]);
        typeof(Connectivity).GetMethod("SetCurrent", Internal)!.Invoke(null, [_network]);

        DependencyService.Register<Microsoft.Maui.Controls.Internals.IFontNamedSizeService, NamedFontSizes>();
        MauiApp mauiApp = ZensaRo.MauiProgram.CreateMauiApp();
        _context = new MauiContext(new HostServices(mauiApp.Services, this));
        var app = (IApplication)mauiApp.Services.GetRequiredService<IApplication>();
        _window = (Window)app.CreateWindow(new ActivationState(_context));
        var handler = new WindowHandler();
        handler.SetMauiContext(_context);
        _window.Handler = handler;
        object alerts = typeof(Window).GetProperty("AlertManager", Internal)!.GetValue(_window)!;
        alerts.GetType().GetMethod("Subscribe", Internal | BindingFlags.Public)!.Invoke(alerts, null);
        Attach(_window);
        ShowContent();
        WaitIdle();
    }

    /// <summary>Carries out one command line, then waits until the app is idle. False on quit.</summary>
    public bool Run(string line)
    {
        line = line.Trim();
        // The app's idle timer ticks on the main thread, as Android's would.
        if (typeof(ZensaRo.App).GetField("IdleTimer", Internal)?.GetValue(Application.Current) is System.Timers.Timer timer)
            timer.SynchronizingObject = _loop;
        // What the app queued while the device waited for this line (the idle timer's return to
        // Login) has run on the device by now.
        if (_loop.Queued > 0) WaitIdle();
        if (_answer != null)
        {
            TaskCompletionSource<string> answer = _answer;
            _answer = null;
            answer.SetResult(line);
            WaitIdle();
            return true;
        }
        string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Length > 0 ? line[words[0].Length..].Trim() : string.Empty;
        try
        {
            switch (words.FirstOrDefault()?.ToLowerInvariant())
            {
                case null: break;
                case "quit": return false;
                case "show": Show(); break;
                case "type":
                    Entry typed = Find<Entry>(words[1]);
                    typed.Focus();
                    typed.Text = words.Length > 2 ? words[2] : string.Empty;
                    break;
                case "enter":
                    Entry entered = Find<Entry>(rest);
                    entered.Focus();
                    entered.SendCompleted();
                    break;
                case "focus": Find<VisualElement>(rest).Focus(); break;
                case "tap": Tap(words[1], words.Length > 2 ? int.Parse(words[2]) : 0); break;
                case "pick":
                    Picker picker = Find<Picker>(words[1]);
                    picker.SelectedIndex = picker.Items.IndexOf(words[2]);
                    break;
                case "scan":
                    (Application.Current as ZensaRo.App)?.ResetIdleTimer();
                    WeakReferenceMessenger.Default.Send(new BarcodeScannedMessage(rest, true, TriggerPosition.Up));
                    break;
                case "trigger":
                    bool down = words[1] == "down";
                    if (down) (Application.Current as ZensaRo.App)?.ResetIdleTimer();
                    WeakReferenceMessenger.Default.Send(new BarcodeScannedMessage(string.Empty, false, down ? TriggerPosition.Down : TriggerPosition.Up));
                    break;
                case "open":
                    if (((IFlyoutView)Shell).FlyoutBehavior != FlyoutBehavior.Flyout)
                        throw new InvalidOperationException("The flyout is shut on this screen.");
                    ShellContent content = Shell.Items.SelectMany(i => i.Items).SelectMany(s => s.Items)
                        .First(c => c.FlyoutItemIsVisible && string.Equals(c.Title, rest, StringComparison.OrdinalIgnoreCase));
                    _navigation = Shell.GoToAsync("//" + content.Route);
                    break;
                case "back": _navigation = Shell.GoToAsync(".."); break;
                case "network": _network.Switch(words[1] == "on"); break;
                default:
                    _out.WriteLine("Commands: show | type NAME TEXT | enter NAME | focus NAME | tap NAME-OR-TEXT [ROW] | pick NAME ITEM |");
                    _out.WriteLine("          scan VALUE | trigger down|up | open Home|Pending Scans | back | network off|on | quit");
                    break;
            }
        }
        catch (Exception ex)
        {
            _out.WriteLine($"[device] {ex.Message}");
        }
        WaitIdle();
        return true;
    }

    /// <summary>Moves the screen's one focus to <paramref name="view"/> (none when null).</summary>
    public void MoveFocus(IView? view)
    {
        if (_focused != null && _focused != view) _focused.IsFocused = false;
        _focused = view;
        if (view != null) view.IsFocused = true;
    }

    private Task<string> Ask()
    {
        _answer = new TaskCompletionSource<string>();
        return _answer.Task;
    }

    /// <summary>Runs the main loop until nothing is queued or running, or a dialog waits for the user.</summary>
    private void WaitIdle()
    {
        DateTime giveUp = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < giveUp)
        {
            ShowContent();
            bool settled = (_loop.Running == 0 && _navigation.IsCompleted) || _answer != null;
            // Unlike a device, where the main thread runs without pause, app work posted to this
            // loop runs only while this method pumps it between commands. It returns once an empty
            // wait finds the app settled, or after 60 seconds of pumping even if work is still
            // queued.
            if (!_loop.RunNext(TimeSpan.FromMilliseconds(settled ? 200 : 20), ex => _out.WriteLine($"[app error] {ex.Message}")) && settled)
                return;
        }
    }

    /// <summary>After a navigation to one of the shell's own pages, builds that page as the platform does.</summary>
    private void ShowContent()
    {
        if (Shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
            content.GetOrCreateContent();
        Page? page = Shell.CurrentPage;
        if (page == _shown) return;
        // The page leaves the screen and the new one is loaded on it, which makes Shell send
        // its NavigatedTo.
        if (_shown != null) typeof(VisualElement).GetMethod("SendUnloaded", Internal, [])!.Invoke(_shown, null);
        _shown = page;
        if (page != null) typeof(VisualElement).GetMethod("SendLoaded", Internal, [])!.Invoke(page, null);
    }

    /// <summary>Gives every new page the platform and every new entry and button a handler.</summary>
    public void Attach(Element element)
    {
        foreach (Element e in Descendants(element).Prepend(element))
        {
            if (e is Page page)
                typeof(VisualElement).GetProperty("IsPlatformEnabled", Internal)!.SetValue(page, true);
            else if (e is Entry or Button or ImageButton or Picker && ((VisualElement)e).Handler == null)
            {
                var handler = new FocusHandler(this);
                handler.SetMauiContext(_context);
                ((VisualElement)e).Handler = handler;
            }
        }
    }

    private static IEnumerable<Element> Descendants(Element element) =>
        ((IElementController)element).LogicalChildren.SelectMany(child => Descendants(child).Prepend(child));

    private T Find<T>(string name) where T : class =>
        Page.FindByName(name) as T
        ?? VisibleViews(Page).OfType<T>().FirstOrDefault(v => v is Button b && b.Text == name)
        ?? throw new ArgumentException($"No {typeof(T).Name.ToLowerInvariant()} named {name} on this screen.");

    private void Tap(string name, int row)
    {
        View tapped = row > 0
            ? Descendants(_cells[row]).Prepend(_cells[row]).OfType<View>()
                .First(v => v.StyleId == name || v.GetType().GetProperty("Text")?.GetValue(v) as string == name)
            : Find<View>(name);
        if (tapped is not IButtonController button || !tapped.IsEnabled)
            throw new ArgumentException($"{name} cannot be tapped.");
        button.SendClicked();
    }

    private static IEnumerable<IVisualTreeElement> VisibleViews(IVisualTreeElement element) =>
        element is SfDataGrid ? [] : element.GetVisualChildren().Where(c => c is not VisualElement { IsVisible: false })
            .SelectMany(c => VisibleViews(c).Prepend(c));

    /// <summary>Prints what the screen shows.</summary>
    private void Show()
    {
        Page page = Page;
        Dictionary<object, string> names = page.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
            .Select(f => (field: f.Name, value: f.GetValue(page))).Where(f => f.value is Element)
            .GroupBy(f => f.value!).ToDictionary(g => g.Key, g => g.First().field);
        _out.WriteLine($"[{page.Title}]");
        foreach (IVisualTreeElement view in VisibleViews(page))
        {
            string name = names.TryGetValue(view, out string? n) ? n + " " : string.Empty;
            string marks = (view == _focused ? " *" : string.Empty) + (view is VisualElement { IsEnabled: false } ? " (disabled)" : string.Empty);
            switch (view)
            {
                case Entry entry: _out.WriteLine($"  entry {name}\"{entry.Text}\"{marks}"); break;
                case Label { Text.Length: > 0 } label: _out.WriteLine($"  label \"{label.Text}\""); break;
                case Button button: _out.WriteLine($"  button {name}\"{button.Text}\"{marks}"); break;
                case ImageButton: _out.WriteLine($"  image button {name.Trim()}{marks}"); break;
                case Picker picker: _out.WriteLine($"  picker {name}\"{picker.SelectedItem switch { null => "", _ => picker.Items[picker.SelectedIndex] }}\""); break;
                case ZensaRo.Controls.SpinnerOverlay: _out.WriteLine("  (please wait)"); break;
                case SfDataGrid grid: ShowGrid(grid); break;
            }
        }
    }

    private void ShowGrid(SfDataGrid grid)
    {
        foreach (View old in _cells.Values) grid.RemoveLogicalChild(old);
        _cells.Clear();
        _out.WriteLine("  " + string.Join(" | ", grid.Columns.Select(c => c.HeaderText)));
        int row = 0;
        foreach (object item in grid.ItemsSource ?? Array.Empty<object>())
        {
            row++;
            var cells = grid.Columns.Select(column =>
            {
                if (column is DataGridTemplateColumn { CellTemplate: not null } template)
                {
                    var cell = (View)template.CellTemplate.CreateContent();
                    cell.BindingContext = item;
                    grid.AddLogicalChild(cell);
                    _cells[row] = cell;
                    return $"[{cell.StyleId}]";
                }
                object? value = item.GetType().GetProperty(column.MappingName)?.GetValue(item);
                return value is DateTime date && column is DataGridDateColumn dated ? date.ToString(dated.Format) : Convert.ToString(value) ?? string.Empty;
            });
            _out.WriteLine($"  row {row}: " + string.Join(" | ", cells));
        }
    }
}
