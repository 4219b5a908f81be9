
namespace ZensaRo.AttachedProperties;

using Microsoft.IdentityModel.Tokens;
using Models;
using PortalSql = MinoLin.PortalSqlCalls;


/// <summary>
/// Respresents a inventory barcode entry
/// </summary>
public class InventoryEntryItem(PortalSql connection) : EntryItem(connection)
{
    #region Fields/Properties

    // info about object
    private Inventor _invItem = new();
    public Inventor InvItem
    {
        get => _invItem;
        set => SetProperty(ref _invItem, value);

    }

    #endregion


    /// <summary>
    /// Validates the data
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


        // look up that inventory item
        Inventor invItem = await GetInventoryItem(ValueToValidate);

        // manage var if not found
        if (invItem.InventorId == 0 && ValueToValidate.Length >= 3 && ValueToValidate[0].Equals('I') && ValueToValidate[^1].Equals('C'))
        {
            // If the raw value is not found and looks like "I…C", retry with the wrapper stripped,
            // e.g. "I1234C" becomes "1234". The length check of at least 3 keeps the inner value
            // non-empty.
            invItem = await GetInventoryItem(ValueToValidate.Substring(1, ValueToValidate.Length -2));
        }

        // send error message that it was not found
        if (invItem.InventorId == 0)
        {
            // An id of 0 means neither lookup found a record.
            throw new Exception("Item not found.");
        }

        // if null we have bad data
        if (string.IsNullOrEmpty(invItem.Type))
        {
            throw new Exception("The entered inventory item does not have a type. Please enter an inventory item with a type set to active.");
        }

        // I = inactive
        if (invItem.Type.ToUpper().Equals("I"))
        {
            // Checked only after the null/empty guard above, so ToUpper always has a value. The
            // comparison ignores case.
            throw new Exception("The entered inventory item is set to inactive. Please enter an active inventory item.");
        }

        // set the text if needed
        if (invItem.Code != DisplayedText)
        {
            // Shows the item's stored code in place of what was entered, e.g. the stripped code
            // after an "I…C" scan.
            DisplayedText = invItem.Code;
        }
        
        InvItem = invItem;
        IsValidated = true;
        return true;
    }

    /// <summary>
    /// Looks up the inventory item with the  provided barcode
    /// </summary>
    public async Task<Inventor>
    GetInventoryItem(string barcodeInfo)
    {

        // return all the things
        try
        {
            return await Lookup.LookupInventoryItem(barcodeInfo, AllariaConnection);
        }
        catch (Exception e)
        {
            // Any lookup failure is rethrown as a plain Exception with the inner exception's text
            // appended.
            throw new Exception("An error occurred while looking up the inventory item.\n\n" + e.InnerException);
        }

    }


    /// <summary>
    /// Clears all data
    /// </summary>
    public override void ClearData()
    {
        base.ClearData();
        // Reset to an empty record rather than null, so InvItem.InventorId can always be read.
        InvItem = new();
    }

    /// <summary>
    /// Clear validated data only
    /// </summary>
    public override void ClearValidatedData()
    {
        base.ClearValidatedData();
        InvItem = new();
    }
}
