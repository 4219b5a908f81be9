/*
 * Makes a purchase order reference field optional: the reference lookup runs as usual, but an
 * empty entry counts as validated even when that lookup reports failure.
 */
namespace ZensaRo.AttachedProperties;

using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using Models;
using MinoLin;


/// <summary>
/// Respresents a purchase order barcode entry
/// </summary>
public class PurchaseOrderEntryItem : ReferenceEntryItem
{

    // constructor
    public
    PurchaseOrderEntryItem(PortalSqlCalls connection, List<BarCodeReferenceType> validTypes = null) : base(connection,validTypes)
    {
        
    }



    /// <summary>
    /// Validates the data
    /// </summary>
    public override async Task<bool>
    Validate()
    {
        bool of_baseValidation = await base.Validate();

        // manage values
        ScannedBarcodeValue = null;
        // Checked before the base result so a blank field passes; any exception thrown by the base
        // lookup still propagates.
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
}
