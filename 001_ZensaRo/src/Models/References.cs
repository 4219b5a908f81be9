using MinoLin;

namespace ZensaRo.Models;

/// <summary>A general ledger account (A…C barcodes).</summary>
public class GLAccts
{
    public int AutoIncrementID { get; set; }
    public string AcctNbr { get; set; } = string.Empty;
    public string AcctName { get; set; } = string.Empty;
}

/// <summary>A piece of equipment (E…C barcodes).</summary>
public class Equipmen
{
    public int EquipmenId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

/// <summary>A work order (W…C barcodes).</summary>
public class WorkOrde
{
    public int WONbr { get; set; }
    public string DescriptionOfWork { get; set; } = string.Empty;
}

/// <summary>A line of a work order.</summary>
public class WOLine
{
    public int WONbr { get; set; }
    public int WOLineNbr { get; set; }
    public string? Notes { get; set; }
}

/// <summary>A purchase order (P…C barcodes).</summary>
public class POHeader
{
    public int POHeaderId { get; set; }
    public string PONbr { get; set; } = string.Empty;
}

/// <summary>An item ordered on a purchase order.</summary>
public class POLines
{
    public int POLinesId { get; set; }
    public int POHeaderId { get; set; }
    public int InventorId { get; set; }
    public decimal? Quantity { get; set; }
    public decimal? PriceEach { get; set; }
}

/// <summary>A handheld known to the portal.</summary>
public class GALTEZADevices
{
    public int DeviceId { get; set; }
    public string DeviceName { get; set; } = string.Empty;
}

/// <summary>
/// A device code sold for a product. Registration fills DeviceGuid; the vendor sets ProductActive.
/// </summary>
public class GALTEZADeviceProduct : AllariaRecord
{
    [PrimaryKey]
    public int ID { get; set; }
    public int ProductID { get; set; }
    public int? DeviceID { get; set; }
    public string DeviceCode { get; set; } = string.Empty;
    public Guid? DeviceGuid { get; set; }
    public bool? ProductActive { get; set; }
    public DateTime? RegistrationDate { get; set; }
}
