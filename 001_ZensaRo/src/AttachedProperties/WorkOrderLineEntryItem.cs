namespace ZensaRo.AttachedProperties;

using Microsoft.IdentityModel.Tokens;
using Models;
using PortalSql = MinoLin.PortalSqlCalls;

/// <summary>
/// Validates a line number within the work order held in WoNumber. The caller must set WoNumber
/// before Validate, since only ClearData changes it here.
/// </summary>
public class WorkOrderLineEntryItem : EntryItem
{
    public int WoNumber { get; set; }

    // properties
    private WOLine _woLineItem = new();
    public WOLine WoLineItem
    {
        get => _woLineItem;
        set => SetProperty(ref _woLineItem, value);

    }

    #region Constructors
    public WorkOrderLineEntryItem(PortalSql connection) : base(connection)
    {
        DisplayedText = "1";
    }
    #endregion


    /// <summary>
    /// validates the barcode input
    /// </summary>
    public override async Task<bool>
    Validate()
    {
        bool of_baseValidation = await base.Validate();

        // manage values
        ScannedBarcodeValue = null;
        if (!of_baseValidation || ValueToValidate == null)
        {
            return false;
        }


        //  Validate the retrieved data
        int woLine = 0;

        // look up the Work Order Line
        try
        {
            // Non-numeric input is turned into a user-facing message.
            woLine = int.Parse(ValueToValidate);
        }
        catch (FormatException)
        {
            throw new Exception("Work Order Line must be a number.");
        }

        // Try to look it up
        try
        {
            WOLine woLineRecord = await Lookup.LookupWorkOrderLine(WoNumber, woLine, AllariaConnection);

            // A null result becomes an empty line so the WOLineNbr check below reports it as not
            // found.
            WoLineItem = woLineRecord ?? new WOLine();


        }
        catch
        {
            // Any lookup error is replaced by a generic message. The original exception is not
            // kept.
            throw new Exception("There was a problem looking up the Work Order Line.");
        }


        // if nothing was found an empty line is held
        if (WoLineItem.WOLineNbr == 0)
        {
            throw new Exception("The Work Order Line entered was not found.");
        }


        // if we got here we have a line of some kind
        IsValidated = true;
        return true;
    }



    #region Methods


    /// <summary>
    /// Clears all data for this control
    /// </summary>
    public override void ClearData()
    {
        base.ClearData();
        WoLineItem = new WOLine();
        WoNumber = 0;
        DisplayedText = "1";
    }

    /// <summary>
    /// Clears validated data
    /// </summary>
    public override void ClearValidatedData()
    {
        base.ClearValidatedData();
        // WoNumber and the typed text are kept so the same work order can be validated again.
        WoLineItem = new WOLine();
    }

    #endregion

}
