/*
 * Backs the home page, whose only action is navigation: NavigateToPageCommand takes a page name as
 * its parameter and hands it to the navigation service. InitializeAsync resets the app's idle
 * timer before the base initialization runs.
 */
using ZensaRo.Services.Dialog;
using ZensaRo.Services.Navigation;
using ZensaRo.ViewModels.Base;
using System.Windows.Input;

namespace ZensaRo.ViewModels
{
    public class HomeViewModel : ViewModelBase
    {
        #region Bindable Properties
        public ICommand NavigateToPageCommand { get; }
        #endregion

        #region Constructor
        public HomeViewModel(IDialogService dialogService, INavigationService navigationService)
            : base(dialogService, navigationService)
        {
            NavigateToPageCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand<string>(NavigateToPage);
        }
        #endregion

        #region Public Methods
        public override async Task InitializeAsync()
        {
            (Microsoft.Maui.Controls.Application.Current as App)?.ResetIdleTimer();
            await base.InitializeAsync();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// A null page name does nothing; any other string goes to NavigateToAsync unchanged.
        /// </summary>
        private async Task NavigateToPage(string pageName)
        {
            if (pageName != null)
            {
                await NavigationService.NavigateToAsync(pageName);
            }
        }
        #endregion
    }
}
