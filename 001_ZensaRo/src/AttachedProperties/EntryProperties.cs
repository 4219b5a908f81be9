namespace ZensaRo.AttachedProperties;

/// <summary>
/// Attaches an entry's EntryItem to it, so a scan can be handed to the item of whichever entry
/// has the focus.
/// </summary>
public static class EntryProperties
{
    public static readonly BindableProperty EntryItemProperty =
        BindableProperty.CreateAttached("EntryItem", typeof(EntryItem), typeof(EntryProperties), null, BindingMode.TwoWay);

    public static EntryItem? GetEntryItem(BindableObject view) => (EntryItem?)view.GetValue(EntryItemProperty);

    public static void SetEntryItem(BindableObject view, EntryItem? value) => view.SetValue(EntryItemProperty, value);
}
