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
    // Reference is what the scan was made against, as the worker entered it (the mapped barcode for a
    // mapping); Quantity is the quantity, or a meter reading's mileage when it has no hours.
    private const string PendingScansSql =
        "SELECT t.[BarCodeTransId], t.[TransType], COALESCE(i.[Code], t.[MappingCode]) AS Code, " +
        "CASE t.[RefType] WHEN @p1 THEN a.[AcctNbr] WHEN @p2 THEN e.[Code] WHEN @p3 THEN CAST(t.[RefValueOne] AS VARCHAR(10)) " +
        "WHEN @p4 THEN h.[PONbr] ELSE t.[MappingCode] END AS Reference, COALESCE(t.[Quantity], t.[RefValueTwo]) AS Quantity, t.[EffDate] " +
        "FROM [BarCodeTrans] t LEFT JOIN [Inventor] i ON i.[InventorId] = t.[InvCodeId] " +
        "LEFT JOIN [GLAccts] a ON a.[AutoIncrementID] = t.[RefValueOne] LEFT JOIN [Equipmen] e ON e.[EquipmenId] = t.[RefValueOne] " +
        "LEFT JOIN [POHeader] h ON h.[POHeaderId] = t.[RefValueOne] WHERE t.[DeviceId] = @p0 ORDER BY t.[BarCodeTransId]";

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
            var table = await Lookup.ReadTableAsync<SimpleTransaction>(await GlobalData.GetAuthorizedPortalConnection(), PendingScansSql, GlobalData.DeviceId,
                (int)BarCodeReferenceType.Account, (int)BarCodeReferenceType.Equipment, (int)BarCodeReferenceType.WorkOrder, (int)BarCodeReferenceType.PurchaseOrder);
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
