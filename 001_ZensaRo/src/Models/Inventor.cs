/*
 * Holds one inventory item's row, filled from the Inventor table by Lookup's queries.
 */
namespace ZensaRo.Models;

/// <summary>An inventory item. Type "I" marks an inactive item.</summary>
public class Inventor
{
    /// <summary>
    /// Stays 0 in the empty Inventor that LookupInventoryItem returns when no code matches.
    /// </summary>
    public int InventorId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Type { get; set; }
    public string? UnitText { get; set; }
    public bool? SuppressQtyCheck { get; set; }
    public decimal? BaseQty { get; set; }
    public decimal? BaseAmt { get; set; }
}
