using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.IdentityModel.Tokens;
using ZensaRo.AttachedProperties;
using ZensaRo.Models;
using ZensaRo.Services;
using ZensaRo.Services.Dialog;
using ZensaRo.Services.Navigation;
using System.ComponentModel;
using System.Windows.Input;
using MinoLin;

namespace ZensaRo.ViewModels;

/// <summary>
/// Screen that records a physical count for one inventory item as a TransType 2 transaction. The
/// count is allowed only when the item has no pending quantity.
/// </summary>
public class PhysicalViewModel : Base.ViewModelBase
{
    private int _curPos;
    private InventoryEntryItem _invItem;
    private PhysicalQuantityEntryItem _qtyItem;
    /// <summary>
    /// The on-hand figures start empty. They are replaced by each ConfirmNoPendingInventory call
    /// and reset after a clear or a save.
    /// </summary>
    private InventoryOnHand _invOnHand = new InventoryOnHand();

    /// <summary> Allows the view to clear the boxes. </summary>
    public ICommand ClearCommand { get; private set; }
    /// <summary> Command that allows the view to save data. </summary>
    public ICommand SaveCommand { get; private set; }
    /// <summary> The current position of the cursor in the Entry box in the view. </summary>
    public int curPos
    {
        get => _curPos;
        set
        {
            _curPos = value;
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(curPos)));
        }
    }
    /// <summary> The inventory on hand for this inventory, in terms of quantity and quantity notes. </summary>
    public InventoryOnHand InvOnHand
    {
        get => _invOnHand;
        set => SetProperty(ref _invOnHand, value);
    }
    /// <summary> The inventory entry item that the view passed in. </summary>
    public InventoryEntryItem InvItem
    {
        get => _invItem;
        set => SetProperty(ref _invItem, value);
    }
    /// <summary> The physical quantity entry item that the view passed in. </summary>
    public PhysicalQuantityEntryItem QtyItem
    {
        get => _qtyItem;
        set => SetProperty(ref _qtyItem, value);
    }
    /// <summary> Create the view model, with a service to allow the user to create and view dialogs and navigate around the app. </summary>
    /// <param name="dialogService"> Service we use to create and view dialogs. </param>
    /// <param name="navigationService"> Service we use to navigate around the app. </param>
    public PhysicalViewModel(IDialogService dialogService, INavigationService navigationService)
            : base(dialogService, navigationService)
    {
        ClearCommand = new AsyncRelayCommand(ClearAsync);
        SaveCommand = new AsyncRelayCommand(SaveAsync);

        // The constructor blocks on the connection task. Both entry items share the one connection
        // it returns.
        PortalSqlCalls sqlCalls = GlobalData.GetAuthorizedPortalConnection().Result;
        this._invItem = new InventoryEntryItem(sqlCalls);
        this._qtyItem = new PhysicalQuantityEntryItem(sqlCalls);
    }

    public override async Task InitializeAsync()
    {
        await LoadBarcodeTransTable();
        RegisterMessenger();
        if (Microsoft.Maui.Controls.Application.Current is App app)
        {
            app.ResetIdleTimer();
        }
        await base.InitializeAsync();
    }

    // This method is used to register the messenger for the ViewModel.
    public void RegisterMessenger()
    {
        if (!WeakReferenceMessenger.Default.IsRegistered<Services.Messages.BarcodeScannedMessage>(this))
        {
            WeakReferenceMessenger.Default.Register<Services.Messages.BarcodeScannedMessage>(this, async (r, m) =>
            {
                await OnMessageReceived(r, m);
            });
        }
    }

    // This method is used to unregister the messenger for the ViewModel.
    public void UnregisterMessenger()
    {
        WeakReferenceMessenger.Default.Unregister<Services.Messages.BarcodeScannedMessage>(this);
    }

    /// <summary> Check that there is no pending transaction on this inventory item, so that we can safely update the quantity. </summary>
    /// <returns> bool that shows whether or not the inventory item has no pending transactions. </returns>
    private async Task<bool> ConfirmNoPendingInventory()
    {
        // Only on-hand quantity, value and pending quantity are requested here, without the
        // on-order figure.
        InventoryOnHand? inv = await Models.Lookup.GetInventoryOnHand(
                                                                await GlobalData.GetAuthorizedPortalConnection(),
                                                                intInventoryId: InvItem.InvItem.InventorId,
                                                                blnReturnBaseQty: true,
                                                                blnReturnBaseAmt: true,
                                                                blnReturnPendQty: true);
        // A null result is replaced with an empty object, so InvOnHand is never null after this
        // line.
        InvOnHand = inv ?? new InventoryOnHand();

        if (InvOnHand == null)
        {
            return false;
        }

        //Do not allow if there is pending activity
        if  ((InvOnHand.PendingQty ?? 0) != 0)
        {
            await OnFailedEntry(InvItem, $"Unable to set physical inventory. Pending activity was detected.\n\n" +
            $"Usage Pending: {(InvOnHand.PendingQty ?? 0).ToString("0.##")} {InvItem.InvItem.UnitText}");
            return false;
        }

        return true;
    }

    /// <summary> Check that the inventory item entry is valid, and update whether or not it is validated. </summary>
    /// <returns> bool that shows whether or not the inventory item is valid. </returns>
    public async Task<bool> SubmitInventory(bool isSaving = false)
    {
        bool isValid = false;
        try
        {
            isValid = await InvItem.Validate();
        }
        catch (Exception exC)
        {
            await OnFailedEntry(InvItem, exC.Message);
        }

        if (isValid)
        {
            isValid = await ConfirmNoPendingInventory();
        }

        if (!isValid)
        {
            return false;
        }

        // When the item is validated by scan rather than by save, the quantity box is prefilled
        // with the current on-hand amount, for example "37.00". During a save the user's typed
        // count is kept instead.
        if (!isSaving) QtyItem.DisplayedText = string.Format("{0:0.00}", InvOnHand.BaseQty) ?? "";

        return true;
    }

    /// <summary> Check that the physical quantity entry is valid, and update whether or not it is validated. </summary>
    /// <returns> bool that shows whether or not the physical quantity is valid. </returns>
    public async Task<bool> SubmitQuantity()
    {
        bool isValid = false;
        try
        {
            isValid = await QtyItem.Validate();
        }
        catch (Exception exC)
        {
            await OnFailedEntry(QtyItem, exC.Message);
        }

        if (!isValid)
        {
            return false;
        }

        return true;
    }

    /// <summary> Clear the screen by setting all entry box values to their default. </summary>
    /// <remarks> Allows the view to set the textbox back to the first line, Entry box back to the default type and blank text, and control values back to defaults. </remarks>
    protected async Task ClearAsync()
    {
        // Reset the idle timer
        if (Microsoft.Maui.Controls.Application.Current is App app)
            app.ResetIdleTimer();

        if (!isEnable)
        {
            return;
        }

        // The on-hand snapshot is cleared along with the entries, so a later save cannot reuse
        // figures from a different item.
        if (await DialogService.ShowConfirmationAsync("Do you really want to clear all values?", "Alert!"))
        {
            InvItem.ClearData();
            QtyItem.ClearData();
            InvOnHand = new InventoryOnHand();
            curPos = 0;
        }

        AfterSaveFocusEntry?.Focus();
    }

    /// <summary> Save the transaction to the database, and clears the screen. </summary>
    private async Task SaveAsync()
    {
        // Reset the idle timer
        if (Microsoft.Maui.Controls.Application.Current is App app)
            app.ResetIdleTimer();

        if (!isEnable)
        {
            return;
        }

        // Every exit path after this must restore ShowWait and isEnable. The OnFailedSave returns
        // rely on that helper for the reset.
        ShowWait = true;
        isEnable = false;

        // Check our network availability. If no network is available, return with no connection
        if (await CheckCurrentNetworkStatusAsync())
        {
            // Play error sound to alert the user that validation failed
            Services.AudioPlayer.PlayErrorSound();

            // Turn off wait icon
            ShowWait = false;
            isEnable = true;

            return;
        }

        if (CollectionUtilities.IsNullOrEmpty(InvItem.DisplayedText))
        {
            await OnFailedSave("Please enter an Inventory Item.");
            return;
        }

        if (CollectionUtilities.IsNullOrEmpty(QtyItem.DisplayedText))
        {
            await OnFailedSave("Please enter a Quantity.");
            return;
        }

        // Passing true prevents the quantity the user entered from being overwritten by the
        // on-hand prefill.
        if (!InvItem.IsValidated)
        {
            try
            {
                // Check that the inventory is valid
                if (!await SubmitInventory(true))
                {
                    ShowWait = false;
                    isEnable = true;
                    return;
                }
            }
            catch (Exception exC)
            {
                await OnFailedSave(exC.Message);
                return;
            }
        }

        if (!QtyItem.IsValidated)
        {
            try
            {
                if (!await SubmitQuantity())
                {
                    ShowWait = false;
                    isEnable = true;
                    return;
                }
            }
            catch (Exception exC)
            {
                await OnFailedSave(exC.Message);
                return;
            }
        }

        // finally do the save
        try
        {
            // The effective date comes from the database server's date with the time part dropped,
            // not from the device clock.
            object gotDate = await Transactions.PortalInterfaceCalls.ExecuteScalerAsync("select CAST(GETDATE() AS DATE)");

            if (gotDate == null)
            {
                await OnFailedSave("Unable to get date from database. Please check your connection and try again.");
                return;
            }

            DateTime effDate = (DateTime)gotDate;

            var InsertedItem = Transactions.NewRow();
            InsertedItem.EffDate = effDate;
            InsertedItem.TransType = (int)BarCodeTransType.Physical;
            // Quantity holds the counted amount. Rate and Amount record the on-hand quantity and
            // value at the time of the count, so the adjustment can be worked out later.
            InsertedItem.Quantity = QtyItem.Qty;
            InsertedItem.InvCodeId = InvItem.InvItem.InventorId;
            InsertedItem.UserId = GlobalData.UserId;
            InsertedItem.DeviceId = GlobalData.DeviceId;
            InsertedItem.Rate = InvOnHand.BaseQty;
            InsertedItem.Amount = InvOnHand.BaseAmt; // track the $ amount as of this adjustment


            // The entries and the snapshot are cleared only after a successful save. On failure
            // they remain for another attempt.
            if (await Transactions.UpdateAsync())
            {
                InvItem.ClearData();
                QtyItem.ClearData();
                InvOnHand = new InventoryOnHand();
                curPos = 0;

                await Services.AudioPlayer.PlaySuccessSaveSound();
            }
            else
            {
                await OnFailedSave("The transaction was not saved. Please check your information and try again.");
                return;
            }
        }
        catch
        {
            await OnFailedSave("An error occurred while saving to the database.");
            return;
        }

        ShowWait = false;
        isEnable = true;
        if (AfterSaveFocusEntry != null)
            { AfterSaveFocusEntry.Focus(); }
    }
}
