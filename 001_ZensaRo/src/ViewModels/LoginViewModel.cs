/*
 * Signs a user in by employee number and PIN against the portal database, then opens the home
 * route. LoginAsync runs its checks in order: the shared isEnable flag, the network, that a main
 * page exists, and that the database version equals App.AppDbVersion. It then requires both fields
 * to have text and looks up the user's id in PrFile. A match stores GlobalData.UserId, clears the
 * fields and starts the idle timer. Scanner messages are acted on here only for trigger releases,
 * which submit the current scan through TriggerNavigator.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Controls;
using OfflineTransactions.Handlers;
using ZensaRo.Services;
using ZensaRo.Services.Dialog;
using ZensaRo.Services.Messages;
using ZensaRo.Services.Navigation;
using ZensaRo.ViewModels.Base;
using System.Windows.Input;
using MinoLin;

namespace ZensaRo.ViewModels
{
    public class LoginViewModel : ViewModelBase
    {
        #region Commands
        public ICommand LoginCommand { get; private set; }
        public ICommand SettingsCommand { get; private set; }

        #endregion

        #region Bindable Properties

        /// <summary>
        /// Starts empty and is cleared again after a successful login, as is the password.
        /// </summary>
        private string empNbr = string.Empty;
        public string EmpNum
        {
            get { return empNbr; }
            set
            {
                this.empNbr = value;
                this.OnPropertyChanged(nameof(EmpNum));
            }
        }

        private string password = string.Empty;
        public string Password
        {
            get { return password; }
            set
            {
                this.password = value;
                this.OnPropertyChanged(nameof(Password));
            }
        }

        /// <summary>
        /// Set once in the constructor from App.AppVersion and raises no change notification.
        /// </summary>
        public string VersionString { get; set; }

        #endregion

        #region Constructor
        public LoginViewModel(IDialogService dialogService, INavigationService navigationService)
            : base(dialogService, navigationService)
        {
            SettingsCommand = new AsyncRelayCommand(SettingsAsync);
            LoginCommand = new AsyncRelayCommand(LoginAsync);
            VersionString = "Version: " + App.AppVersion;
        }

        public override async Task InitializeAsync()
        {
            RegisterMessenger();
            await base.InitializeAsync();
        }

        #endregion

        #region Public Methods

        public void RegisterMessenger()
        {
            if (!WeakReferenceMessenger.Default.IsRegistered<BarcodeScannedMessage>(this))
            {
                WeakReferenceMessenger.Default.Register<BarcodeScannedMessage>(this, async (r, m) =>
                {
                    await OnMessageReceived(r, m);
                });
            }
        }

        public void UnregisterMessenger()
        {
            WeakReferenceMessenger.Default.Unregister<BarcodeScannedMessage>(this);
        }

        /// <summary>
        /// Replaces the base scan handling. A true network status result plays an error sound and
        /// drops the message, and scan messages are ignored. Only a trigger release acts: it closes
        /// any open snackbar, then submits the current scan.
        /// </summary>
        public override async Task OnMessageReceived(object recipient, BarcodeScannedMessage message)
        {
            if (await CheckCurrentNetworkStatusAsync())
            {
                AudioPlayer.PlayErrorSound();
                return;
            }

            //this should only have to check for triggers, not scans, but just in case let's double check
            if (!message.IsScan)
            {
                if (message.Trigger == Services.Messages.TriggerPosition.Up)
                {
                    if (Snackbar.IsShown)
                        snackbar?.Dismiss();
                    TriggerNavigator.SubmitCurrentScan();
                }
            }
        }

        /// <summary>
        /// Sends the user to Settings when GlobalData.DeviceGuid is still Guid.Empty; otherwise it
        /// does nothing.
        /// </summary>
        public async Task CheckSettings()
        {
            if (GlobalData.DeviceGuid == Guid.Empty)
            {
                await this.NavigationService.NavigateToAsync("Settings");
                return;
            }
        }

        #endregion

        #region Private Methods

        private async Task LoginAsync()
        {
            if (!this.isEnable)
                return;

            // isEnable goes false before the first await so repeat taps on Login or Settings
            // return at once.
            this.ShowWait = true;
            this.isEnable = false;

            // A true result restores the flags and returns without a sound or message.
            if (await CheckCurrentNetworkStatusAsync())
            {
                this.ShowWait = false;
                this.isEnable = true;
                return;
            }

            if (Application.Current?.MainPage == null)
            {
                this.ShowWait = false;
                await ShowSnackbar("A problem occurred while logging in. Please restart the application and try again.");
                return;
            }

            // Login goes on only when the version equals App.AppDbVersion. With an app value of 5,
            // for example, 7 asks for an app update, 3 asks for a database update and 5 falls
            // through. Since 0 is what GetCurrentDatabaseVersion returns when the query fails or
            // yields no int, case 0 comes before the less-than case and returns quietly.
            var dbVersion = await GetCurrentDatabaseVersion();
            switch (dbVersion)
            {
                case > App.AppDbVersion:
                    await ShowSnackbar("ZensaRo requires an update. Please update the application to continue.");
                    this.ShowWait = false;
                    this.isEnable = true;
                    return;
                case 0:
                    this.ShowWait = false;
                    this.isEnable = true;
                    return;
                case < App.AppDbVersion:
                    await ShowSnackbar("ZensaRo requires an updated version of your Pro Fund Accounting database to continue. Please contact your administrator to update your database.");
                    this.ShowWait = false;
                    this.isEnable = true;
                    return;
            }

            // Empty fields are reported only after the version check, so the database is queried
            // even for an empty form.
            if (string.IsNullOrEmpty(this.EmpNum) || string.IsNullOrEmpty(this.Password))
            {
                this.ShowWait = false;
                this.isEnable = true;
                await ShowSnackbar("Please enter an Employee Number and PIN.");
            }
            else
            {
                var userId = 0;
                try
                {
                    var connection = await GlobalData.GetAuthorizedPortalConnection();
                    //Record was only displaying if IsActive = True This caused a null reference
                    //After removing the IsActive = True filter, the code works as intended
                    var empNum = this.EmpNum.Replace("'", "''");
                    // Doubling each single quote keeps a typed quote inside the SQL string literal
                    // instead of ending it.
                    var passCode = this.Password.Replace("'", "''");
                    var sql = $"select PrFileId from PrFile where EmpNbr = '{empNum}' AND PassCode = '{passCode}'";
                    // A result of 0 is treated below as no matching employee.
                    userId = await connection.ExecuteScalerAsync<int>(sql);
                }
                catch (Exception e)
                {
                    this.ShowWait = false;
                    this.isEnable = true;
                    await ShowSnackbar(e.Message);
                    return;
                }

                if (userId == 0)
                {
                    this.ShowWait = false;
                    this.isEnable = true;
                    await ShowSnackbar("Either the Employee Number or PIN is incorrect.");
                }
                else
                {
                    // The id stored here is what the charge and mapping pages write into each row
                    // as UserId.
                    GlobalData.UserId = userId;
                    this.EmpNum = string.Empty;
                    this.Password = string.Empty;
                    (Microsoft.Maui.Controls.Application.Current as App)?.StartIdleTimer();
                    ShowWait = false;
                    this.isEnable = true;
                    // The // prefix makes this an absolute Shell route, so Home replaces the
                    // navigation stack instead of sitting on top of the login page.
                    await Shell.Current.GoToAsync("//Home");
                }
            }

        }

        /// <summary>
        /// Reads the highest DBVersion in BarCodeDBVersion. Any result that is not a boxed int,
        /// including null, becomes 0. An exception shows a snackbar and also returns 0, which
        /// LoginAsync treats as a quiet stop.
        /// </summary>
        public async Task<int> GetCurrentDatabaseVersion()
        {
            int version = 0;
            try
            {
                var portalConnection = await GlobalData.GetAuthorizedPortalConnection();
                var portalDbVersion = await portalConnection.ExecuteScalerAsync("SELECT MAX(DBVersion) FROM BarCodeDBVersion;");
                version = (portalDbVersion as int?) ?? 0;
            }
            catch (Exception e)
            {
                await ShowSnackbar("An error occurred while checking the database version. " + e.Message);
            }
            return version;
        }

        /// <summary>
        /// Ignored while a login is in progress, because LoginAsync holds isEnable false.
        /// </summary>
        private async Task SettingsAsync()
        {
            if (!this.isEnable)
                return;
            await this.NavigationService.NavigateToAsync("Settings");
        }

        #endregion
    }
}
