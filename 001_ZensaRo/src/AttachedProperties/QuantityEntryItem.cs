using System.Threading.Tasks;

namespace ZensaRo.AttachedProperties;

using Microsoft.IdentityModel.Tokens;
using Models;
using MinoLin;


/// <summary>
/// Respresents a Quantity entry
/// </summary>
public class QuantityEntryItem : EntryItem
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
    public QuantityEntryItem(PortalSqlCalls connection) : base(connection)
    {
        // Defaults to one so an entry left untouched means one. HoursEntryItem replaces this with
        // blank.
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
            // A base failure or null value stops before any parsing.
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

        // If less than or equal to 0 throw exception
        if (qty <= 0)
        {
            // Zero is rejected here, unlike PhysicalQuantityEntryItem.
            throw new Exception("Quantity must be greater than 0.");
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
