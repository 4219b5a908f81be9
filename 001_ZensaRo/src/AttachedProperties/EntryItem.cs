using CommunityToolkit.Mvvm.ComponentModel;
using ZensaRo.Models;
using PortalSql = MinoLin.PortalSqlCalls;

namespace ZensaRo.AttachedProperties;

/// <summary>
/// The value behind one entry field: what is shown, what was scanned into it, and whether it has
/// been validated. Each kind of field derives from it and adds its own checks to Validate.
/// </summary>
public class EntryItem(PortalSql connection) : ObservableObject
{
    private string _displayedText = string.Empty;

    /// <summary>The text shown in (and typed into) the entry.</summary>
    public string DisplayedText
    {
        get => _displayedText;
        set => SetProperty(ref _displayedText, value);
    }

    /// <summary>A scanner's value, which wins over the typed text at the next Validate.</summary>
    public string? ScannedBarcodeValue { get; set; }

    /// <summary>The value the last Validate checked.</summary>
    public string ValueToValidate { get; set; } = string.Empty;

    public bool IsValidated { get; set; }

    /// <summary>The portal connection lookups go through.</summary>
    public PortalSql AllariaConnection { get; } = connection;

    /// <summary>
    /// Resets the idle timer and takes the scanned value (copied into DisplayedText) or else the
    /// typed text; true when there is a value to check.
    /// </summary>
    public virtual Task<bool> Validate()
    {
        (Application.Current as App)?.ResetIdleTimer();
        if (!string.IsNullOrEmpty(ScannedBarcodeValue))
            DisplayedText = ScannedBarcodeValue;
        ValueToValidate = string.IsNullOrEmpty(ScannedBarcodeValue) ? DisplayedText ?? string.Empty : ScannedBarcodeValue;
        return Task.FromResult(!string.IsNullOrEmpty(ValueToValidate));
    }

    /// <summary>Empties the field.</summary>
    public virtual void ClearData()
    {
        DisplayedText = string.Empty;
        ScannedBarcodeValue = null;
        ValueToValidate = string.Empty;
        IsValidated = false;
    }

    /// <summary>Keeps the text but makes it need validating again.</summary>
    public virtual void ClearValidatedData()
    {
        IsValidated = false;
    }

    /// <summary>
    /// A barcode of a known type is its type's letter, the code and a trailing C (A…C account,
    /// E…C equipment, W…C work order, P…C purchase order, I…C inventory); anything else is Unknown.
    /// </summary>
    public static BarCodeReferenceType GetBarcodeRefType(string barcode)
    {
        if (barcode.Length < 3 || barcode[^1] != 'C')
            return BarCodeReferenceType.Unknown;
        return barcode[0] switch
        {
            'A' => BarCodeReferenceType.Account,
            'E' => BarCodeReferenceType.Equipment,
            'W' => BarCodeReferenceType.WorkOrder,
            'P' => BarCodeReferenceType.PurchaseOrder,
            'I' => BarCodeReferenceType.Inventory,
            _ => BarCodeReferenceType.Unknown
        };
    }
}
