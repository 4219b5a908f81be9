/*
 * Backs a receiving screen where a user enters or scans a purchase order, an inventory item, a
 * quantity and a unit price, and saves them as one Receive transaction row. The four entry items
 * share one authorized portal connection fetched in the constructor. Each Submit method validates
 * one entry, and the purchase order and inventory checks both go through ValidateInvInPo, which
 * loads the matching purchase order line into POLine for FillQtyAndPrice to prefill from.
 * SaveAsync validates every entry still unvalidated in a fixed order, writes the row, and clears
 * the line entries on success.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Maui.Controls;
using ZensaRo.AttachedProperties;
using ZensaRo.Models;
using ZensaRo.Services;
using ZensaRo.Services.Dialog;
using ZensaRo.Services.Messages;
using ZensaRo.Services.Navigation;
using ZensaRo.ViewModels.Base;
using MinoLin;

namespace ZensaRo.ViewModels;

public class ReceiveViewModel : ViewModelBase
{
    public ReceiveViewModel(IDialogService dialogService, INavigationService navigationService) : base(dialogService, navigationService)
    {
        this.ClearCommand = new AsyncRelayCommand(ClearAsync);
        this.SaveCommand = new AsyncRelayCommand(SaveAsync);
        // The constructor cannot await, so it blocks on the connection task; all four entry items
        // are built on this one connection.
        var portalConnection = GlobalData.GetAuthorizedPortalConnection().Result;
        // Field initializers run before the constructor body, so _validTypes is already filled
        // here and limits this entry to purchase order references only.
        _purchaseOrderItem = new PurchaseOrderEntryItem(portalConnection, _validTypes);
        _invItem = new InventoryEntryItem(portalConnection);
        _qtyItem = new QuantityEntryItem(portalConnection);
        _priceItem = new PriceEachEntryItem(portalConnection);
    }

    public ICommand ClearCommand { get; private set; }

    public ICommand SaveCommand { get; private set; }

    /// <summary>
    /// Resetting this to 0 after a clear or save is the cue for the view to return to its first
    /// entry position.
    /// </summary>
    public int curPos
    {
        get { return _curPos; }

        set
        {
            _curPos = value;
            base.OnPropertyChanged(new PropertyChangedEventArgs("curPos"));
        }
    }

    public string TxtTotalPrice
    {
        get { return _txtTotalPrice; }

        set
        {
            _txtTotalPrice = value;
            base.OnPropertyChanged(new PropertyChangedEventArgs("TxtTotalPrice"));
        }
    }

    public InventoryEntryItem InvItem
    {
        get { return _invItem; }

        set { base.SetProperty(ref _invItem, value, "InvItem"); }
    }

    public PurchaseOrderEntryItem PurchaseOrderItem
    {
        get { return _purchaseOrderItem; }

        set { base.SetProperty(ref _purchaseOrderItem, value, "PurchaseOrderItem"); }
    }

    public QuantityEntryItem QtyItem
    {
        get { return _qtyItem; }

        set { base.SetProperty(ref _qtyItem, value, "QtyItem"); }
    }

    public PriceEachEntryItem PriceItem
    {
        get { return _priceItem; }

        set { base.SetProperty(ref _priceItem, value, "PriceItem"); }
    }

    public POLines POLine { get; set; }

    private int _curPos = 0;

    /// <summary>
    /// Starts at the same text UpdateTotalPrice falls back to when it cannot compute a total.
    /// </summary>
    private string _txtTotalPrice = "0.00";

    private List<BarCodeReferenceType> _validTypes = new() { BarCodeReferenceType.PurchaseOrder };

    private PurchaseOrderEntryItem _purchaseOrderItem;

    private InventoryEntryItem _invItem;

    private PriceEachEntryItem _priceItem;

    private QuantityEntryItem _qtyItem;

    public override async Task InitializeAsync()
    {
        await LoadBarcodeTransTable();
        RegisterMessenger();
        (Application.Current as App)?.ResetIdleTimer();
        await base.InitializeAsync();
    }

    public void RegisterMessenger()
    {
        // The check stops a second handler from being added when InitializeAsync runs again for
        // the same instance.
        if (!WeakReferenceMessenger.Default.IsRegistered<BarcodeScannedMessage>(this))
        {
            WeakReferenceMessenger.Default.Register(this, async delegate (object r, BarcodeScannedMessage m)
            {
                await OnMessageReceived(r, m);
            });
        }
    }

    public void UnregisterMessenger()
    {
        WeakReferenceMessenger.Default.Unregister<BarcodeScannedMessage>(this);
    }

    /// <summary>
    /// Computes quantity times unit price from the displayed texts; for example "3" and "2.50" give
    /// 7.50, formatted with the current culture's currency format.
    /// </summary>
    public void UpdateTotalPrice()
    {
        if (PriceItem.DisplayedText.IsNullOrEmpty() || QtyItem.DisplayedText.IsNullOrEmpty())
        {
            TxtTotalPrice = "0.00";
            return;
        }
        decimal qty = 0;
        decimal price = 0.00m;
        var qtyParsed = decimal.TryParse(QtyItem.DisplayedText, out qty);
        // The price is parsed only when the quantity parsed; an unparsable price stays 0, so the
        // total shows a zero currency amount rather than "0.00".
        if (qtyParsed)
        {
            decimal.TryParse(PriceItem.DisplayedText, out price);
        }
        if (qtyParsed)
        {
            this.TxtTotalPrice = (qty * price).ToString("C2");
            return;
        }
        TxtTotalPrice = "0.00";
    }

    /// <summary>
    /// Prefills the quantity and price after an inventory item is accepted, preferring the purchase
    /// order line found by ValidateInvInPo.
    /// </summary>
    private async Task FillQtyAndPrice()
    {
        if (POLine != null)
        {
            QtyItem.DisplayedText = $"{POLine?.Quantity:0.00}" ?? "";
            PriceItem.DisplayedText = $"{POLine?.PriceEach:0.00}" ?? "";
        }
        else
        {
            // Without a purchase order line, only the price is filled, as average cost from the
            // on-hand totals; the quantity is left as entered.
            var qoh = await Lookup.GetInventoryOnHand(
                Transactions.PortalInterfaceCalls,
                null,
                InvItem.InvItem.InventorId,
                overallOnly: false,
                includeBinLocationOnly: true,
                includeBranchOnly: false);
            // When no on-hand data comes back, the price text keeps whatever it held before.
            if (qoh != null)
            {
                // For example BaseAmt 125 and BaseQty 50 give "2.50"; a zero or missing quantity
                // sets "0.00" so the division never runs.
                if (qoh.BaseQty != null && qoh.BaseQty != 0)
                {
                    PriceItem.DisplayedText = $"{qoh.BaseAmt / qoh.BaseQty:0.00}" ?? "";
                }
                else
                {
                    PriceItem.DisplayedText = "0.00";
                }
            }
        }
    }

    private async Task<bool> ValidateInvInPo()
    {
        // see if the item is on the purchase order if it's from the purchase order and that po is entered
        if (PurchaseOrderItem.RefData != 0 && InvItem.IsValidated)
        {
            try
            {
                var portalConnection = await GlobalData.GetAuthorizedPortalConnection();
                POLine = await Lookup.LookupPurchaseOrderLine(PurchaseOrderItem.DisplayedText, InvItem.InvItem.Code, portalConnection);
            }
            catch
            {
                await base.OnFailedEntry(InvItem, "An error occurred looking up purchase order info.");
                return false;
            }
            // A successful lookup that finds no line still fails the entry, and POLine stays null
            // for later steps.
            if (POLine == null)
            {
                await base.OnFailedEntry(InvItem,
                    "The inventory item entered was not found on the entered Purchase Order. Please select an item that is on the Purchase Order or enter a different Purchase Order.");
                return false;
            }
        }

        // With no purchase order reference, or with the item not yet validated, the check passes
        // without a lookup.
        return true;
    }

    /// <summary>
    /// An exception from Validate is shown against the purchase order entry and counts as a
    /// failure; the line check runs only after a successful validation.
    /// </summary>
    public async Task<bool> SubmitPurchaseOrder()
    {
        var isValid = false;
        try
        {
            isValid = await PurchaseOrderItem.Validate();
        }
        catch (Exception ex)
        {
            await OnFailedEntry(PurchaseOrderItem, ex.Message);
        }

        if (isValid)
        {
            isValid = await ValidateInvInPo();
        }

        if (!isValid)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// With isSaving true the quantity and price prefill is skipped, so a save does not overwrite
    /// values the user has already typed.
    /// </summary>
    public async Task<bool> SubmitInventory(bool isSaving = false)
    {
        var isValid = false;
        try
        {
            isValid = await InvItem.Validate();
        }
        catch (Exception ex)
        {
            await OnFailedEntry(InvItem, ex.Message);
        }

        if (isValid)
        {
            isValid = await ValidateInvInPo();
        }

        if (!isValid)
        {
            return false;
        }

        if (!isSaving)
        {
            await FillQtyAndPrice();
        }

        return true;
    }

    public async Task<bool> SubmitQuantity()
    {
        var isValid = false;
        try
        {
            isValid = await QtyItem.Validate();
        }
        catch (Exception ex)
        {
            await OnFailedEntry(this.QtyItem, ex.Message);
        }

        if (!isValid)
        {
            return false;
        }

        return true;
    }

    public async Task<bool> SubmitPrice()
    {
        var isValid = false;
        try
        {
            isValid = await this.PriceItem.Validate();
        }
        catch (Exception ex)
        {
            await OnFailedEntry(PriceItem, ex.Message);
        }

        if (!isValid)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The idle timer is reset even when the screen is busy and the call does nothing more.
    /// </summary>
    protected async Task ClearAsync()
    {
        (Application.Current as App)?.ResetIdleTimer();
        if (!isEnable)
            return;

        var clear = await DialogService.ShowConfirmationAsync("Do you really want to clear all values?", "Alert!");
        if (clear)
        {
            // Clearing also drops the purchase order and the cached POLine, unlike a successful
            // save, which keeps the purchase order.
            this.PurchaseOrderItem.ClearData();
            this.InvItem.ClearData();
            this.QtyItem.ClearData();
            this.PriceItem.ClearData();
            this.curPos = 0;
            this.POLine = null;
        }

        // Focus moves to the configured entry whether or not the user confirmed the clear.
        this.AfterSaveFocusEntry?.Focus();
    }

    private async Task SaveAsync()
    {
        (Application.Current as App)?.ResetIdleTimer();
        // isEnable acts as a busy flag: it is switched off for the whole save so a second tap
        // returns here until the save finishes or fails.
        if (!isEnable) return;

        this.ShowWait = true;
        this.isEnable = false;

        // A true result from the network check stops the save with an error sound before any
        // validation or database call.
        if (await this.CheckCurrentNetworkStatusAsync())
        {
            AudioPlayer.PlayErrorSound();
            this.ShowWait = false;
            this.isEnable = true;
            return;
        }

        // Required text is checked before any remote validation, so an empty field fails without a
        // round trip.
        if (this.InvItem.DisplayedText.IsNullOrEmpty())
        {
            await this.OnFailedSave("Please enter an Inventory Item.");
            return;
        }

        if (this.QtyItem.DisplayedText.IsNullOrEmpty())
        {
            await this.OnFailedSave("Please enter a Quantity.");
            return;
        }

        if (this.PriceItem.DisplayedText.IsNullOrEmpty())
        {
            await this.OnFailedSave("Please enter a Unit Price.");
            return;
        }

        // The purchase order is optional; it is validated only when text was entered and not yet
        // accepted.
        if (!this.PurchaseOrderItem.DisplayedText.IsNullOrEmpty() && !this.PurchaseOrderItem.IsValidated)
        {
            try
            {
                var isValid = await this.SubmitPurchaseOrder();
                if (!isValid)
                {
                    this.ShowWait = false;
                    this.isEnable = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                await this.OnFailedSave(ex.Message);
                return;
            }
        }

        // Each entry is revalidated only when not already validated, in the order purchase order,
        // inventory, quantity, price; a failure clears the busy state and returns so the user can
        // correct that field.
        if (!this.InvItem.IsValidated)
        {
            try
            {
                var isValid = await this.SubmitInventory(true);
                if (!isValid)
                {
                    this.ShowWait = false;
                    this.isEnable = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                await this.OnFailedSave(ex.Message);
                return;
            }
        }

        if (!this.QtyItem.IsValidated)
        {
            try
            {
                var isValid = await this.SubmitQuantity();
                if (!isValid)
                {
                    this.ShowWait = false;
                    this.isEnable = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                await this.OnFailedSave(ex.Message);
                return;
            }
        }

        if (!PriceItem.IsValidated)
        {
            try
            {
                var isValid = await this.SubmitPrice();
                if (!isValid)
                {
                    this.ShowWait = false;
                    this.isEnable = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                await this.OnFailedSave(ex.Message);
                return;
            }
        }

        try
        {
            // The effective date comes from the database server's current date, not the device
            // clock.
            var effDateResult = await Transactions.PortalInterfaceCalls.ExecuteScalerAsync("select CAST(GETDATE() AS DATE)");

            if (effDateResult == null)
            {
                await this.OnFailedSave("Unable to get date from database. Please check your connection and try again.");
                return;
            }

            var itemToSave = Transactions.NewRow();
            itemToSave.EffDate = (DateTime)effDateResult;
            itemToSave.TransType = (int)BarCodeTransType.Receive;
            // Zero RefData and a missing RefType are stored as nulls, so a receipt without a
            // purchase order carries no reference.
            itemToSave.RefType = PurchaseOrderItem.RefType == null ? null : (int)PurchaseOrderItem.RefType;
            itemToSave.RefValueOne = PurchaseOrderItem.RefData == 0 ? null : PurchaseOrderItem.RefData;
            itemToSave.Quantity = QtyItem.Qty;
            itemToSave.Amount = PriceItem.Price;
            itemToSave.InvCodeId = this.InvItem.InvItem.InventorId;
            itemToSave.UserId = GlobalData.UserId;
            itemToSave.DeviceId = GlobalData.DeviceId;

            // On success the purchase order entry is left filled, so further items can be received
            // against the same order.
            if (await Transactions.UpdateAsync())
            {
                this.InvItem.ClearData();
                this.QtyItem.ClearData();
                this.PriceItem.ClearData();
                this.curPos = 0;
                this.POLine = null;
                await AudioPlayer.PlaySuccessSaveSound();
            }
            else
            {
                await this.OnFailedSave("The transaction was not saved. Please check your information and try again.");
                return;
            }
        }
        catch
        {
            await this.OnFailedSave("An error occurred while saving to the database.");
            return;
        }

        // The busy state is cleared only on the success path here; the failed-save returns above
        // leave that to OnFailedSave.
        this.ShowWait = false;
        this.isEnable = true;

        if (this.AfterSaveFocusEntry != null)
        {
            this.AfterSaveFocusEntry.Focus();
        }
    }
}
