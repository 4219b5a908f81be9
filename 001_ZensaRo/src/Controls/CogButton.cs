namespace ZensaRo.Controls;

/// <summary>
/// A button that can take the focus after the last field of a page, drawn by CogButtonHandler.
/// </summary>
public class CogButton : Button
{
}
