namespace ZensaRo.AttachedProperties;

using Microsoft.IdentityModel.Tokens;
using Models;
using MinoLin;


/// <summary>
/// Respresents a Quantity entry
/// </summary>
public class PhysicalQuantityEntryItem : EntryItem
{

    #region Fields/Properties

    // info about object
    private decimal _qty;
    public decimal Qty
    {
        get => _qty;
        set => SetProperty(ref _qty, value);

    }

    #endregion


    #region Constructors
    public PhysicalQuantityEntryItem(PortalSqlCalls connection) : base(connection)
    {
        // Defaults to a count of one. ClearData restores the same default.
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
        decimal qty = 0;

        // look up the qty
        if (!decimal.TryParse(DisplayedText, out qty))
        {
        
            // The value is parsed from DisplayedText using the device culture's number format.
            throw new Exception("Quantity must be a number.");
        }

        // If less than 0 throw exception
        if (qty < 0)
        {
            // Unlike QuantityEntryItem, zero is allowed here, so an item counted as none can be
            // recorded.
            throw new Exception("Quantity must be greater than or equal to 0.");
        }

        // set values
        Qty = qty;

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
        DisplayedText = "1";
        Qty = 0;
    }

    /// <summary>
    /// Clears validated data for this control only
    /// </summary>
    public override void ClearValidatedData()
    {
        base.ClearValidatedData();
        // The typed text is kept. Only the parsed quantity is reset.
        Qty = 0;
    }

    #endregion

}
