using MinoLin;
using SharedCode;
using ZensaRo.AttachedProperties;

namespace ZensaRo.Models;

/// <summary>
/// Reads the records that scanned or typed codes refer to. The values go to the portal as
/// parameters (@p0, @p1, ...), never inside the SQL text.
/// </summary>
public static class Lookup
{
    /// <summary>The item with this code, or an empty Inventor (InventorId 0) when there is none.</summary>
    public static async Task<Inventor> LookupInventoryItem(string code, ISqlInterfaceCalls connection) =>
        (await ReadTableAsync<Inventor>(connection, "SELECT * FROM [Inventor] WHERE [Code] = @p0", code)).Rows.FirstOrDefault() ?? new Inventor();

    public static async Task<GLAccts?> LookupAccount(string acctNbr, ISqlInterfaceCalls connection) =>
        (await ReadTableAsync<GLAccts>(connection, "SELECT * FROM [GLAccts] WHERE [AcctNbr] = @p0", acctNbr)).Rows.FirstOrDefault();

    public static async Task<Equipmen?> LookupEquipment(string code, ISqlInterfaceCalls connection) =>
        (await ReadTableAsync<Equipmen>(connection, "SELECT * FROM [Equipmen] WHERE [Code] = @p0", code)).Rows.FirstOrDefault();

    /// <summary>Work orders are numbered, so a code that is not a number finds none.</summary>
    public static async Task<WorkOrde?> LookupWorkOrder(string woNbr, ISqlInterfaceCalls connection) =>
        !int.TryParse(woNbr, out int number) ? null
            : (await ReadTableAsync<WorkOrde>(connection, "SELECT * FROM [WorkOrde] WHERE [WONbr] = @p0", number)).Rows.FirstOrDefault();

    public static async Task<WOLine?> LookupWorkOrderLine(int woNbr, int woLineNbr, ISqlInterfaceCalls connection) =>
        (await ReadTableAsync<WOLine>(connection, "SELECT * FROM [WOLine] WHERE [WONbr] = @p0 AND [WOLineNbr] = @p1", woNbr, woLineNbr)).Rows.FirstOrDefault();

    public static async Task<POHeader?> LookupPurchaseOrder(string poNbr, ISqlInterfaceCalls connection) =>
        (await ReadTableAsync<POHeader>(connection, "SELECT * FROM [POHeader] WHERE [PONbr] = @p0", poNbr)).Rows.FirstOrDefault();

    /// <summary>
    /// The line of the purchase order (its number, or its P…C barcode) that orders the item.
    /// </summary>
    public static async Task<POLines?> LookupPurchaseOrderLine(string poNbr, string invCode, ISqlInterfaceCalls connection)
    {
        if (EntryItem.GetBarcodeRefType(poNbr) == BarCodeReferenceType.PurchaseOrder)
            poNbr = poNbr[1..^1];
        const string sql = "SELECT l.* FROM [POLines] l JOIN [POHeader] h ON h.[POHeaderId] = l.[POHeaderId] " +
                           "JOIN [Inventor] i ON i.[InventorId] = l.[InventorId] WHERE h.[PONbr] = @p0 AND i.[Code] = @p1";
        return (await ReadTableAsync<POLines>(connection, sql, poNbr, invCode)).Rows.FirstOrDefault();
    }

    /// <summary>
    /// The item's base quantity and value, what is on order for it and what its pending scans add
    /// (receipts less charges, 0 when there are none); null when the item does not exist. A figure
    /// whose flag is false stays null. The location arguments are for accounting databases that
    /// keep stock by branch or bin; this one keeps a single figure per item.
    /// </summary>
    public static async Task<InventoryOnHand?> GetInventoryOnHand(ISqlInterfaceCalls connection, int? locationId = null,
        int intInventoryId = 0, bool overallOnly = true, bool includeBinLocationOnly = false, bool includeBranchOnly = false,
        bool blnReturnBaseQty = true, bool blnReturnBaseAmt = true, bool blnReturnPendQty = true, bool blnReturnOrderedQty = true)
    {
        Inventor? item = (await ReadTableAsync<Inventor>(connection, "SELECT * FROM [Inventor] WHERE [InventorId] = @p0", intInventoryId)).Rows.FirstOrDefault();
        if (item == null)
            return null;
        var onHand = new InventoryOnHand
        {
            BaseQty = blnReturnBaseQty ? item.BaseQty : null,
            BaseAmt = blnReturnBaseAmt ? item.BaseAmt : null
        };
        if (blnReturnPendQty)
            onHand.PendingQty = Convert.ToDecimal(await connection.ExecuteScalerAsync(
                "SELECT SUM(CASE [TransType] WHEN @p1 THEN [Quantity] WHEN @p2 THEN -[Quantity] ELSE 0 END) FROM [BarCodeTrans] WHERE [InvCodeId] = @p0",
                parameters: [intInventoryId, (int)BarCodeTransType.Receive, (int)BarCodeTransType.Charge]) ?? 0m);
        if (blnReturnOrderedQty)
            onHand.Ordered = Convert.ToDecimal(await connection.ExecuteScalerAsync(
                "SELECT SUM([Quantity]) FROM [POLines] WHERE [InventorId] = @p0", parameters: [intInventoryId]) ?? 0m);
        return onHand;
    }

    /// <summary>Runs the query with its parameters and reads every row into an AllariaTable.</summary>
    internal static async Task<AllariaTable<T>> ReadTableAsync<T>(ISqlInterfaceCalls connection, string sql, params object?[] parameters)
        where T : new()
    {
        var table = new AllariaTable<T>(connection);
        CogSqlResults results = await connection.ExecuteReaderAsync(sql, parameters: parameters);
        if (results.Error)
            throw new AllariaReadException(results.Message);
        table.BuildMapData(results, sql, typeof(T).Name);
        await table.ReadAllAsync();
        return table;
    }
}
