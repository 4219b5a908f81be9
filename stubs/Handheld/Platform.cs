// The parts of MAUI's Android platform that the handheld stand-in provides with no device: the
// main-thread loop (dispatcher and synchronization context), Preferences kept in a file,
// connectivity that a command switches, and the handlers that give windows and views the focus.
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Handheld;

/// <summary>The app's main thread: everything posted to it runs when the device pumps it.</summary>
public sealed class MainLoop : SynchronizationContext, IDispatcher, IDispatcherProvider, System.ComponentModel.ISynchronizeInvoke
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread = Thread.CurrentThread;
    private int _running;

    /// <summary>Async void methods (event handlers, commands, messages) still running.</summary>
    public int Running => _running;

    /// <summary>Posted actions not yet run.</summary>
    public int Queued => _queue.Count;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new LoopTimer(this);

    public IDispatcher? GetForCurrentThread() => this;

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (!IsDispatchRequired) { d(state); return; }
        using var done = new ManualResetEventSlim();
        Dispatch(() => { try { d(state); } finally { done.Set(); } });
        done.Wait();
    }

    public bool InvokeRequired => IsDispatchRequired;

    public IAsyncResult BeginInvoke(Delegate method, object?[]? args)
    {
        var task = new TaskCompletionSource<object?>(method);
        Dispatch(() => task.SetResult(method.DynamicInvoke(args)));
        return task.Task;
    }

    public object? EndInvoke(IAsyncResult result) => ((Task<object?>)result).Result;

    public object? Invoke(Delegate method, object?[]? args) => EndInvoke(BeginInvoke(method, args));

    public override void OperationStarted() => Interlocked.Increment(ref _running);
    public override void OperationCompleted() => Interlocked.Decrement(ref _running);
    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs the next posted action, waiting up to <paramref name="wait"/> for one.</summary>
    public bool RunNext(TimeSpan wait, Action<Exception> onError)
    {
        if (!_queue.TryTake(out Action? action, wait)) return false;
        try { action(); }
        catch (Exception ex) { onError(ex); }
        return true;
    }

    private sealed class LoopTimer(MainLoop loop) : IDispatcherTimer
    {
        private Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ => loop.Dispatch(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}

/// <summary>Preferences kept as key=value lines in one file, so they last between runs.</summary>
public sealed class FilePreferences(string file) : IPreferences
{
    private readonly Dictionary<string, string> _values = File.Exists(file)
        ? File.ReadAllLines(file).Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1])
        : [];

    public bool ContainsKey(string key, string? sharedName = null) => _values.ContainsKey(key);

    public void Remove(string key, string? sharedName = null)
    {
        _values.Remove(key);
        Save();
    }

    public void Clear(string? sharedName = null)
    {
        _values.Clear();
        Save();
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        _values[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        Save();
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        _values.TryGetValue(key, out string? text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;

    private void Save() => File.WriteAllLines(file, _values.Select(p => $"{p.Key}={p.Value}"));
}

/// <summary>A Wi-Fi connection that the "network" command turns off and on.</summary>
public sealed class SwitchedConnectivity : IConnectivity
{
    private bool _on = true;

    public IEnumerable<ConnectionProfile> ConnectionProfiles => _on ? [ConnectionProfile.WiFi] : [];
    public NetworkAccess NetworkAccess => _on ? NetworkAccess.Internet : NetworkAccess.None;
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

    public void Switch(bool on)
    {
        _on = on;
        ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
    }
}

/// <summary>The app's services, plus the keyed alert and action-sheet presenters MAUI asks for.</summary>
public sealed class HostServices(IServiceProvider inner, HandheldDevice device) : IServiceProvider, IKeyedServiceProvider
{
    /// <summary>A page is given its platform as soon as it is built, before it is shown.</summary>
    public object? GetService(Type serviceType)
    {
        object? service = inner.GetService(serviceType);
        if (service is Page page)
            device.Attach(page);
        return service;
    }

    public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" => device.AlertPresenter,
        "Microsoft.Maui.Controls.DisplayActionSheet" => device.ActionSheetPresenter,
        _ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey)
    };

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for {serviceKey}.");
}

/// <summary>The window's handler: it carries the MauiContext with the app's services.</summary>
public sealed class WindowHandler() : ElementHandler<IElement, object>(new PropertyMapper<IElement>())
{
    protected override object CreatePlatformElement() => new();
}

/// <summary>A view's handler that answers Focus and Unfocus, moving the one focus of the screen.</summary>
public sealed class FocusHandler(HandheldDevice device) : ViewHandler<IView, object>(new PropertyMapper<IView>(), new CommandMapper<IView, IViewHandler>
{
    ["Focus"] = (handler, view, request) =>
    {
        ((FocusHandler)handler).HandheldDevice.MoveFocus(view);
        (request as FocusRequest)?.TrySetResult(true);
    },
    ["Unfocus"] = (handler, view, _) => ((FocusHandler)handler).HandheldDevice.MoveFocus(null)
})
{
    public HandheldDevice HandheldDevice { get; } = device;

    protected override object CreatePlatformView() => new();
}

/// <summary>The font sizes that named sizes ("Small", "Medium", ...) stand for on Android.</summary>
public sealed class NamedFontSizes : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Small or NamedSize.Default => 14,
        NamedSize.Medium => 17,
        NamedSize.Large => 22,
        NamedSize.Caption => 12,
        NamedSize.Title => 24,
        NamedSize.Header => 96,
        _ => 16
    };
}
