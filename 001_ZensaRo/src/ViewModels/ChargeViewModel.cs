/*
 * Records a charge of some quantity of inventory against an account, equipment or work order,
 * adding a work order line when the reference is a work order. Four entry items share one portal
 * connection. MaybeShowWorkOrderLine uses RefItem's type to decide whether the work order line
 * entry is shown and enabled. SaveAsync is the main path. It locks the page through the shared
 * isEnable flag, checks the network and requires text in each field. It then validates each entry
 * not yet validated, checks stock on hand unless the item suppresses it, and writes one charge row
 * dated by the database server. Most exits from SaveAsync call MaybeShowWorkOrderLine again,
 * because the save disables the line at its start.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.IdentityModel.Tokens;
using OfflineTransactions.Handlers;
using ZensaRo.AttachedProperties;
using ZensaRo.Models;
using ZensaRo.Services;
using ZensaRo.Services.Dialog;
using ZensaRo.Services.Messages;
using ZensaRo.Services.Navigation;
using ZensaRo.ViewModels.Base;
using ZensaRo.Views;
using System.Windows.Input;

namespace ZensaRo.ViewModels
{
    public class ChargeViewModel : ViewModelBase
    {
        #region Commands
        public ICommand ClearCommand { get; private set; }
        public ICommand SaveCommand { get; private set; }
        #endregion

        #region Bindable Properties
        private int _curPos;
        /// <summary>
        /// Reset to 0 after a confirmed clear and after each save; the setter raises change
        /// notification even when the value is unchanged.
        /// </summary>
        public int curPos
        {
            get { return _curPos; }
            set
            {
                _curPos = value;
                OnPropertyChanged(nameof(curPos));
            }
        }

        private InventoryEntryItem _invItem;
        public InventoryEntryItem InvItem
        {
            get { return _invItem; }
            set { SetProperty(ref _invItem, value); }
        }
        private ReferenceEntryItem _refItem;
        public ReferenceEntryItem RefItem
        {
            get { return _refItem; }
            set { SetProperty(ref _refItem, value); }
        }

        private WorkOrderLineEntryItem _woLineItem;
        public WorkOrderLineEntryItem WoLineItem
        {
            get { return _woLineItem; }
            set { SetProperty(ref _woLineItem, value); }
        }

        private QuantityEntryItem _qtyItem;
        public QuantityEntryItem QtyItem
        {
            get { return _qtyItem; }
            set { SetProperty(ref _qtyItem, value); }
        }

        private bool _showWorkOrderLine;
        /// <summary>
        /// Controls whether the work order line entry is shown; only MaybeShowWorkOrderLine sets
        /// it.
        /// </summary>
        public bool ShowWorkOrderLine
        {
            get { return _showWorkOrderLine; }
            set { SetProperty(ref _showWorkOrderLine, value); }
        }

        private bool _workOrderLineEnabled;
        /// <summary>
        /// Kept apart from ShowWorkOrderLine so the line can stay visible but locked while a save
        /// runs.
        /// </summary>
        public bool WorkOrderLineEnabled
        {
            get { return _workOrderLineEnabled; }
            set { SetProperty(ref _workOrderLineEnabled, value); }
        }

        #endregion

        /// <summary>
        /// The three reference types handed to ReferenceEntryItem; WorkOrder is the one that brings
        /// in the work order line entry.
        /// </summary>
        private List<BarCodeReferenceType> _validTypes = new List<BarCodeReferenceType> {
            BarCodeReferenceType.Account,
            BarCodeReferenceType.Equipment,
            BarCodeReferenceType.WorkOrder
        };

        #region Constructor
        public ChargeViewModel(IDialogService dialogService, INavigationService navigationService)
            : base(dialogService, navigationService)
        {
            ClearCommand = new AsyncRelayCommand(ClearAsync);
            SaveCommand = new AsyncRelayCommand(SaveAsync);

            // Result blocks until the connection task completes; all four entry items then share
            // that one connection.
            var portalConnection = GlobalData.GetAuthorizedPortalConnection().Result;
            _refItem = new ReferenceEntryItem(portalConnection, _validTypes);
            _invItem = new InventoryEntryItem(portalConnection);
            _qtyItem = new QuantityEntryItem(portalConnection);
            _woLineItem = new WorkOrderLineEntryItem(portalConnection);
        }
        #endregion

        #region Public Methods
        public override async Task InitializeAsync()
        {
            // The table is loaded before the scan handler is registered, so scans are handled only
            // after LoadBarcodeTransTable has finished.
            await LoadBarcodeTransTable();
            RegisterMessenger();
            (Microsoft.Maui.Controls.Application.Current as App)?.ResetIdleTimer();
            await base.InitializeAsync();
        }

        /// <summary>
        /// Runs the base handling first, then recomputes the work order line state each time a
        /// snackbar closes.
        /// </summary>
        protected override void OnSnackbarDismissed(object sender, EventArgs e)
        {
            base.OnSnackbarDismissed(sender, e);
            MaybeShowWorkOrderLine();
        }

        public void RegisterMessenger()
        {
            // WeakReferenceMessenger throws on a second registration of the same recipient and
            // message type, so the check makes repeat calls harmless.
            if (!WeakReferenceMessenger.Default.IsRegistered<BarcodeScannedMessage>(this))
            {
                WeakReferenceMessenger.Default.Register<BarcodeScannedMessage>(this, async (r, m) =>
                {
                    // The messenger does not await this lambda, so OnMessageReceived runs
                    // fire-and-forget.
                    await OnMessageReceived(r, m);
                });
            }
        }
        public void UnregisterMessenger()
        {
            WeakReferenceMessenger.Default.Unregister<BarcodeScannedMessage>(this);
        }

        /// <summary>
        /// Validates only an entry that is not already validated, so submitting the same value
        /// again makes no new call; an exception goes to OnFailedEntry and the method returns
        /// false.
        /// </summary>
        public async Task<bool> OnEntrySubmitted(EntryItem entryItem)
        {
            bool isValid = entryItem.IsValidated;
            if (!isValid)
            {
                try
                {
                    isValid = await entryItem.Validate();
                }
                catch (Exception e)
                {
                    await this.OnFailedEntry(entryItem, e.Message);
                }

                if (!isValid)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// For a work order reference it copies RefData into WoLineItem.WoNumber and shows the
        /// line. The line is enabled only when isEnable is true, so during a save it stays visible
        /// but locked. Any other reference type, or a null RefItem, hides, disables and clears the
        /// line.
        /// </summary>
        public void MaybeShowWorkOrderLine()
        {
            if (RefItem?.RefType == BarCodeReferenceType.WorkOrder)
            {
                if (WoLineItem != null) WoLineItem.WoNumber = RefItem.RefData;
                ShowWorkOrderLine = true;
                WorkOrderLineEnabled = this.isEnable;
            }
            else
            {
                ShowWorkOrderLine = false;
                WorkOrderLineEnabled = false;
                WoLineItem.ClearData();
            }

        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Does nothing while a save holds isEnable false; a confirmed clear wipes all four entries
        /// and resets curPos, while a declined one only moves focus.
        /// </summary>
        protected async Task ClearAsync()
        {
            (Microsoft.Maui.Controls.Application.Current as App)?.ResetIdleTimer();
            if (!this.isEnable)
                return;

            if (await this.DialogService.ShowConfirmationAsync("Do you really want to clear all values?", "Alert!"))
            {
                RefItem?.ClearData();
                InvItem?.ClearData();
                QtyItem?.ClearData();
                WoLineItem?.ClearData();
                curPos = 0;
            }

            AfterSaveFocusEntry?.Focus();
        }

        private async Task SaveAsync()
        {
            (Microsoft.Maui.Controls.Application.Current as App)?.ResetIdleTimer();
            if (!this.isEnable)
                return;

            // isEnable goes false before the first await so repeat taps return at once.
            // WorkOrderLineEnabled is switched off directly because MaybeShowWorkOrderLine reads
            // isEnable only when it runs.
            ShowWait = true;
            this.isEnable = false;

            WorkOrderLineEnabled = false;

            // A true result stops the save with an error sound; the flags and the work order line
            // state are restored here.
            if (await CheckCurrentNetworkStatusAsync())
            {
                AudioPlayer.PlayErrorSound();
                ShowWait = false;
                isEnable = true;
                MaybeShowWorkOrderLine();
                return;
            }


            // Reference, item and quantity need text before any validation call; the line number
            // is checked later because it applies only to work orders.
            if (RefItem.DisplayedText.IsNullOrEmpty())
            {
                await OnFailedSave("Please enter a Work Order, Equipment, or Account Code.");
                return;
            }

            if (InvItem.DisplayedText.IsNullOrEmpty())
            {
                await OnFailedSave("Please enter an Inventory Item.");
                return;
            }

            if (QtyItem.DisplayedText.IsNullOrEmpty())
            {
                await OnFailedSave("Please enter a Quantity.");
                return;
            }
            // Entries are validated in the order reference, item, quantity, each only if not yet
            // validated. A false result restores the flags and line state here; an exception goes
            // to OnFailedSave.
            if (!this.RefItem.IsValidated)
            {
                try
                {
                    if (!await RefItem.Validate())
                    {
                        ShowWait = false;
                        isEnable = true;
                        MaybeShowWorkOrderLine();
                        return;
                    }
                }
                catch (Exception e)
                {
                    await this.OnFailedSave(e.Message);
                    MaybeShowWorkOrderLine();
                    return;
                }
            }

            if (!this.InvItem.IsValidated)
            {
                try
                {
                    if (!await InvItem.Validate())
                    {
                        ShowWait = false;
                        isEnable = true;
                        MaybeShowWorkOrderLine();
                        return;
                    }
                }
                catch (Exception e)
                {
                    await this.OnFailedSave(e.Message);
                    MaybeShowWorkOrderLine();
                    return;
                }
            }

            if (!this.QtyItem.IsValidated)
            {
                try
                {
                    if (!await QtyItem.Validate())
                    {
                        ShowWait = false;
                        isEnable = true;
                        MaybeShowWorkOrderLine();
                        return;
                    }
                }
                catch (Exception e)
                {
                    await this.OnFailedSave(e.Message);
                    MaybeShowWorkOrderLine();
                    return;
                }
            }

            // The line number is required and validated only when the reference is a work order.
            if (RefItem?.RefType == BarCodeReferenceType.WorkOrder)
            {
                if (WoLineItem.DisplayedText.IsNullOrEmpty())
                {
                    await OnFailedSave("Please enter a Work Order Line Number.");
                    MaybeShowWorkOrderLine();
                    return;
                }
                if (!this.WoLineItem.IsValidated)
                {
                    try
                    {
                        if (!await WoLineItem.Validate())
                        {
                            ShowWait = false;
                            isEnable = true;
                            MaybeShowWorkOrderLine();
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        await this.OnFailedSave(e.Message);
                        MaybeShowWorkOrderLine();
                        return;
                    }
                }
            }

            try
            {
                // A null SuppressQtyCheck counts as false, so the stock check runs unless the item
                // sets it to true.
                if (!InvItem.InvItem.SuppressQtyCheck.GetValueOrDefault())
                {
                    var onHand = await Models.Lookup.GetInventoryOnHand(Transactions.PortalInterfaceCalls, null, InvItem.InvItem.InventorId);

                    // When no on-hand record comes back the check is skipped and the save
                    // continues.
                    if (onHand != null)
                    {
                        // Null quantities count as 0. For example, BaseQty 4 and PendingQty null
                        // give 4 on hand, so charging 5 is refused. The message then shows Base
                        // Quantity 4 and Usage Pending 0, each formatted with at most two
                        // decimals.
                        var totalOnHand = (onHand.BaseQty ?? 0) + (onHand.PendingQty ?? 0);
                        if (totalOnHand < this.QtyItem.Qty)
                        {
                            await OnFailedSave("The quantity you are attempting to charge is greater than the quantity you have on hand." +
                                "\n\nBase Quantity: " + (onHand.BaseQty ?? 0).ToString("0.##") + " " + this.InvItem.InvItem.UnitText +
                                "\nUsage Pending: " + (onHand.PendingQty ?? 0).ToString("0.##") + " " + this.InvItem.InvItem.UnitText);
                            MaybeShowWorkOrderLine();
                            return;
                        }
                    }
                }

                // Returns the database server's date with no time part, so EffDate follows the
                // server's calendar, not the device clock.
                var fileDate = await Transactions.PortalInterfaceCalls.ExecuteScalerAsync("select CAST(GETDATE() AS DATE)");
                if (fileDate == null)
                {
                    await OnFailedSave("Unable to get date from database. Please check your connection and try again.");
                    return;
                }
                var effDate = (DateTime)fileDate;
                var newRow = this.Transactions.NewRow(true);
                newRow.EffDate = effDate;
                newRow.TransType = (int)BarCodeTransType.Charge;
                // RefType is stored as a nullable int; WOLine is filled only for work order
                // references.
                newRow.RefType = (int?)RefItem.RefType;
                newRow.RefValueOne = RefItem.RefData;
                newRow.Quantity = QtyItem.Qty;
                newRow.InvCodeId = InvItem.InvItem.InventorId;
                newRow.UserId = GlobalData.UserId;
                newRow.DeviceId = GlobalData.DeviceId;
                if (RefItem.RefType == BarCodeReferenceType.WorkOrder)
                    newRow.WOLine = WoLineItem.WoLineItem.WOLineNbr;

                // On success the item and quantity are cleared but RefItem is kept, and the work
                // order line is also kept for a work order reference. Several items can then be
                // charged to the same reference in a row.
                if (await Transactions.UpdateAsync())
                {
                    InvItem.ClearData();
                    QtyItem.ClearData();
                    curPos = 0;
                    if (RefItem.RefType != BarCodeReferenceType.WorkOrder)
                        WoLineItem.ClearData();

                    await AudioPlayer.PlaySuccessSaveSound();
                }
                else
                {
                    await OnFailedSave("The transaction was not saved. Please check your information and try again.");
                    MaybeShowWorkOrderLine();
                }
            }
            catch
            {
                // Any exception from the stock lookup, date query, row creation or update ends
                // here with one generic message.
                await OnFailedSave("An error occurred while saving to the database.");
                MaybeShowWorkOrderLine();
                return;
            }

            // Reached after a successful save or after the false-result message; re-enables the
            // page and the line, resets curPos and refocuses AfterSaveFocusEntry.
            ShowWait = false;
            this.isEnable = true;
            MaybeShowWorkOrderLine();
            curPos = 0;
            AfterSaveFocusEntry?.Focus();
        }

        #endregion
    }
}
