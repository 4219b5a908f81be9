/*
 * Settings page whose view model, passed to the constructor, serves as binding context; it reloads
 * the view model on each arrival and dismisses the view model's snackbar when leaving.
 */
using ZensaRo.ViewModels;

namespace ZensaRo.Views;

public partial class Settings : ContentPage
{
	SettingsViewModel Vm;

	public Settings(SettingsViewModel viewModel)
	{
		BindingContext = viewModel;
		Vm = viewModel;
		InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        Shell.Current.Title = Title;
        // Runs on every navigation to this page, not only the first.
        await Vm.InitializeAsync();
    }

    protected override void OnNavigatingFrom(NavigatingFromEventArgs args)
    {
        // IsShown is a static check for any snackbar, but only the view model's snackbar is
        // dismissed.
        if (CommunityToolkit.Maui.Alerts.Snackbar.IsShown)
            Vm.snackbar?.Dismiss();
        base.OnNavigatingFrom(args);
    }
}
