namespace OfflineTransactions.Handlers;

/// <summary>What the scanner's trigger key does when it is released.</summary>
public static class TriggerNavigator
{
    /// <summary>Completes the focused entry of the current page, as Enter would.</summary>
    public static void SubmitCurrentScan()
    {
        var page = Shell.Current?.CurrentPage;
        page?.GetVisualTreeDescendants().OfType<Entry>().FirstOrDefault(entry => entry.IsFocused)?.SendCompleted();
    }
}
