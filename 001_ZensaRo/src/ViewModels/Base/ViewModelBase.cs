using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using MinoLin;
using OfflineTransactions.Handlers;
using ZensaRo.AttachedProperties;
using ZensaRo.Controls;
using ZensaRo.Models;
using ZensaRo.Services;
using ZensaRo.Services.Dialog;
using ZensaRo.Services.Messages;
using ZensaRo.Services.Navigation;

namespace ZensaRo.ViewModels.Base;

/// <summary>
/// What every screen shares: the settings, the wait overlay and enabled state, the snackbar,
/// scan routing, failure reporting, the network check and the BarCodeTrans table saves go into.
/// </summary>
public class ViewModelBase(IDialogService dialogService, INavigationService navigationService) : ObservableObject, IViewModelBase
{
    private bool _showWait;
    private bool _isEnable = true;

    public IDialogService DialogService { get; } = dialogService;

    public INavigationService NavigationService { get; } = navigationService;

    public GlobalSettings GlobalData => GlobalSettings.Instance;

    public bool IsBusy { get; private set; }

    public bool IsInitialized { get; set; }

    /// <summary>Shows the spinner overlay.</summary>
    public bool ShowWait
    {
        get => _showWait;
        set => SetProperty(ref _showWait, value);
    }

    /// <summary>False while a save or lookup runs, which disables the entries and commands.</summary>
    public bool isEnable
    {
        get => _isEnable;
        set => SetProperty(ref _isEnable, value);
    }

    /// <summary>The snackbar shown last.</summary>
    public ISnackbar? snackbar { get; private set; }

    /// <summary>The saves of this screen; LoadBarcodeTransTable prepares it.</summary>
    public AllariaTable<BarCodeTrans> Transactions { get; private set; } = new();

    /// <summary>The entry that takes the focus after a save or clear.</summary>
    public Entry? AfterSaveFocusEntry { get; set; }

    /// <summary>The x:Name of the page layout whose focused CogEntry takes scans.</summary>
    public string TopLayoutName { get; set; } = string.Empty;

    public virtual Task InitializeAsync()
    {
        IsInitialized = true;
        return Task.CompletedTask;
    }

    public virtual void ApplyQueryAttributes(IDictionary<string, object> query)
    {
    }

    public async Task ShowSnackbar(string message)
    {
        snackbar = Snackbar.Make(message, duration: TimeSpan.FromSeconds(5));
        snackbar.Dismissed += OnSnackbarDismissed;
        await snackbar.Show();
    }

    protected virtual void OnSnackbarDismissed(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// A scan goes to the focused CogEntry of the page layout named TopLayoutName and completes it
    /// as Enter would, so the page validates it; releasing the trigger completes the focused entry.
    /// </summary>
    public virtual Task OnMessageReceived(object recipient, BarcodeScannedMessage message)
    {
        if (!message.IsScan)
        {
            if (message.Trigger == TriggerPosition.Up)
                TriggerNavigator.SubmitCurrentScan();
            return Task.CompletedTask;
        }
        var layout = Shell.Current?.CurrentPage?.FindByName<Layout>(TopLayoutName);
        var entry = layout?.GetVisualTreeDescendants().OfType<CogEntry>().FirstOrDefault(e => e.IsFocused);
        if (entry == null)
            return Task.CompletedTask;
        EntryItem? item = EntryProperties.GetEntryItem(entry);
        if (item != null)
            item.ScannedBarcodeValue = message.Value;
        entry.Text = message.Value;
        entry.SendCompleted();
        return Task.CompletedTask;
    }

    /// <summary>Reports a field that failed validation.</summary>
    public async Task OnFailedEntry(EntryItem entryItem, string message)
    {
        AudioPlayer.PlayErrorSound();
        await ShowSnackbar(message);
    }

    /// <summary>Reports a save that failed, and gives the screen back to the user.</summary>
    public async Task OnFailedSave(string message)
    {
        ShowWait = false;
        isEnable = true;
        AudioPlayer.PlayErrorSound();
        await ShowSnackbar(message);
    }

    /// <summary>True, with a snackbar saying so, when there is no network to reach the portal.</summary>
    public async Task<bool> CheckCurrentNetworkStatusAsync()
    {
        GlobalData.NetworkStatus = Connectivity.Current.NetworkAccess;
        if (GlobalData.NetworkStatus is not (NetworkAccess.None or NetworkAccess.Unknown))
            return false;
        await ShowSnackbar("No network connection. Please check your connection and try again.");
        return true;
    }

    /// <summary>Prepares Transactions, empty, so NewRow and UpdateAsync insert into BarCodeTrans.</summary>
    public async Task LoadBarcodeTransTable()
    {
        Transactions = new AllariaTable<BarCodeTrans>(await GlobalData.GetAuthorizedPortalConnection());
        await Transactions.PrepareAllariaQueryOnly("SELECT * FROM [BarCodeTrans] WHERE 1 = 0");
    }
}
