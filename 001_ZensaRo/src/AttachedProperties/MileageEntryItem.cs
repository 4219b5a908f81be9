namespace ZensaRo.AttachedProperties;

using Microsoft.IdentityModel.Tokens;
using Models;
using MinoLin;




/// <summary>
/// Respresents a mileage entry
/// </summary>
public class MileageEntryItem : EntryItem
{

    #region Fields/Properties

    // info about object
    private int _mileage;
    public int Mileage
    {
        get => _mileage;
        set => SetProperty(ref _mileage, value);

    }

    #endregion


    #region Constructors
    public MileageEntryItem(PortalSqlCalls connection) : base(connection)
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

       
        //  Text prop contains the line to add
        if (!DisplayedText.IsNullOrEmpty())
        {
            // Only typed text is read here. When it is empty, ValueToValidate keeps whatever it
            // already held.
            ValueToValidate = DisplayedText ?? string.Empty;
        }

        // if empty it is validated, we don't care
        if (ValueToValidate.IsNullOrEmpty())
        {
            // Mileage is optional. An empty value passes and leaves Mileage at its current value.
            IsValidated = true;
            return Task.FromResult(true);
        }

        
        //  Validate the retrieved data
        int
            mileage = 0;

        // look up the qty
        if (!int.TryParse(ValueToValidate, out mileage))
        {

            // int.TryParse rejects fractions such as "12.5" and values above 2147483647.
            throw new Exception("Mileage must be a number.");
        }

        // If less than or equal to 0 throw exception
        if (mileage <= 0)
        {
            // Zero is rejected as well as negatives.
            throw new Exception("Mileage must be greater than 0.");
        }

        // set values
        Mileage = mileage;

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
        Mileage = 0;
    }

    /// <summary>
    /// Clears validated data for this control only
    /// </summary>
    public override void ClearValidatedData()
    {
        base.ClearValidatedData();
        Mileage = 0;
    }

    #endregion

}
