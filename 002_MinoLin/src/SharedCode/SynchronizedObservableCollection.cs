using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace SharedCode.MvvmModels;

/// <summary>
/// An ObservableCollection whose changes are made under one lock, so rows can be added from a
/// reader's thread while a grid is bound to it. With UseContextPost the change notices are posted to
/// the SynchronizationContext the collection was created on (the UI thread) instead of raised on the
/// caller's thread.
/// </summary>
public class SynchronizedObservableCollection<T> : ObservableCollection<T>, IDisposable
{
    private readonly object _sync = new();
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;

    /// <summary>While true, no change notices are raised.</summary>
    public bool SuppressChangeNotifications { get; set; }

    /// <summary>Starts from the process-wide MinoLin.AllariaSettings.UseContextPost.</summary>
    public bool UseContextPost { get; set; } = MinoLin.AllariaSettings.UseContextPost;

    public void AddRange(IEnumerable<T> items) => ForEachThenReset(items, Add);

    public void RemoveRange(IEnumerable<T> items) => ForEachThenReset(items, item => Remove(item));

    /// <summary>Changes the collection item by item, then raises one Reset notice for all of it.</summary>
    private void ForEachThenReset(IEnumerable<T> items, Action<T> change)
    {
        bool suppress = SuppressChangeNotifications;
        SuppressChangeNotifications = true;
        foreach (T item in items.ToList()) change(item);
        SuppressChangeNotifications = suppress;
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    protected override void InsertItem(int index, T item) { lock (_sync) base.InsertItem(index, item); }
    protected override void RemoveItem(int index) { lock (_sync) base.RemoveItem(index); }
    protected override void SetItem(int index, T item) { lock (_sync) base.SetItem(index, item); }
    protected override void MoveItem(int oldIndex, int newIndex) { lock (_sync) base.MoveItem(oldIndex, newIndex); }
    protected override void ClearItems() { lock (_sync) base.ClearItems(); }

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        if (SuppressChangeNotifications) return;
        if (UseContextPost && _context is not null && SynchronizationContext.Current != _context)
            _context.Post(_ => base.OnCollectionChanged(e), null);
        else
            base.OnCollectionChanged(e);
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        if (!SuppressChangeNotifications) base.OnPropertyChanged(e);
    }

    public void Dispose()
    {
        Clear();
        GC.SuppressFinalize(this);
    }
}
