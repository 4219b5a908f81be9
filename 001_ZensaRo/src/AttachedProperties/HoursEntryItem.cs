using Microsoft.IdentityModel.Tokens;
namespace ZensaRo.AttachedProperties;

using System.Threading.Tasks;
using PortalSql = MinoLin.PortalSqlCalls;


/// <summary>
/// Respresents the Hours custom entry item
/// </summary>
public class HoursEntryItem : QuantityEntryItem
{
    #region Constructors
    /// <summary>
    /// Starts blank instead of the "1" that QuantityEntryItem sets, so hours are optional until the
    /// user types one.
    /// </summary>
    public HoursEntryItem(PortalSql connection) : base(connection)
    {
        DisplayedText = string.Empty;
    }
    #endregion


    #region OverrideMethods

    /// <summary>
    /// Validates the hours input, an empty value is accepted
    /// </summary>
    public override async Task<bool>
    Validate()
    {

        // Call the base validation method
        bool of_baseValidation = await base.Validate();

        // manage values
        ScannedBarcodeValue = null;
        // Empty input counts as validated even when the base check failed, so this test must stay
        // ahead of the base result test.
        if (ValueToValidate.IsNullOrEmpty())
        {
            IsValidated = true;
            return true;
        }

        if (!of_baseValidation)
        {
            return false;
        }


        IsValidated = true;
        return true;

    }

    #endregion


    #region Methods

    /// <summary>
    /// clear all data
    /// </summary>
    public override void ClearData()
    {
        base.ClearData();
        DisplayedText = string.Empty;
    }

    #endregion

}
