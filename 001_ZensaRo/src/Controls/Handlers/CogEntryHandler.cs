using Microsoft.Maui.Handlers;

namespace ZensaRo.Controls.Handlers;

/// <summary>The handler MauiProgram registers for CogEntry.</summary>
public class CogEntryHandler : EntryHandler
{
}
