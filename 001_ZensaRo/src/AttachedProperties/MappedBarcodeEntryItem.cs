namespace ZensaRo.AttachedProperties;

using Microsoft.IdentityModel.Tokens;
using Models;
using PortalSql = MinoLin.PortalSqlCalls;


/// <summary>
/// Respresents an mapped barcode entry
/// </summary>
public class MappedBarcodeEntryItem(PortalSql connection) : EntryItem(connection)
{
    #region Overrides

    public override Task<bool> Validate()
    {

        // reset idle timer
        (Application.Current as App)?.ResetIdleTimer();

        //  Scanner returns a value in one property, while entry returns it in another.  
        //  Here we check for both then reset the value to validate for consistant processing
        if (!string.IsNullOrEmpty(ScannedBarcodeValue))
        {
            // A scanned value takes priority over typed text and is copied into the field so the
            // user sees what was scanned.
            DisplayedText = ScannedBarcodeValue;
        }
        if (!ScannedBarcodeValue.IsNullOrEmpty())
        {
            ValueToValidate = ScannedBarcodeValue ?? string.Empty;
        }
        else if (!DisplayedText.IsNullOrEmpty())
        {
            ValueToValidate = DisplayedText ?? string.Empty;
        }

        // if this is empty return false, they had to enter something now
        if (ValueToValidate.IsNullOrEmpty() || ValueToValidate == null)
        {
            // Unlike the optional fields, an empty mapping value is a failure here.
            return Task.FromResult(false);
        }

        //  Get the type and data based on the entered value
        BarCodeReferenceType barcodeType = GetBarcodeRefType(ValueToValidate);
        // Cleared after classifying so a later call falls back to the typed text instead of a
        // stale scan.
        ScannedBarcodeValue = null;


        if (barcodeType != BarCodeReferenceType.Unknown)
        {
            // Only values that match no known reference format can be mapped. Any recognised
            // barcode is rejected.
            throw new Exception("You cannot map an inventory barcode to another barcode type set in Pro Fund Accounting");
        }

        IsValidated = true;
        return Task.FromResult(true);

    }
    #endregion
}
