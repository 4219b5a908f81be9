using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.IdentityModel.Tokens;
using ZensaRo.AttachedProperties;
using ZensaRo.Models;
using ZensaRo.Services;
using ZensaRo.Services.Dialog;
using ZensaRo.Services.Navigation;
using System.ComponentModel;
using System.Windows.Input;
using MinoLin;

namespace ZensaRo.ViewModels;

/// <summary>
/// Screen that records an hours and/or mileage reading against an equipment code or a work order.
/// The reading is saved as one transaction of TransType 3.
/// </summary>
public class MeterReadViewModel : Base.ViewModelBase
{
    private int _curPos;
    private ReferenceEntryItem _refItem;
    private HoursEntryItem _hoursItem;
    private MileageEntryItem _mileageItem;
    /// <summary>
    /// Only equipment and work-order barcodes are accepted as the reference. This list is handed to
    /// ReferenceEntryItem for its validation.
    /// </summary>
    private List<BarCodeReferenceType> _validTypes =  new List<BarCodeReferenceType> { BarCodeReferenceType.Equipment, BarCodeReferenceType.WorkOrder };

    /// <summary> Allows the view to clear the boxes. </summary>
    public ICommand ClearCommand { get; private set; }
    /// <summary> Command that allows the view to save data. </summary>
    public ICommand SaveCommand { get; private set; }
    /// <summary> The current position of the cursor in the Entry box in the view. </summary>
    public int curPos
    {
        get => _curPos;
        set
        {
            _curPos = value;
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(curPos)));
        }
    }
    /// <summary> The reference entry item that the view passed in. </summary>
    public ReferenceEntryItem RefItem
    {
        get => _refItem;
        set => SetProperty(ref _refItem, value);
    }
    /// <summary> The hours entry item that the view passed in. </summary>
    public HoursEntryItem HoursItem
    {
        get => _hoursItem;
        set => SetProperty(ref _hoursItem, value);
    }
    /// <summary> The mileage entry item that the view passed in. </summary>
    public MileageEntryItem MileageItem
    {
        get => _mileageItem;
        set => SetProperty(ref _mileageItem, value);
    }
    /// <summary> Create the view model, with a service to allow the user to create and view dialogs and navigate around the app. </summary>
    /// <param name="dialogService"> Service we use to create and view dialogs. </param>
    /// <param name="navigationService"> Service we use to navigate around the app. </param>
    public MeterReadViewModel(IDialogService dialogService, INavigationService navigationService) : base(dialogService, navigationService)
    {
        ClearCommand = new AsyncRelayCommand(ClearAsync);
        SaveCommand = new AsyncRelayCommand(SaveAsync);

        // The constructor blocks on the connection task. All three entry items share the single
        // connection it returns.
        PortalSqlCalls sqlCalls = GlobalData.GetAuthorizedPortalConnection().Result;
        this._refItem = new ReferenceEntryItem(sqlCalls, _validTypes);
        this._hoursItem = new HoursEntryItem(sqlCalls);
        this._mileageItem = new MileageEntryItem(sqlCalls);
    }

    public override async Task InitializeAsync()
    {
        await LoadBarcodeTransTable();
        RegisterMessenger();
        if (Microsoft.Maui.Controls.Application.Current is App app)
        {
            app.ResetIdleTimer();
        }
        await base.InitializeAsync();
    }

    // This method is used to register the messenger for the ViewModel.
    public void RegisterMessenger()
    {
        if (!WeakReferenceMessenger.Default.IsRegistered<Services.Messages.BarcodeScannedMessage>(this))
        {
            WeakReferenceMessenger.Default.Register<Services.Messages.BarcodeScannedMessage>(this, async (r, m) =>
            {
                await OnMessageReceived(r, m);
            });
        }
    }

    // This method is used to unregister the messenger for the ViewModel.
    public void UnregisterMessenger()
    {
        WeakReferenceMessenger.Default.Unregister<Services.Messages.BarcodeScannedMessage>(this);
    }

    /// <summary> Check that the reference item entry is valid, and update whether or not it is validated. </summary>
    /// <returns> bool that shows whether or not the reference item is valid. </returns>
    public async Task<bool> SubmitReferenceItem()
    {
        // A reference that is already validated is not checked again. A Validate call that throws
        // is treated as invalid after the failure is reported.
        bool isValid = RefItem.IsValidated;
        if (!isValid)
        {
            try
            {
                isValid = await RefItem.Validate();
            }
            catch (Exception exC)
            {
                await OnFailedEntry(RefItem, exC.Message);
            }

            if (!isValid)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary> Check that the hours entry is valid, and update whether or not it is validated. </summary>
    /// <returns> bool that shows whether or not the hours are valid. </returns>
    public async Task<bool> SubmitHours()
    {
        // This starts false so that an exception from Validate yields an invalid result.
        bool isValid = false;
        try
        {
            isValid = await HoursItem.Validate();
        }
        catch (Exception exC)
        {
            await OnFailedEntry(HoursItem, exC.Message);
        }

        if (!isValid)
        {
            return false;
        }

        return true;
    }

    /// <summary> Check that the mileage entry is valid, and update whether or not it is validated. </summary>
    /// <returns> bool that shows whether or not the mileage is valid. </returns>
    public async Task<bool> SubmitMileage()
    {
        bool isValid = false;
        try
        {
            isValid = await MileageItem.Validate();
        }
        catch (Exception exC)
        {
            await OnFailedEntry(MileageItem, exC.Message);
        }

        if (!isValid)
        {
            return false;
        }

        return true;
    }

    /// <summary> Clear the screen by setting all entry box values to their default. </summary>
    /// <remarks> Allows the view to set the textbox back to the first line, Entry box back to the default type and blank text, and control values back to defaults. </remarks>
    protected async Task ClearAsync()
    {
        // Reset the idle timer
        if (Microsoft.Maui.Controls.Application.Current is App app)
            app.ResetIdleTimer();

        if (!isEnable)
        {
            return;
        }

        // Everything is cleared only after the user confirms, and focus is returned regardless of
        // the answer.
        if (await DialogService.ShowConfirmationAsync("Do you really want to clear all values?", "Alert!"))
        {
            RefItem.ClearData();
            HoursItem.ClearData();
            MileageItem.ClearData();
            curPos = 0;
        }

        AfterSaveFocusEntry?.Focus();
    }
    /// <summary> Save the transaction to the database, and clears the screen. </summary>
    private async Task SaveAsync()
    {
        // Reset the idle timer
        if (Microsoft.Maui.Controls.Application.Current is App app)
            app.ResetIdleTimer();

        if (!isEnable)
        {
            return;
        }

        // Every exit path after this must restore ShowWait and isEnable. The OnFailedSave returns
        // rely on that helper to do the reset.
        ShowWait = true;
        isEnable = false;

        // Check our network availability. If no network is available, return with no connection
        if (await CheckCurrentNetworkStatusAsync())
        {
            // Play error sound to alert the user that validation failed
            Services.AudioPlayer.PlayErrorSound();

            // Turn off wait icon
            ShowWait = false;
            isEnable = true;

            return;
        }

        // An equipment code or work order is mandatory. Hours and mileage are checked separately
        // below.
        if (CollectionUtilities.IsNullOrEmpty(RefItem.DisplayedText))
        {
            await OnFailedSave("Please enter a Work Order or Equipment Code.");
            return;
        }

        //If we haven't already double-checked this, do it now.
        if (!RefItem.IsValidated)
        {
            try
            {
                // Check that the reference item is valid
                if (!await SubmitReferenceItem())
                {
                    ShowWait = false;
                    isEnable = true;
                    return;
                }
            }
            catch (Exception exC)
            {
                await OnFailedSave(exC.Message);
                return;
            }
        }

        //If we haven't already double-checked this, do it now.
        if (!HoursItem.IsValidated)
        {
            try
            {
                // Check that the hours are valid
                if (!await SubmitHours())
                {
                    ShowWait = false;
                    isEnable = true;
                    return;
                }
            }
            catch (Exception exC)
            {
                await OnFailedSave(exC.Message);
                return;
            }
        }

        //If we haven't already double-checked this, do it now.
        if (!MileageItem.IsValidated)
        {
            try
            {
                // Check that the mileage is valid
                if (!await SubmitMileage())
                {
                    ShowWait = false;
                    isEnable = true;
                    return;
                }
            }
            catch (Exception exC)
            {
                await OnFailedSave(exC.Message);
                return;
            }
        }

        // At least one reading is required. Either field may be blank as long as the other one
        // holds a value.
        if (CollectionUtilities.IsNullOrEmpty(HoursItem.DisplayedText) && CollectionUtilities.IsNullOrEmpty(MileageItem.DisplayedText))
        {
            await OnFailedSave("Please enter either Hours or Mileage for this Equipment or Work Order.");
            return;
        }

        try
        {
            // The effective date is taken from the database server's date with the time part
            // dropped. A device with a wrong clock therefore cannot mis-date the transaction.
            object gotDate = await Transactions.PortalInterfaceCalls.ExecuteScalerAsync("select CAST(GETDATE() AS DATE)");

            if (gotDate == null)
            {
                await OnFailedSave("Unable to get date from database. Please check your connection and try again.");
                return;
            }

            // The cast assumes the scalar comes back as DateTime. Any other type throws and lands
            // in the catch below.
            DateTime effDate = (DateTime)gotDate;

            var InsertedItem = Transactions.NewRow();
            InsertedItem.EffDate = effDate;
            InsertedItem.TransType = (int)BarCodeTransType.MeterReading;
            // The reference type and its value identify which equipment or work order the reading
            // belongs to.
            InsertedItem.RefType = (int?)RefItem.RefType;
            InsertedItem.RefValueOne = RefItem.RefData;
            // Each reading is written only when its box has text. A blank field leaves that column
            // unset instead of writing zero.
            if (!string.IsNullOrEmpty(MileageItem.DisplayedText))
            {
                InsertedItem.RefValueTwo = MileageItem.Mileage;
            }
            if (!string.IsNullOrEmpty(HoursItem.DisplayedText))
            {
                InsertedItem.Quantity = HoursItem.Qty;
            }
            InsertedItem.UserId = GlobalData.UserId;
            InsertedItem.DeviceId = GlobalData.DeviceId;


            // The screen is cleared only when the row was stored. On failure the entries stay so
            // the user can retry.
            if (await Transactions.UpdateAsync())
            {
                RefItem.ClearData();
                MileageItem.ClearData();
                HoursItem.ClearData();
                curPos = 0;

                await Services.AudioPlayer.PlaySuccessSaveSound();
            }
            else
            {
                await OnFailedSave("The transaction was not saved. Please check your information and try again.");
            }
        }   
        catch
        {
            await OnFailedSave("An error occurred while saving to the database.");
            return;
        }

        ShowWait = false;
        isEnable = true;
        if (AfterSaveFocusEntry != null)
            { AfterSaveFocusEntry.Focus(); }
    }
}
