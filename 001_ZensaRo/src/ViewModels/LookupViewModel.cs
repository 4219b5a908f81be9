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
/// Screen that looks up on-hand, pending, on-order and value figures for one scanned or typed
/// inventory item. Every action is gated on isEnable so that a second tap or scan cannot start
/// while a lookup is running.
/// </summary>
public class LookupViewModel : Base.ViewModelBase
{
    private string _lookupInfo = string.Empty;
    private string units = string.Empty;
    private string pending = string.Empty;
    private string onOrder = string.Empty;
    private string amount = string.Empty;
    private string description = string.Empty;
    private string name = string.Empty;
    private string type = string.Empty;
    private string category = string.Empty;
    private string manufactureNbr = string.Empty;
    private int _curPos;
    private InventoryEntryItem _invItem;

    /// <summary> Allows the view to clear the boxes. </summary>
    public ICommand ClearCommand { get; private set; }
    /// <summary> Command that allows the view to look up current inventory. </summary>
    public ICommand LookUpCommand { get; private set; }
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
    /// <summary> Text that will be updated on screen to show what is being looked up. </summary>
    public string LookupInfo
    {
        get { return _lookupInfo; }
        set
        {
            _lookupInfo = value;
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(LookupInfo)));
        }
    }
    /// <summary> The name of the current inventory item being looked up. </summary>
    public string Name
    {
        get => name;
        set
        {
            name = value;
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Name)));
        }
    }
    /// <summary> Information on the inventory item being looked up. </summary>
    public string Description
    {
        get => description;
        set
        {
            description = value;
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Description)));
        }
    }
    /// <summary> The inventory item's type. </summary>
    public string Type
    {
        get => type;
        set
        {
            type = value;
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Type)));
        }
    }
    /// <summary> The amount of units in stock. </summary>
    public string Units
    {
        get => units;
        set
        {
            units = value;
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Units)));
        }
    }
    /// <summary> The number of units waiting to be stocked. </summary>
    public string Pending
    {
        get => pending;
        set
        {
            pending = value;
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Pending)));
        }
    }
    /// <summary> The amount of units ordered from the supplier. </summary>
    public string OnOrder
    {
        get => onOrder;
        set
        {
            onOrder = value;
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(OnOrder)));
        }
    }
    /// <summary> The value of the units in stock. </summary>
    public string Amount
    {
        get => amount;
        set
        {
            amount = value;
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Amount)));
        }
    }
    /// <summary> The category that the inventory item belongs to. </summary>
    public string Category
    {
        get => category;
        set
        {
            category = value;
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Category)));
        }
    }
    /// <summary> The inventory item's manufacturer number. </summary>
    public string ManufactureNbr
    {
        get => manufactureNbr;
        set
        {
            manufactureNbr = value;
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(ManufactureNbr)));
        }
    }
    /// <summary> The inventory entry item that the view passed in. </summary>
    public InventoryEntryItem InvItem
    {
        get => _invItem;
        set => SetProperty(ref _invItem, value);
    }
    /// <summary> Create the view model, with a service to allow the user to create and view dialogs and navigate around the app. </summary>
    /// <param name="dialogService"> Service we use to create and view dialogs. </param>
    /// <param name="navigationService"> Service we use to navigate around the app. </param>
    public LookupViewModel(IDialogService dialogService, INavigationService navigationService) : base(dialogService, navigationService)
    {
        ClearCommand = new AsyncRelayCommand(ClearAsync);
        LookUpCommand = new AsyncRelayCommand(LookUpAsync);

        // The constructor cannot await, so this blocks on the connection task until it completes.
        // The resulting connection is shared by the entry item built from it.
        PortalSqlCalls sqlCalls = GlobalData.GetAuthorizedPortalConnection().Result;
        this._invItem = new InventoryEntryItem(sqlCalls);
    }

    public override async Task InitializeAsync()
    {
        // The barcode table is loaded before the messenger is registered. Scans that arrive during
        // initialization are therefore not routed through a half-loaded table.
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
        // The guard keeps repeated InitializeAsync calls from registering twice.
        // WeakReferenceMessenger throws if the same recipient registers the same message type a
        // second time.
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

    /// <summary> Check that the inventory item entry is valid, and update whether or not it is validated. </summary>
    /// <returns> bool that shows whether or not the inventory item is valid. </returns>
    public async Task<bool> SubmitInventory()
    {
        // This starts false so that a Validate call that throws counts as invalid. The error is
        // reported through OnFailedEntry rather than rethrown.
        bool isValid = false;
        try
        {
            isValid = await InvItem.Validate();
        }
        catch (Exception exC)
        {
            await OnFailedEntry(InvItem, exC.Message);
        }

        if (!isValid)
        {
            return false;
        }

        // If we got good data, play the good sound
        Services.AudioPlayer.PlaySuccessSound();

        // if we got this far, call the lookup function
        await LookUpAsync();

        return true;
    }

    /// <summary> Clear all the local values, used by the command and save. </summary>
    public void ClearData()
    {
        // Type, Category and ManufactureNbr are not reset here. LookupInfo is reset by ClearAsync
        // instead.
        Name = string.Empty;
        Description = string.Empty;
        Units = string.Empty;
        Pending = string.Empty;
        OnOrder = string.Empty;
        Amount = string.Empty;
    }
    /// <summary> Clear the screen by setting all entry box values to their default. </summary>
    /// <remarks> Allows the view to set the textbox back to the first line, Entry box back to the default type and blank text, and control values back to defaults. </remarks>
    protected async Task ClearAsync()
    {
        // Reset the idle timer
        if (Microsoft.Maui.Controls.Application.Current is App app)
            app.ResetIdleTimer();

        // Clearing is ignored while a lookup holds isEnable false, so the screen cannot be wiped
        // mid-request.
        if (!isEnable)
        {
            return;
        }

        if (await DialogService.ShowConfirmationAsync("Do you really want to clear all values?", "Alert!"))
        {
            LookupInfo = string.Empty;

            InvItem.ClearData();
            ClearData();
            curPos = 0;
        }

        // Focus returns to the entry box whether or not the user confirmed the clear.
        AfterSaveFocusEntry?.Focus();
    }
    /// <summary> Actually looks up the inventory item's information and updates locally. </summary>
    private async Task LookUpAsync()
    {
        // Reset the idle timer
        if (Microsoft.Maui.Controls.Application.Current is App app)
            app.ResetIdleTimer();

        if (!isEnable)
        {
            return;
        }

        // From here on, every exit path must restore ShowWait and isEnable, or the screen stays
        // locked. The OnFailedSave returns rely on that base helper to do the reset.
        ShowWait = true;
        isEnable = false;

        // Our next value to update on screen
        InventoryOnHand? currentInvAmounts = new();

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

        if (CollectionUtilities.IsNullOrEmpty(InvItem.DisplayedText))
        {
            await OnFailedSave("Please enter an Inventory Item.");
            return;
        }

        //If we haven't already double-checked this, do it now.
        if (!InvItem.IsValidated)
        {
            // SubmitInventory itself calls LookUpAsync on success. At that point isEnable is
            // already false, so the nested call returns immediately and the query below does the
            // real work.
            try
            {
                // Check that the inventory item is valid
                if (!await SubmitInventory())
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

        //Get the current inventory amounts for this inventory number
        try
        {
            // All four figures are requested because each one fills a display line below.
            currentInvAmounts = await Models.Lookup.GetInventoryOnHand(await GlobalData.GetAuthorizedPortalConnection(), 
                                                                intInventoryId: InvItem.InvItem.InventorId,
                                                                blnReturnBaseQty: true,
                                                                blnReturnBaseAmt: true,
                                                                blnReturnPendQty: true,
                                                                blnReturnOrderedQty: true);
        }
        catch
        {
            await OnFailedSave("An error occurred while looking up the inventory item.");
            return;
        }

        //Show the results
        Name = InvItem.InvItem.Name ?? string.Empty;
        Description = InvItem.InvItem.Description ?? string.Empty;

        // A null result means no amounts were found, which is reported as a failure. The name and
        // description shown just above still stay on screen.
        if (currentInvAmounts != default)
        {
            // The formatting uses the current culture with two decimals. For example, 12.5 on hand
            // in EA displays as "On hand: 12.50 EA", and a value of 1234.5 displays as "Value:
            // $1234.50".
            Units = "On hand: " + string.Format("{0:0.00}", currentInvAmounts.BaseQty) + " " + InvItem.InvItem.UnitText;
            Pending = "Pending: " + string.Format("{0:0.00}", currentInvAmounts.PendingQty) + " " + InvItem.InvItem.UnitText;
            OnOrder = "On order: " + string.Format("{0:0.00}", currentInvAmounts.Ordered) + " " + InvItem.InvItem.UnitText;
            Amount = "Value: " + string.Format("{0:$0.00}", currentInvAmounts.BaseAmt);
        }
        else
        {
            await OnFailedSave("No current inventory amounts were found.");
        }

        LookupInfo = string.Empty;

        ShowWait = false;
        isEnable = true;
        // Resetting the cursor position and focus readies the entry box for the next scan.
        curPos = 0;
        
        if (AfterSaveFocusEntry != null)
            { AfterSaveFocusEntry.Focus(); }
    }
}
