/*
 * Drives a scanning form where a reference, an optional work order line, an inventory item and a
 * quantity are entered in turn and then saved. The page gives its view model to binding and keeps
 * it for the event handlers. Each Completed event submits that field's item to the view model and,
 * on success, plays a sound and moves focus to the next field. Each TextChanged event discards
 * that item's earlier validation. Navigating to the page sets up focus and initializes the view
 * model; navigating away unregisters the messenger and disconnects platform handlers.
 */
namespace ZensaRo.Views
{
    public partial class ChargePage : ContentPage
    {
        ViewModels.ChargeViewModel Vm { get; set; }

        public ChargePage(ViewModels.ChargeViewModel viewModel)
        {
            this.BindingContext = viewModel;
            this.Vm = viewModel;
            this.InitializeComponent();
        }

        protected override async void OnNavigatedTo(NavigatedToEventArgs args)
        {
            base.OnNavigatedTo(args);
            Shell.Current.Title = this.Title;
            ReferenceEntry.Focus();
            // The reference entry is passed to the view model as the field to refocus once a save
            // finishes.
            Vm.AfterSaveFocusEntry = ReferenceEntry;
            Vm.TopLayoutName = "ChargeLayout";
            await this.Vm.InitializeAsync();
        }

        protected override void OnNavigatingFrom(NavigatingFromEventArgs args)
        {
            // Teardown runs in this order: messenger first, then any visible snackbar, then the
            // native handler of each entry and the save button, then the base call.
            Vm.UnregisterMessenger();

            if (CommunityToolkit.Maui.Alerts.Snackbar.IsShown)
            {
                Vm.snackbar?.Dismiss();
            }

            InventoryEntry.Handler?.DisconnectHandler();
            ReferenceEntry.Handler?.DisconnectHandler();
            QuantityEntry.Handler?.DisconnectHandler();
            WolEntry.Handler?.DisconnectHandler();
            SaveBtn.Handler?.DisconnectHandler();
            base.OnNavigatingFrom(args);
        }

        async private void Reference_Completed(object sender, EventArgs e)
        {
            // When the submission fails, no sound plays and focus is left unchanged.
            if (await Vm.OnEntrySubmitted(Vm.RefItem))
            {
                Services.AudioPlayer.PlaySuccessSound();
                // if we scanned a new Work Order
                if (Vm.RefItem?.RefType == Models.BarCodeReferenceType.WorkOrder)
                {
                    Vm.MaybeShowWorkOrderLine();
                }

                // This is read after MaybeShowWorkOrderLine, so a newly scanned work order can
                // send focus to the line field; otherwise input moves to inventory.
                if (Vm.WorkOrderLineEnabled)
                {
                    WolEntry.Focus(); // next focus on WOLine
                }
                else
                {
                    InventoryEntry.Focus(); // next focus on inventory
                }
            }
        }

        async private void Inventory_Completed(object sender, EventArgs e)
        {
            if (await Vm.OnEntrySubmitted(Vm.InvItem))
            {
                Services.AudioPlayer.PlaySuccessSound();

                QuantityEntry.Focus(); // next focus on quantity
            }
        }

        async private void WOL_Completed(object sender, EventArgs e)
        {
            if (await Vm.OnEntrySubmitted(Vm.WoLineItem))
            {
                Services.AudioPlayer.PlaySuccessSound();

                InventoryEntry.Focus(); // next focus on inventory
            }
        }

        async private void Quantity_Completed(object sender, EventArgs e)
        {
            if (await Vm.OnEntrySubmitted(Vm.QtyItem))
            {
                Services.AudioPlayer.PlaySuccessSound();

                SaveBtn.Focus(); // next focus on save
            }
        }

        private void Reference_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Editing invalidates the earlier validated data, so a later Completed must validate
            // again, and the work order line visibility is checked again because the reference
            // changed.
            Vm.RefItem.ClearValidatedData();
            Vm.MaybeShowWorkOrderLine();
        }

        private void Inventory_TextChanged(object sender, TextChangedEventArgs e)
        {
            Vm.InvItem.ClearValidatedData();
        }

        private void WoLine_TextChanged(object sender, TextChangedEventArgs e)
        {
            Vm.WoLineItem.ClearValidatedData();
        }

        private void Quantity_TextChanged(object sender, TextChangedEventArgs e)
        {
            Vm.QtyItem.ClearValidatedData();
        }
    }
}
