/*
 * Declares awaitable dialogs: an alert with one button label, a confirmation yielding a bool, and
 * an action sheet yielding a string.
 */
using System.Threading.Tasks;

namespace ZensaRo.Services.Dialog;

public interface IDialogService
{
    Task ShowAlertAsync(string message, string title, string buttonLabel);

    Task<bool> ShowConfirmationAsync(string message, string title);

    Task<string> ShowActionSheet(string title, string[] buttons);
}
