namespace ZensaRo.AttachedProperties;

using Microsoft.IdentityModel.Tokens;
using Models;
using MinoLin;


/// <summary>
/// Respresents a unit price entry
/// </summary>
public class PriceEachEntryItem : EntryItem
{

    #region Fields/Properties

    // info about object
    private decimal _price;
    public decimal Price
    {
        get => _price;
        set => SetProperty(ref _price, value);

    }

    #endregion


    #region Constructors
    public PriceEachEntryItem(PortalSqlCalls connection) : base(connection)
    {
      

    }
    #endregion



    #region Overrides

    /// <summary>
    /// validates the barcode input
    /// </summary>
    public override Task<bool>
    Validate()
    {
        // reset idle timer
        (Application.Current as App)?.ResetIdleTimer();

        //  Text prop contains the cost each
        if (!DisplayedText.IsNullOrEmpty())
        {
            // Only typed text is read. There is no scanned-value path for a unit price.
            ValueToValidate = DisplayedText ?? string.Empty;
        }

        // if empty then this item is done
        if (ValueToValidate.IsNullOrEmpty())
        {
            // Empty fails without setting IsValidated, so a unit price is required, unlike
            // mileage.
            return Task.FromResult(false);
        }

       
        //  Validate the retrieved data
        decimal decTryVal =0;

        if (!decimal.TryParse(ValueToValidate,out decTryVal))
        {
          
            // Decimal and group separators follow the device culture.
            throw new Exception("Unit Price must be a number.");
        }

        // Zero is rejected as well as negatives, e.g. "0.00" throws.
        if (decTryVal <= 0)
        {
            throw new Exception("Unit Price must be greater than 0.");
        }


        // at this point it is good, set validated
        Price = decTryVal;

        IsValidated = true;
        return Task.FromResult(true);
    }
    #endregion




    #region Methods


    /// <summary>
    /// Clears all data for this control
    /// </summary>
    public override void ClearData()
    {
        base.ClearData();
        // Price always goes back to 0 on either clear, which is never a value Validate accepts.
        Price = 0;
    }

    /// <summary>
    /// Clears validated data for this control only
    /// </summary>
    public override void ClearValidatedData()
    {
        base.ClearValidatedData();
        Price = 0;
    }

    #endregion
}
