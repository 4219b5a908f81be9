using Microsoft.Maui.Handlers;

namespace ZensaRo.Controls.Handlers;

/// <summary>
/// The handler MauiProgram registers for CogButton; its Android part lets the native button take
/// the focus in touch mode.
/// </summary>
public partial class CogButtonHandler : ButtonHandler
{
}
