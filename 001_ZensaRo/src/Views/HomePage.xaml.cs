/*
 * Binds the home screen to its view model, copies the page title to the shell title, and
 * initializes the view model on every navigation to this page.
 */
using Microsoft.IdentityModel.Tokens;
using ZensaRo.ViewModels;

namespace ZensaRo.Views;

public partial class HomePage : ContentPage
{
	private readonly HomeViewModel Vm;

	public HomePage(HomeViewModel viewModel)
	{
		BindingContext = viewModel;
		Vm = viewModel;
		InitializeComponent();
	}

	protected override async void OnNavigatedTo(NavigatedToEventArgs args)
	{
		base.OnNavigatedTo(args);
		Shell.Current.Title = Title;
		await Vm.InitializeAsync();
	}
}
