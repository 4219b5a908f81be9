using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;
using ZensaRo.Services.Dialog;
using ZensaRo.Services.Navigation;
using ZensaRo.ViewModels.Base;

namespace ZensaRo.ViewModels;

/// <summary>A session timeout the user can pick, in minutes.</summary>
public record TimeoutOption(string Label, int Minutes);

/// <summary>
/// The portal address ("host,port"), the device code this handheld is registered under, and the
/// session timeout.
/// </summary>
public class SettingsViewModel : ViewModelBase
{
    private string _address = string.Empty;
    private string _id = string.Empty;
    private TimeoutOption? _selectedTimeout;
    private bool _backButtonActive;

    public SettingsViewModel(IDialogService dialogService, INavigationService navigationService)
        : base(dialogService, navigationService)
    {
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        UpdateCommand = new AsyncRelayCommand(UpdateAsync);
    }

    public ICommand SaveCommand { get; }
    public ICommand UpdateCommand { get; }

    public string Address { get => _address; set => SetProperty(ref _address, value); }
    public string Id { get => _id; set => SetProperty(ref _id, value); }

    public List<TimeoutOption> TimeoutList { get; } =
        [new("5 minutes", 5), new("10 minutes", 10), new("15 minutes", 15), new("30 minutes", 30), new("60 minutes", 60)];

    public TimeoutOption? SelectedTimeout { get => _selectedTimeout; set => SetProperty(ref _selectedTimeout, value); }

    /// <summary>Settings is opened before anyone logs in, so the flyout stays shut.</summary>
    public FlyoutBehavior FlyoutStatus => FlyoutBehavior.Disabled;

    /// <summary>An unregistered device cannot go back to Login.</summary>
    public bool BackButtonActive { get => _backButtonActive; set => SetProperty(ref _backButtonActive, value); }

    public override Task InitializeAsync()
    {
        Address = GlobalData.IpandPort;
        Id = GlobalData.DeviceName;
        SelectedTimeout = TimeoutList.FirstOrDefault(t => t.Minutes == GlobalData.Timeout) ?? TimeoutList[2];
        BackButtonActive = GlobalData.DeviceGuid != Guid.Empty;
        return base.InitializeAsync();
    }

    /// <summary>
    /// Registers the device when it is not registered or the address or code changed, then saves
    /// the timeout.
    /// </summary>
    private async Task SaveAsync()
    {
        ShowWait = true;
        if (GlobalData.DeviceGuid == Guid.Empty || Address != GlobalData.IpandPort || Id != GlobalData.DeviceName)
        {
            try
            {
                string name = await GlobalData.RegisterDeviceAsync(Id, Address, Guid.NewGuid().ToString());
                GlobalData.PortalTokenCode = string.Empty;
                Id = name;
                BackButtonActive = true;
                await ShowSnackbar($"Device registered as {name}.");
            }
            catch (Exception e)
            {
                await OnFailedSave(e.Message);
                return;
            }
        }
        if (SelectedTimeout != null)
        {
            GlobalData.Timeout = SelectedTimeout.Minutes;
            GlobalData.SaveTimeout();
            (Application.Current as App)?.InitializeIdleTimer();
        }
        ShowWait = false;
    }

    /// <summary>Says whether the database expects a newer version of the app.</summary>
    private async Task UpdateAsync()
    {
        ShowWait = true;
        try
        {
            var portal = await GlobalData.GetAuthorizedPortalConnection();
            int version = Convert.ToInt32(await portal.ExecuteScalerAsync("SELECT MAX(DBVersion) FROM BarCodeDBVersion;"));
            ShowWait = false;
            await ShowSnackbar(version > App.AppDbVersion
                ? "A newer version of ZensaRo is needed for this database. Please install the update."
                : "ZensaRo is up to date.");
        }
        catch (Exception e)
        {
            await OnFailedSave(e.Message);
        }
    }
}
