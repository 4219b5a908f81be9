/*
 * Drives a receiving form whose fields are filled in a fixed order: purchase order, inventory,
 * quantity, unit price, then the save button. Each field's Completed handler awaits a view-model
 * submit call; on success it plays a sound and focuses the next field, otherwise it refocuses the
 * same field. Editing any field clears that field's validated data, and quantity or price edits
 * also recompute the total. Arriving configures the view model before initializing it; leaving
 * unregisters messaging and disconnects control handlers.
 */
using CommunityToolkit.Maui.Alerts;
using ZensaRo.Controls;
using ZensaRo.Services;
using ZensaRo.ViewModels;

namespace ZensaRo.Views;

public partial class ReceivePage : ContentPage
{
    private ReceiveViewModel Vm { get; set; }

    public ReceivePage(ReceiveViewModel viewModel)
    {
        // The binding context is assigned before InitializeComponent, so the XAML bindings already
        // have the view model when the elements are built.
        BindingContext = viewModel;
        Vm = viewModel;
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        Shell.Current.Title = Title;

        PurchaseOrderEntry.Focus();

        // These are assigned before InitializeAsync, so the view model has the entry and layout
        // name during initialization.
        Vm.AfterSaveFocusEntry = PurchaseOrderEntry;
        Vm.TopLayoutName = "ReceiveLayout";

        await Vm.InitializeAsync();
    }

    protected override void OnNavigatingFrom(NavigatingFromEventArgs args)
    {
        Vm.UnregisterMessenger();

        // The static IsShown check covers any snackbar, but only the view model's own snackbar is
        // dismissed, and only if it is not null.
        if (Snackbar.IsShown) Vm.snackbar?.Dismiss();

        // Handlers are disconnected only after messaging is unregistered and the snackbar is
        // dismissed.
        InventoryEntry.Handler?.DisconnectHandler();
        PurchaseOrderEntry.Handler?.DisconnectHandler();
        QuantityEntry.Handler?.DisconnectHandler();
        UnitPriceEntry.Handler?.DisconnectHandler();
        SaveBtn.Handler?.DisconnectHandler();

        base.OnNavigatingFrom(args);
    }

    private async void PurchaseOrder_Completed(object sender, EventArgs e)
    {
        // A false result leaves the user on the same field, so a rejected scan can be retried in
        // place.
        if (await Vm.SubmitPurchaseOrder())
        {
            AudioPlayer.PlaySuccessSound();
            InventoryEntry.Focus();
        }
        else
        {
            PurchaseOrderEntry.Focus();
        }
    }

    private async void Inventory_Completed(object sender, EventArgs e)
    {
        if (await Vm.SubmitInventory(false))
        {
            AudioPlayer.PlaySuccessSound();
            QuantityEntry.Focus();
        }
        else
        {
            InventoryEntry.Focus();
        }
    }

    private async void Quantity_Completed(object sender, EventArgs e)
    {
        if (await Vm.SubmitQuantity())
        {
            AudioPlayer.PlaySuccessSound();
            UnitPriceEntry.Focus();
        }
        else
        {
            QuantityEntry.Focus();
        }
    }

    private async void UnitPrice_Completed(object sender, EventArgs e)
    {
        if (await Vm.SubmitPrice())
        {
            AudioPlayer.PlaySuccessSound();
            SaveBtn.Focus();
        }
        else
        {
            UnitPriceEntry.Focus();
        }
    }

    private void PurchaseOrder_TextChanged(object sender, TextChangedEventArgs e) =>
        Vm.PurchaseOrderItem.ClearValidatedData();

    private void Inventory_TextChanged(object sender, TextChangedEventArgs e) =>
        Vm.InvItem.ClearValidatedData();

    private void UnitPrice_TextChanged(object sender, TextChangedEventArgs e)
    {
        Vm.PriceItem.ClearValidatedData();
        // Price and quantity both feed the total, so changing either one recomputes it.
        Vm.UpdateTotalPrice();
    }

    private void Quantity_TextChanged(object sender, TextChangedEventArgs e)
    {
        Vm.QtyItem.ClearValidatedData();
        Vm.UpdateTotalPrice();
    }
}
