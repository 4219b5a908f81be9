/*
 * Each test starts its own TestPortal and, mostly, a Handheld tied to it, then drives the app with
 * text commands through Do and checks the screen text Do returns. Saves are checked by counting
 * BarCodeTrans rows in the portal's database afterwards. Where a test needs some state, it changes
 * the portal's rows with Sql before or between steps, such as ProductActive or a BaseQty.
 */
namespace ZensaRo.Tests;

/// <summary>Each job of the app, driven through the handheld stand-in against the portal stand-in.</summary>
public class JobTests
{
    /// <summary>
    /// The where text is pasted into the query as is, and "1 = 1" counts every row; the unboxing
    /// cast needs Sql to return the count as a boxed long.
    /// </summary>
    private static long Count(TestPortal portal, string where) =>
        (long)portal.Sql($"SELECT COUNT(*) FROM BarCodeTrans WHERE {where}")!;

    [Fact]
    public void RegisterDevice()
    {
        using var portal = new TestPortal();
        // Built without a portal, the device starts on the Settings page, so the portal's address
        // has to be typed before saving.
        using var device = new Handheld();
        Assert.Contains("[Settings]", device.Do("show"));
        device.Do($"type txtAddress {portal.Address}");

        device.Do("type txtDevice NOPE");
        Assert.Contains("Device Id not found", device.Do("tap btnSave"));

        device.Do("type txtDevice DEV-001");
        Assert.Contains("Device registered as Dock scanner.", device.Do("tap btnSave"));
        // A successful registration writes a DeviceGuid onto row 1 of the product table.
        Assert.NotNull(portal.Sql("SELECT DeviceGuid FROM GALTEZADeviceProduct WHERE ID = 1"));

        // Once ProductActive is 1, registering the same device Id again is refused.
        portal.Sql("UPDATE GALTEZADeviceProduct SET ProductActive = 1");
        device.Do("type txtDevice DEV-001");
        Assert.Contains("already activated", device.Do("tap btnSave"));
    }

    [Fact]
    public void LogIn()
    {
        using var portal = new TestPortal();
        using var device = new Handheld(portal);
        // Before logging in, Home cannot be opened from the flyout.
        Assert.Contains("The flyout is shut", device.Do("open Home"));
        Assert.Contains("[Login]", device.Do("show"));
        // With the product inactive, logging in reports the registration problem.
        portal.Sql("UPDATE GALTEZADeviceProduct SET ProductActive = 0");
        Assert.Contains("Problem with the device registration", device.LogIn());

        portal.Sql("UPDATE GALTEZADeviceProduct SET ProductActive = 1");
        // A type command with no text clears the entry, so the login button finds the PIN missing.
        device.Do("type Password");
        Assert.Contains("Please enter an Employee Number and PIN.", device.Do("tap LoginBtn"));
        // LogIn given "9999" instead of its default is refused as incorrect; the call after it
        // with the default succeeds.
        Assert.Contains("Either the Employee Number or PIN is incorrect.", device.LogIn("9999"));
        device.LogIn();
        Assert.Contains("[Home]", device.Do("show"));
    }

    [Fact]
    public void HomeOpensEachJob()
    {
        using var portal = new TestPortal();
        using var device = new Handheld(portal);
        device.LogIn();
        // Each Home button with the title of the page it opens; back returns to Home so the next
        // tap starts from there.
        foreach ((string button, string title) in new[] { ("imgCharge", "Charge"), ("imgReceive", "Receive"), ("imgPhysical", "Physical"),
                     ("imgMeterads", "Meter Reads"), ("imgBarcodeMapping", "Barcode Mapping"), ("imgLookup", "Lookup") })
        {
            device.Do($"tap {button}");
            Assert.Contains($"[{title}]", device.Do("show"));
            device.Do("back");
        }
    }

    [Fact]
    public void ChargeWithWorkOrderLineAndOnHandLimit()
    {
        using var portal = new TestPortal();
        using var device = new Handheld(portal);
        device.LogIn();
        device.Do("tap imgCharge");
        // Scanning work order 55 fills its line entry with "1", and that entry carries the *
        // marker.
        device.Do("scan W55C");
        Assert.Contains("entry WolEntry \"1\" *", device.Do("show"));
        device.Do("enter WolEntry");
        // With BaseQty cleared for NUT, the on-hand check refuses any quantity of it.
        portal.Sql("UPDATE Inventor SET BaseQty = NULL WHERE Code = 'NUT'");
        device.Do("scan NUT");
        Assert.Contains("greater than the quantity you have on hand", device.Do("tap SaveBtn"));
        // BOLT shows 10.00 on hand in LookupShowsFigures, so 11 is refused below and 3 is saved.
        device.Do("type InventoryEntry BOLT");
        device.Do("enter InventoryEntry");
        device.Do("type QuantityEntry 11");
        Assert.Contains("greater than the quantity you have on hand", device.Do("tap SaveBtn"));
        Assert.Equal(0, Count(portal, "1 = 1"));

        device.Do("type QuantityEntry 3");
        device.Do("tap SaveBtn");
        Assert.Equal(1, Count(portal, "TransType = 0 AND RefType = 2 AND RefValueOne = 55 AND WOLine = 1 AND InvCodeId = 1 AND Quantity = 3 AND UserId = 12 AND DeviceId = 7"));
    }

    [Fact]
    public void ReceiveAgainstPurchaseOrder()
    {
        using var portal = new TestPortal();
        using var device = new Handheld(portal);
        device.LogIn();
        device.Do("tap imgReceive");
        device.Do("scan P9001C");
        device.Do("scan BOLT");
        string screen = device.Do("show");
        // Purchase order 9001 supplies quantity 12.00 at 2.50 each, and the expected 30.00 equals
        // 12 × 2.50.
        Assert.Contains("entry QuantityEntry \"12.00\"", screen);
        Assert.Contains("entry UnitPriceEntry \"2.50\"", screen);
        Assert.Contains("30.00", screen);

        device.Do("tap SaveBtn");
        // The stored reference is 9 although the barcode reads 9001.
        Assert.Equal(1, Count(portal, "TransType = 1 AND RefType = 3 AND RefValueOne = 9 AND InvCodeId = 1 AND Quantity = 12 AND Amount = 2.5"));
    }

    [Fact]
    public void PhysicalCount()
    {
        using var portal = new TestPortal();
        using var device = new Handheld(portal);
        // A receive of BOLT still pending from device 7 makes the physical count refuse BOLT.
        portal.Sql("INSERT INTO BarCodeTrans (EffDate, TransType, InvCodeId, Quantity, UserId, DeviceId) VALUES ('2026-01-01', 1, 1, 2, 12, 7)");
        device.LogIn();
        device.Do("tap imgPhysical");
        Assert.Contains("Pending activity was detected", device.Do("scan BOLT"));

        device.Do("type InventoryEntry NUT");
        device.Do("enter InventoryEntry");
        // NUT's count entry starts at 4.00; the saved row keeps the typed 3 with Rate 4 and Amount
        // 2.
        Assert.Contains("entry QuantityEntry \"4.00\" *", device.Do("show"));
        device.Do("type QuantityEntry 3");
        device.Do("tap SaveBtn");
        Assert.Equal(1, Count(portal, "TransType = 2 AND InvCodeId = 2 AND Quantity = 3 AND Rate = 4 AND Amount = 2"));
    }

    [Fact]
    public void MeterReadNeedsHoursOrMileage()
    {
        using var portal = new TestPortal();
        using var device = new Handheld(portal);
        device.LogIn();
        device.Do("tap imgMeterads");
        device.Do("scan ETRUCK1C");
        // Neither hours nor mileage is filled yet.
        Assert.Contains("Please enter either Hours or Mileage", device.Do("tap SaveBtn"));

        // Hours uses the shared number rule, so its message says "Quantity".
        device.Do("type HoursEntry abc");
        Assert.Contains("Quantity must be a number.", device.Do("tap SaveBtn"));
        // Hours is cleared first, so the next refusal comes from mileage alone.
        device.Do("type HoursEntry");
        device.Do("type MileageEntry 0");
        Assert.Contains("Mileage must be greater than 0.", device.Do("tap SaveBtn"));
        Assert.Equal(0, Count(portal, "1 = 1"));

        device.Do("type MileageEntry 1200");
        device.Do("tap SaveBtn");
        // Truck TRUCK1 is stored as reference 4, the mileage goes in RefValueTwo, and Quantity
        // stays null with no hours.
        Assert.Equal(1, Count(portal, "TransType = 3 AND RefType = 0 AND RefValueOne = 4 AND RefValueTwo = 1200 AND Quantity IS NULL"));
    }

    [Fact]
    public void MapBarcode()
    {
        using var portal = new TestPortal();
        using var device = new Handheld(portal);
        device.LogIn();
        device.Do("tap imgBarcodeMapping");
        device.Do("scan BOLT");
        // The work order barcode is refused, so BOLT stays the item being mapped.
        Assert.Contains("You cannot map an inventory barcode", device.Do("scan W55C"));

        device.Do("scan ABC123");
        device.Do("tap SaveBtn");
        Assert.Equal(1, Count(portal, "TransType = 4 AND InvCodeId = 1 AND MappingCode = 'ABC123'"));
    }

    [Fact]
    public void LookupShowsFigures()
    {
        using var portal = new TestPortal();
        using var device = new Handheld(portal);
        // With a receive of 5 and a charge of 2 of BOLT pending, the expected Pending 3.00 equals
        // 5 − 2.
        portal.Sql("INSERT INTO BarCodeTrans (EffDate, TransType, InvCodeId, Quantity, UserId, DeviceId) VALUES ('2026-01-01', 1, 1, 5, 12, 7), ('2026-01-01', 0, 1, 2, 12, 7)");
        device.LogIn();
        device.Do("tap imgLookup");
        device.Do("scan BOLT");
        string screen = device.Do("show");
        Assert.Contains("label \"Hex bolt 10mm\"", screen);
        Assert.Contains("label \"On hand: 10.00 EA\"", screen);
        Assert.Contains("label \"Pending: 3.00 EA\"", screen);
        Assert.Contains("label \"On order: 12.00 EA\"", screen);
        Assert.Contains("label \"Value: $25.00\"", screen);
    }

    [Fact]
    public void PendingScansListsAndDeletes()
    {
        using var portal = new TestPortal();
        using var device = new Handheld(portal);
        // Six rows, five from device 7 and one from device 8; only device 7's five are listed, so
        // row 6 never appears.
        portal.Sql("INSERT INTO BarCodeTrans (EffDate, TransType, RefType, RefValueOne, RefValueTwo, InvCodeId, Quantity, MappingCode, UserId, DeviceId) VALUES " +
                   "('2026-01-01', 0, 1, 3, NULL, 1, 5, NULL, 12, 7), ('2026-01-01', 0, 2, 55, NULL, 2, 1, NULL, 12, 7), ('2026-01-01', 1, 3, 9, NULL, 2, 6, NULL, 12, 7), " +
                   "('2026-01-01', 3, 0, 4, 1200, NULL, NULL, NULL, 12, 7), ('2026-01-01', 4, NULL, NULL, NULL, 1, NULL, 'ABC123', 12, 7), ('2026-01-01', 1, NULL, NULL, NULL, 2, 7, NULL, 12, 8)");
        device.LogIn();
        device.Do("open Pending Scans");
        string screen = device.Do("show");
        Assert.Contains("row 1: 01/01 | Charge | BOLT | 55 | 5 | [DeleteBtn]", screen);
        Assert.Contains("row 2: 01/01 | Charge | NUT | 55 | 1 | [DeleteBtn]", screen);
        Assert.Contains("row 3: 01/01 | Receive | NUT | 9001 | 6 | [DeleteBtn]", screen);
        Assert.Contains("row 4: 01/01 | Meter Reading |  | TRUCK1 | 1200 | [DeleteBtn]", screen);
        Assert.Contains("row 5: 01/01 | Barcode Mapping | BOLT | ABC123 |  | [DeleteBtn]", screen);
        Assert.DoesNotContain("row 6", screen);

        // Deleting asks first; Yes removes row 1, the RefType 1 charge, leaving five of the six
        // rows.
        Assert.Contains("Do you really want to delete this scan?", device.Do("tap DeleteBtn 1"));
        device.Do("Yes");
        Assert.Equal(0, Count(portal, "DeviceId = 7 AND RefType = 1"));
        Assert.Equal(5, Count(portal, "1 = 1"));
    }

    [Fact]
    public void ClearAsksFirst()
    {
        using var portal = new TestPortal();
        using var device = new Handheld(portal);
        device.LogIn();
        device.Do("tap imgCharge");
        device.Do("scan TRUCK1");
        // Clear asks first; No keeps the scanned reference, Yes empties it.
        Assert.Contains("Do you really want to clear all values?", device.Do("tap Clear"));
        device.Do("No");
        Assert.Contains("entry ReferenceEntry \"TRUCK1\"", device.Do("show"));
        device.Do("tap Clear");
        device.Do("Yes");
        Assert.Contains("entry ReferenceEntry \"\" *", device.Do("show"));
    }

    [Fact]
    public void ScanLandsInFocusedEntryAndTriggerSubmits()
    {
        using var portal = new TestPortal();
        using var device = new Handheld(portal);
        device.LogIn();
        device.Do("tap imgCharge");
        // With InventoryEntry focused, the scan lands there, fills the item's description and puts
        // 1 in the quantity.
        device.Do("focus InventoryEntry");
        device.Do("scan I1234C");
        string screen = device.Do("show");
        Assert.Contains("entry InventoryEntry \"1234\"", screen);
        Assert.Contains("label \"Flat washer\"", screen);
        Assert.Contains("entry QuantityEntry \"1\" *", screen);

        // A full press and release of the trigger leaves the * marker on SaveBtn.
        device.Do("trigger down");
        device.Do("trigger up");
        Assert.Contains("button SaveBtn \"Save\" *", device.Do("show"));
    }

    [Fact]
    public void ReferenceMatchingSeveralTypesAsks()
    {
        using var portal = new TestPortal();
        using var device = new Handheld(portal);
        device.LogIn();
        device.Do("tap imgCharge");
        // "55" matches an account, a piece of equipment and a work order, so a chooser is shown;
        // picking Equipment loads Pump 55.
        Assert.Contains("[choose] Select Reference Type: 0. Account | 1. Equipment | 2. Work Order | Cancel", device.Do("scan 55"));
        device.Do("Equipment");
        Assert.Contains("label \"Pump 55\"", device.Do("show"));
    }

    [Fact]
    public void SaveWithNetworkOffRefused()
    {
        using var portal = new TestPortal();
        using var device = new Handheld(portal);
        device.LogIn();
        device.Do("tap imgCharge");
        device.Do("scan TRUCK1");
        device.Do("scan BOLT");
        // With the network off, the save is refused and no row is written.
        device.Do("network off");
        Assert.Contains("No network connection", device.Do("tap SaveBtn"));
        Assert.Equal(0, Count(portal, "1 = 1"));
    }

    [Fact]
    public void SettingsSavesTimeoutAndChecksVersion()
    {
        using var portal = new TestPortal();
        using var device = new Handheld(portal);
        // Settings can be opened without logging in; 15 minutes is the default timeout, and saving
        // 30 writes Timeout=30 to preferences.txt in the device's data folder.
        device.Do("tap Settings");
        Assert.Contains("picker TimeoutPicker \"15 minutes\"", device.Do("show"));
        device.Do("pick TimeoutPicker 30 minutes");
        device.Do("tap btnSave");
        Assert.Contains("ZensaRo is up to date.", device.Do("tap btnUpdate"));
        // Raising the stored database version to 9000 turns the same update check into a request
        // for a newer app.
        portal.Sql("UPDATE BarCodeDBVersion SET DBVersion = 9000");
        Assert.Contains("A newer version of ZensaRo is needed", device.Do("tap btnUpdate"));
        Assert.Contains("Timeout=30", File.ReadAllText(Path.Combine(device.DataFolder, "preferences.txt")));
    }
}
