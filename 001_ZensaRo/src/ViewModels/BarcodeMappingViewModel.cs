/*
 * Pairs an inventory item with a second barcode and stores the pair as a barcode-mapping
 * transaction row. InitializeAsync loads the transaction table through the base class and then
 * subscribes to scanner messages, which the base OnMessageReceived handles. SaveAsync runs the
 * whole save. It checks the shared isEnable flag and the network, and requires both entries to
 * have text. It then validates whichever entry is not yet validated through SubmitInventory or
 * SubmitMappedBarcode, and writes one row stamped with the database server's date. Both entry
 * items share the one portal connection taken at construction.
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
using System.Windows.Input;
using MinoLin;

namespace ZensaRo.ViewModels
{
    public class BarcodeMappingViewModel : ViewModelBase
    {
        #region Commands
        public ICommand ClearCommand { get; private set; }
        public ICommand SaveCommand { get; private set; }
        #endregion

        #region Bindable Properties
        private InventoryEntryItem _invItem;
        /// <summary>
        /// Bound to the inventory entry; on save its InvItem.InventorId becomes the row's
        /// InvCodeId.
        /// </summary>
        public InventoryEntryItem InvItem
        {
            get { return _invItem; }
            set { SetProperty(ref _invItem, value); }
        }

        private MappedBarcodeEntryItem _mappedItem;
        /// <summary>
        /// Bound to the second barcode entry; only its DisplayedText is written to the row, as
        /// MappingCode.
        /// </summary>
        public MappedBarcodeEntryItem MappedItem
        {
            get { return _mappedItem; }
            set { SetProperty(ref _mappedItem, value); }
        }
        #endregion

        #region Constructor
        public BarcodeMappingViewModel(IDialogService dialogService, INavigationService navigationService)
        : base(dialogService, navigationService)
        {
            // Neither command has a can-execute check, so the isEnable test at the top of
            // ClearAsync and SaveAsync is what blocks them while a save runs.
            ClearCommand = new AsyncRelayCommand(ClearAsync);
            SaveCommand = new AsyncRelayCommand(SaveAsync);

            // Result blocks until the connection task completes, so the constructor returns only
            // once the connection exists; both entry items then share that same connection object.
            var portalConnection = GlobalData.GetAuthorizedPortalConnection().Result;
            _invItem = new InventoryEntryItem(portalConnection);
            _mappedItem = new MappedBarcodeEntryItem(portalConnection);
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

        public void RegisterMessenger()
        {
            // WeakReferenceMessenger throws if one recipient registers twice for the same message
            // type, so this check lets RegisterMessenger be called again without failing.
            if (!WeakReferenceMessenger.Default.IsRegistered<BarcodeScannedMessage>(this))
            {
                // The messenger calls this lambda without awaiting it, so OnMessageReceived runs
                // fire-and-forget and its exceptions do not reach the sender.
                WeakReferenceMessenger.Default.Register<BarcodeScannedMessage>(this, async (r, m) =>
                {
                    await OnMessageReceived(r, m);
                });
            }
        }

        public void UnregisterMessenger()
        {
            // After this, scans no longer reach the page until RegisterMessenger is called again.
            WeakReferenceMessenger.Default.Unregister<BarcodeScannedMessage>(this);
        }

        /// <summary>
        /// Returns what InvItem.Validate reports; an exception from it is passed to OnFailedEntry
        /// for InvItem and counts as invalid, so the caller gets false instead of the exception.
        /// </summary>
        public async Task<bool> SubmitInventory()
        {
            var isValid = false;
            try
            {
                isValid = await InvItem.Validate();
            }
            catch (Exception e)
            {
                await this.OnFailedEntry(InvItem, e.Message);
            }
            if (!isValid)
                return false;

            return true;
        }

        /// <summary>
        /// Same pattern as SubmitInventory, applied to MappedItem.
        /// </summary>
        public async Task<bool> SubmitMappedBarcode()
        {
            var isValid = false;
            try
            {
                isValid = await MappedItem.Validate();
            }
            catch (Exception e)
            {
                await this.OnFailedEntry(MappedItem, e.Message);
            }
            if (!isValid)
                return false;

            return true;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Does nothing while a save holds isEnable false; both entries are cleared only after the
        /// user confirms, but focus returns to AfterSaveFocusEntry either way.
        /// </summary>
        protected async Task ClearAsync()
        {
            (Microsoft.Maui.Controls.Application.Current as App)?.ResetIdleTimer();
            if (!this.isEnable)
                return;

            if (await this.DialogService.ShowConfirmationAsync("Do you really want to clear all values?", "Alert!"))
            {
                this.InvItem.ClearData();
                this.MappedItem.ClearData();
            }

            AfterSaveFocusEntry?.Focus();
        }

        /// <summary>
        /// Reports the same isEnable gate that SaveAsync and ClearAsync test.
        /// </summary>
        bool CanSave()
        {
            return this.isEnable;
        }

        private async Task SaveAsync()
        {
            (Microsoft.Maui.Controls.Application.Current as App)?.ResetIdleTimer();
            if (!this.isEnable)
                return;

            // isEnable goes false before the first await so a second tap on Save or Clear returns
            // at once while this save is in progress.
            ShowWait = true;
            this.isEnable = false;

            // A true result stops the save with an error sound, and both flags are restored here
            // so the page is usable again.
            if (await CheckCurrentNetworkStatusAsync())
            {
                AudioPlayer.PlayErrorSound();
                ShowWait = false;
                isEnable = true;
                return;
            }

            var inventoryEntered = InvItem.DisplayedText;
            var mappedEntered = MappedItem.DisplayedText;

            // Both entries must have text before any validation call is made.
            if (inventoryEntered.IsNullOrEmpty())
            {
                await OnFailedSave("Please enter an Inventory Item.");
                return;
            }

            if (mappedEntered.IsNullOrEmpty())
            {
                await OnFailedSave("Please enter a second barcode to map to your Inventory.");
                return;
            }

            // An entry that is already validated skips the server check; a false result restores
            // the flags here, while an exception goes to OnFailedSave.
            if (!this.InvItem.IsValidated)
            {
                try
                {
                     if (!await SubmitInventory())
                     {
                        this.isEnable = true;
                        ShowWait = false;
                        return;
                     }                    
                }
                catch (Exception e)
                {
                    await this.OnFailedSave(e.Message);
                    return;
                }
            }

            if (!this.MappedItem.IsValidated)
            {
                try
                {
                    if (!await SubmitMappedBarcode())
                    {
                        this.isEnable = true;
                        ShowWait = false;
                        return;
                    }
                }
                catch (Exception e)
                {
                    await this.OnFailedSave(e.Message);
                    return;
                }
            }

            try
            {
                // CAST(GETDATE() AS DATE) returns the database server's current date with no time
                // part, so EffDate follows the server's calendar rather than the device clock.
                var fileDate = await Transactions.PortalInterfaceCalls.ExecuteScalerAsync("select CAST(GETDATE() AS DATE)");
                if (fileDate == null)
                {
                    await OnFailedSave("Unable to get date from database. Please check your connection and try again.");
                    return;
                }
                var effDate = (DateTime)fileDate;
                // The row filled in by the assignments below is the one that UpdateAsync then
                // writes.
                var newRow = this.Transactions.NewRow(true);
                newRow.EffDate = effDate;
                newRow.TransType = (int)BarCodeTransType.BarcodeMapping;
                newRow.InvCodeId = this.InvItem.InvItem.InventorId;
                newRow.MappingCode = this.MappedItem.DisplayedText;
                newRow.UserId = GlobalData.UserId;
                newRow.DeviceId = GlobalData.DeviceId;
                // On success both entries are cleared for the next pair; a false result keeps them
                // so the user can correct and retry.
                if (await Transactions.UpdateAsync())
                {
                    this.InvItem.ClearData();
                    this.MappedItem.ClearData();
                    await AudioPlayer.PlaySuccessSaveSound();
                }
                else
                    await OnFailedSave("The transaction was not saved. Please check your information and try again.");
            }
            catch
            {
                // Any exception from the date query, row creation or update ends here with one
                // generic message; the exception text is not shown.
                await OnFailedSave("An error occurred while saving to the database.");
                return;
            }

            // Reached after a successful save or after the false-result message; re-enables the
            // page and returns focus to AfterSaveFocusEntry.
            ShowWait = false;
            this.isEnable = true;
            AfterSaveFocusEntry?.Focus();
        }

        #endregion
    }
}
