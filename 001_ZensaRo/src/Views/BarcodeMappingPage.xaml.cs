/*
 * Code-behind for a two-step scan page: the view model validates an inventory entry, then a mapped
 * barcode entry, and focus moves inventory, mapped barcode, save button as each step succeeds.
 * Arriving initializes the view model, and leaving unregisters its messaging, dismisses any
 * snackbar and disconnects the entry and button handlers.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;
using ZensaRo.Services;
using ZensaRo.ViewModels;

namespace ZensaRo.Views;

public partial class BarcodeMappingPage : ContentPage
{
    BarcodeMappingViewModel Vm { get; set; }
    public BarcodeMappingPage(BarcodeMappingViewModel viewModel)
    {
        // The binding context is assigned before InitializeComponent, so XAML bindings attach to
        // the view model as they are created.
        BindingContext = viewModel;
        Vm = viewModel;
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        Shell.Current.Title = Title;
        InventoryEntry.Focus();
        // The view model keeps this entry so focus can return to the first step after a save.
        Vm.AfterSaveFocusEntry = InventoryEntry;
        Vm.TopLayoutName = nameof(MappingLayout);
        await Vm.InitializeAsync();
    }

    protected override void OnNavigatingFrom(NavigatingFromEventArgs args)
    {
        Vm.UnregisterMessenger();
        // Dismiss snackbar if present
        if (Snackbar.IsShown)
            Vm.snackbar?.Dismiss(default);
        InventoryEntry.Handler?.DisconnectHandler();
        MappedBarcodeEntry.Handler?.DisconnectHandler();
        SaveBtn.Handler?.DisconnectHandler();
        base.OnNavigatingFrom(args);
    }


    private async void Inventory_Completed(object sender, EventArgs e)
    {
        // A failed submission keeps focus in the same entry so it can be rescanned.
        if (await Vm.SubmitInventory())
        {
            AudioPlayer.PlaySuccessSound();
            MappedBarcodeEntry.Focus();
        }
        else
        {
            InventoryEntry.Focus();
        }
    }
    private async void Mapped_Completed(object sender, EventArgs e)
    {
        if (await Vm.SubmitMappedBarcode())
        {
            AudioPlayer.PlaySuccessSound();
            SaveBtn.Focus();
        }
        else
        {
            MappedBarcodeEntry.Focus();
        }
    }

    private void Inventory_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Any text change drops results validated for the earlier text.
        Vm.InvItem.ClearValidatedData();
    }
    private void MappedBarcodeEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        Vm.MappedItem.ClearValidatedData();
    }
}
