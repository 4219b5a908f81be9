/*
 * Code-behind for an inventory lookup page: on arrival it gives its view model the entry to
 * refocus and a layout name, then initializes it; on leaving it unregisters messaging, dismisses
 * any shown snackbar and disconnects control handlers.
 */
using ZensaRo.ViewModels;

namespace ZensaRo.Views;

public partial class LookupPage : ContentPage
{
	private LookupViewModel Vm { get; set; }

	public LookupPage(LookupViewModel viewModel)
	{
		// The context is set before InitializeComponent, so XAML bindings have their source as
		// soon as they are created.
		BindingContext = viewModel;
		Vm = viewModel;
		InitializeComponent();
	}

	protected override async void OnNavigatedTo(NavigatedToEventArgs args)
	{
		base.OnNavigatedTo(args);
        Shell.Current.Title = Title;
        InventoryEntry.Focus();
        Vm.AfterSaveFocusEntry = InventoryEntry;
        Vm.TopLayoutName = "LookupLayout";
        await Vm.InitializeAsync();
	}

    protected override void OnNavigatingFrom(NavigatingFromEventArgs args)
    {
		Vm.UnregisterMessenger();

		if (CommunityToolkit.Maui.Alerts.Snackbar.IsShown) {
			Vm.snackbar?.Dismiss();
		}

        InventoryEntry.Handler?.DisconnectHandler();
        SaveBtn.Handler?.DisconnectHandler();
        base.OnNavigatingFrom(args);
    }

    private async void Inventory_Completed(object sender, EventArgs e)
	{
		await Vm.SubmitInventory();
	}

	private void Inventory_TextChanged(object sender, TextChangedEventArgs e)
	{
		// Any edit to the inventory text discards the previous lookup result, clearing both the
		// item's validated data and the view model's data.
		Vm.InvItem.ClearValidatedData();
        Vm.ClearData();
	}
}
