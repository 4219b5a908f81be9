/*
 * Runs a scan-then-quantity entry form. Completing the inventory entry submits it through the view
 * model; on success a sound plays and focus moves to quantity, whose completion moves focus to the
 * save button. On failure, focus stays on the same entry. Editing either field clears that item's
 * validated data.
 */
using CommunityToolkit.Maui.Alerts;
using ZensaRo.AttachedProperties;
using ZensaRo.Controls;
using ZensaRo.Services;
using ZensaRo.ViewModels;

namespace ZensaRo.Views;

public partial class PhysicalPage : ContentPage
{
    PhysicalViewModel Vm
    {
        get;
        set;
    }
    public PhysicalPage(PhysicalViewModel viewModel)
    {
        BindingContext = viewModel;
        Vm = viewModel;
        InitializeComponent();
    }
    protected override async void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        Shell.Current.Title = Title;
        InventoryEntry.Focus();
        // The view model keeps this entry so it can put focus back on it after a save.
        Vm.AfterSaveFocusEntry = InventoryEntry;
        Vm.TopLayoutName = "PhysicalLayout";
        await Vm.InitializeAsync();
    }
    protected override void OnNavigatingFrom(NavigatingFromEventArgs args)
    {
        Vm.UnregisterMessenger();
        if (Snackbar.IsShown)
            Vm.snackbar?.Dismiss();
        // Handlers are disconnected as the page is left, detaching the native controls from these
        // entries and the button.
        InventoryEntry.Handler?.DisconnectHandler();
        QuantityEntry.Handler?.DisconnectHandler();
        SaveBtn.Handler?.DisconnectHandler();
        base.OnNavigatingFrom(args);
    }
    async void Inventory_Completed(object sender, EventArgs e)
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

    async void Quantity_Completed(object sender, EventArgs e)
    {
        if (await Vm.SubmitQuantity())
        {
            AudioPlayer.PlaySuccessSound();
            SaveBtn.Focus();
        }
        else
        {
            QuantityEntry.Focus();
        }
    }
    void Inventory_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Any edit throws away the validation from the previous text.
        Vm.InvItem.ClearValidatedData();
    }
    void Quantity_TextChanged(object sender, TextChangedEventArgs e)
    {
        Vm.QtyItem.ClearValidatedData();
    }
}
