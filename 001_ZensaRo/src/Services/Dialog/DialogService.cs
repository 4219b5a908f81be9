/*
 * Shows MAUI alerts, yes/no confirmations and action sheets on whichever page is current at the
 * time of each call.
 */
namespace ZensaRo.Services.Dialog;

/// <summary>Shows alerts, confirmations and action sheets over the current page.</summary>
public class DialogService : IDialogService
{
    /// <summary>
    /// Uses the Shell's current page, or the first window's page when no Shell is current.
    /// </summary>
    private static Page CurrentPage => Shell.Current?.CurrentPage ?? Application.Current!.Windows[0].Page!;

    public Task ShowAlertAsync(string message, string title, string buttonLabel) =>
        CurrentPage.DisplayAlert(title, message, buttonLabel);

    public Task<bool> ShowConfirmationAsync(string message, string title) =>
        CurrentPage.DisplayAlert(title, message, "Yes", "No");

    public Task<string> ShowActionSheet(string title, string[] buttons) =>
        CurrentPage.DisplayActionSheet(title, "Cancel", null, buttons);
}
