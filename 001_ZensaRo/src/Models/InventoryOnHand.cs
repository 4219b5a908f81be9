namespace ZensaRo.Models;

/// <summary>
/// An item's figures from Lookup.GetInventoryOnHand; a figure that was not asked for stays null.
/// </summary>
public class InventoryOnHand
{
    public decimal? BaseQty { get; set; }
    public decimal? BaseAmt { get; set; }
    public decimal? PendingQty { get; set; }
    public decimal? Ordered { get; set; }
}
