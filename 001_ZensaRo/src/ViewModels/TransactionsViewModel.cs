using CommunityToolkit.Mvvm.Input;
using MinoLin;
using System.Windows.Input;
using ZensaRo.Models;
using ZensaRo.Services.Dialog;
using ZensaRo.Services.Navigation;
using ZensaRo.ViewModels.Base;

namespace ZensaRo.ViewModels;

/// <summary>This device's saved scans that the accounting system has not taken yet.</summary>
public class TransactionsViewModel : ViewModelBase
{
    private const string PendingScansSql =
        "SELECT t.[BarCodeTransId], t.[TransType], COALESCE(i.[Code], t.[MappingCode]) AS Code, t.[Quantity], t.[EffDate] " +
        "FROM [BarCodeTrans] t LEFT JOIN [Inventor] i ON i.[InventorId] = t.[InvCodeId] WHERE t.[DeviceId] = @p0 ORDER BY t.[BarCodeTransId]";

    private AllariaTable<SimpleTransaction> _transactionTable = new();
    private SimpleTransaction? _selectedRow;

    public TransactionsViewModel(IDialogService dialogService, INavigationService navigationService)
        : base(dialogService, navigationService)
    {
        DeleteTransactionCommand = new AsyncRelayCommand<SimpleTransaction>(DeleteTransactionAsync);
    }

    public AllariaTable<SimpleTransaction> TransactionTable { get => _transactionTable; set => SetProperty(ref _transactionTable, value); }

    public SimpleTransaction? SelectedRow { get => _selectedRow; set => SetProperty(ref _selectedRow, value); }

    public ICommand DeleteTransactionCommand { get; }

    /// <summary>Turns the screen to landscape for the grid and lists the scans.</summary>
    public override async Task InitializeAsync()
    {
#if ANDROID
        if (MainActivity.MainActivityInstance != null)
            MainActivity.MainActivityInstance.RequestedOrientation = global::Android.Content.PM.ScreenOrientation.Landscape;
#endif
        try
        {
            var table = await Lookup.ReadTableAsync<SimpleTransaction>(await GlobalData.GetAuthorizedPortalConnection(), PendingScansSql, GlobalData.DeviceId);
            // Rows are deleted from the table they were read from.
            table.BuildMapData(table.SqlResults, PendingScansSql, nameof(BarCodeTrans));
            TransactionTable = table;
        }
        catch (Exception e)
        {
            await OnFailedSave(e.Message);
        }
        await base.InitializeAsync();
    }

    /// <summary>Turns the screen back to portrait.</summary>
    public void RotateScreen()
    {
#if ANDROID
        if (MainActivity.MainActivityInstance != null)
            MainActivity.MainActivityInstance.RequestedOrientation = global::Android.Content.PM.ScreenOrientation.Portrait;
#endif
    }

    private async Task DeleteTransactionAsync(SimpleTransaction? row)
    {
        if (row == null || !await DialogService.ShowConfirmationAsync("Do you really want to delete this scan?", "Alert!"))
            return;
        try
        {
            TransactionTable.DeleteRow(row);
            await TransactionTable.UpdateAsync();
        }
        catch (Exception e)
        {
            await OnFailedSave(e.Message);
        }
    }
}
