using MinoLin;
using ZensaRo.AttachedProperties;
using ZensaRo.Models;

namespace ZensaRo.Tests;

/// <summary>The entry fields' rules and messages.</summary>
public class EntryItemTests
{
    /// <summary>
    /// Port 1 of the local machine, with no TestPortal started for it; items given this client are
    /// only tested on rules settled from their own text.
    /// </summary>
    private static readonly PortalSqlCalls NoPortal = new("127.0.0.1:1");

    /// <summary>
    /// Assert.ThrowsAsync&lt;Exception&gt; in xUnit matches the exact type, so a refusal must be a
    /// plain Exception; a subclass would fail the test.
    /// </summary>
    private static async Task<string> Refusal(EntryItem item, string text)
    {
        item.DisplayedText = text;
        return (await Assert.ThrowsAsync<Exception>(item.Validate)).Message;
    }

    [Fact]
    public async Task NumberRules()
    {
        Assert.Equal("Quantity must be greater than 0.", await Refusal(new QuantityEntryItem(NoPortal), "0"));
        Assert.Equal("Quantity must be a number.", await Refusal(new QuantityEntryItem(NoPortal), "two"));
        // Zero is refused for a charge quantity but accepted for a physical count, which only
        // refuses negatives.
        Assert.Equal("Quantity must be greater than or equal to 0.", await Refusal(new PhysicalQuantityEntryItem(NoPortal), "-1"));
        var count = new PhysicalQuantityEntryItem(NoPortal) { DisplayedText = "0" };
        Assert.True(await count.Validate());

        Assert.Equal("Unit Price must be greater than 0.", await Refusal(new PriceEachEntryItem(NoPortal), "0.00"));
        // A blank price returns false instead of throwing, so an empty field fails without a
        // message.
        Assert.False(await new PriceEachEntryItem(NoPortal).Validate());
        var price = new PriceEachEntryItem(NoPortal) { DisplayedText = "1.5" };
        Assert.True(await price.Validate());
        Assert.Equal(1.5m, price.Price);

        // Mileage and hours each validate when blank; only a value that is present must be a
        // number above 0.
        Assert.True(await new MileageEntryItem(NoPortal).Validate());
        Assert.Equal("Mileage must be greater than 0.", await Refusal(new MileageEntryItem(NoPortal), "0"));
        Assert.True(await new HoursEntryItem(NoPortal).Validate());
        var hours = new HoursEntryItem(NoPortal) { DisplayedText = "2.5" };
        Assert.True(await hours.Validate());
        Assert.Equal(2.5m, hours.Qty);
    }

    [Fact]
    public async Task ScannedValueWinsOverTypedText()
    {
        // A scanned value is copied into DisplayedText and parsed, e.g. "7" gives Qty 7.
        var quantity = new QuantityEntryItem(NoPortal) { ScannedBarcodeValue = "7" };
        Assert.True(await quantity.Validate());
        Assert.Equal(("7", 7m), (quantity.DisplayedText, quantity.Qty));
        // Empty typed text with nothing scanned is a plain false.
        Assert.False(await new QuantityEntryItem(NoPortal) { DisplayedText = "" }.Validate());
    }

    [Fact]
    public async Task LookupsOfWorkOrderLinesAndInventory()
    {
        using var portal = new TestPortal();
        PortalSqlCalls client = portal.Client();
        // With no text typed, the line of work order 55 validates and loads the notes of its first
        // line.
        var line = new WorkOrderLineEntryItem(client) { WoNumber = 55 };
        Assert.True(await line.Validate());
        Assert.Equal("Replace seal", line.WoLineItem.Notes);
        // The same item is reused: "2" is a number but no such line exists on order 55, while "x"
        // fails before any lookup.
        Assert.Equal("The Work Order Line entered was not found.", await Refusal(line, "2"));
        Assert.Equal("Work Order Line must be a number.", await Refusal(line, "x"));

        // The scanned form I1234C is reduced to "1234", and the found record has InventorId 3.
        var item = new InventoryEntryItem(client) { DisplayedText = "I1234C" };
        Assert.True(await item.Validate());
        Assert.Equal(("1234", 3), (item.DisplayedText, item.InvItem.InventorId));
        Assert.Equal("Item not found.", await Refusal(new InventoryEntryItem(client), "I99C"));
        // Changing NUT's Type to 'I' in the portal's table turns the same lookup into a refusal
        // mentioning "inactive".
        portal.Sql("UPDATE Inventor SET Type = 'I' WHERE Code = 'NUT'");
        Assert.Contains("inactive", await Refusal(new InventoryEntryItem(client), "NUT"));
    }

    [Fact]
    public void BarcodeReferenceTypes()
    {
        // The first letter picks the type and the code must end in C, e.g. "ETRUCK1C" is
        // Equipment.
        Assert.Equal(BarCodeReferenceType.Account, EntryItem.GetBarcodeRefType("A100C"));
        Assert.Equal(BarCodeReferenceType.Equipment, EntryItem.GetBarcodeRefType("ETRUCK1C"));
        Assert.Equal(BarCodeReferenceType.WorkOrder, EntryItem.GetBarcodeRefType("W55C"));
        Assert.Equal(BarCodeReferenceType.PurchaseOrder, EntryItem.GetBarcodeRefType("P9001C"));
        Assert.Equal(BarCodeReferenceType.Inventory, EntryItem.GetBarcodeRefType("I1C"));
        // Each of these is Unknown: X is no known prefix, "W55" lacks the closing C, "WC" has
        // nothing between, and "55" has neither letter.
        foreach (string other in new[] { "X55C", "W55", "WC", "55" })
            Assert.Equal(BarCodeReferenceType.Unknown, EntryItem.GetBarcodeRefType(other));
    }

    [Fact]
    public async Task MappedBarcodeRefusesKnownTypes()
    {
        // A barcode that reads as a known type cannot be mapped, while free text such as ABC123
        // can.
        Assert.Contains("You cannot map", await Refusal(new MappedBarcodeEntryItem(NoPortal), "W55C"));
        Assert.True(await new MappedBarcodeEntryItem(NoPortal) { DisplayedText = "ABC123" }.Validate());
        Assert.False(await new MappedBarcodeEntryItem(NoPortal).Validate());
    }
}
