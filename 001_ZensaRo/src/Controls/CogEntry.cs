namespace ZensaRo.Controls;

/// <summary>
/// The entry every scan field uses: scans go to the focused CogEntry, and CogEntryHandler draws it.
/// </summary>
public class CogEntry : Entry
{
}
