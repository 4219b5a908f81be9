/*
 * Login screen code-behind: each arrival sets the shell title, focuses the employee-number field,
 * checks settings, logs out and initializes the view model, while leaving unregisters messaging
 * and dismisses a shown snackbar. Completing a non-empty field plays a sound and moves focus to
 * the next control.
 */
using CommunityToolkit.Maui.Alerts;
using ZensaRo.Services;
using ZensaRo.ViewModels;

namespace ZensaRo.Views;

public partial class LoginPage : ContentPage
{
    private LoginViewModel Vm;
	public LoginPage(LoginViewModel viewModel)
	{
		BindingContext = viewModel;
		Vm = viewModel;

        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigatedToEventArgs args)
    {
        Shell.Current.Title = Title;
        EmpNbr.Focus();
        await Vm.CheckSettings();
        Vm.GlobalData.LogOut();
        await Vm.InitializeAsync();
    }

    protected override void OnNavigatingFrom(NavigatingFromEventArgs args)
    {
        Vm.UnregisterMessenger();
        if(Snackbar.IsShown)
        {
            Vm.snackbar?.Dismiss();
        }
        base.OnNavigatingFrom(args);
    }

    private void EmpNbr_Completed(object sender, EventArgs e)
    {
        // Empty input leaves focus where it is and plays no sound.
        if (!string.IsNullOrEmpty(EmpNbr.Text))
        {
            AudioPlayer.PlaySuccessSound();
            Password.Focus();
        }
    }

    private void Password_Completed(object sender, EventArgs e)
    {
        if (!string.IsNullOrEmpty(Password.Text))
        {
            AudioPlayer.PlaySuccessSound();
            LoginBtn.Focus();
        }
    }
}
