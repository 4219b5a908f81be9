using System.Globalization;
using MinoLin;
using SharedCode;
using ZensaRo.Models;

namespace ZensaRo.Tests;

/// <summary>PortalSqlCalls and AllariaTable against the portal stand-in.</summary>
public class PortalTests
{
    [Fact]
    public async Task ScalarNonQueryAndParameters()
    {
        using var portal = new TestPortal();
        PortalSqlCalls client = portal.Client();
        // The Seed has three Inventor rows, and the count must reach the test as a boxed int to
        // equal 3.
        Assert.Equal(3, await client.ExecuteScalerAsync("SELECT COUNT(*) FROM Inventor"));
        // @p0 takes parameters[0]. InventorId 2 is NUT in the Seed, and the generic overload
        // returns it as a string.
        Assert.Equal("NUT", await client.ExecuteScalerAsync<string>("SELECT Code FROM Inventor WHERE InventorId = @p0", parameters: [2]));
        // The quote and comment marker travel as a bound parameter, so the value is compared as
        // text, matches no Code and gives null rather than an error.
        Assert.Null(await client.ExecuteScalerAsync("SELECT Code FROM Inventor WHERE Code = @p0", parameters: ["x'; --"]));
        Assert.IsType<DateTime>(await client.ExecuteScalerAsync("select CAST(GETDATE() AS DATE)"));
        // The second argument is a transaction id, and 0 is used outside any transaction. The
        // result is the affected row count: all 3 Inventor rows.
        Assert.Equal(3, await client.ExecuteNonQueryAsync("UPDATE Inventor SET Type = 'I'", 0));
    }

    [Fact]
    public async Task ReaderTakesSeveralChunks()
    {
        using var portal = new TestPortal();
        PortalSqlCalls client = portal.Client();
        // The recursive query yields the numbers 1 to 500, one per row.
        CogSqlResults results = await client.ExecuteReaderAsync("WITH RECURSIVE n(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM n WHERE x < 500) SELECT x FROM n");
        Assert.True(results.HasRows);
        var values = new List<object>();
        int chunks = 0;
        CogSqlDataSet chunk;
        // Keeps asking the same ReadPort for chunks until one reports Finished. Each chunk's Read
        // returns rows until it yields something that is not an object array.
        do
        {
            chunk = await client.ReadAsync(results.ReadPort, 300);
            chunks++;
            while (chunk.Read() is object[] row)
                values.Add(row[0]);
        } while (!chunk.Finished);
        Assert.True(chunks > 2);
        // Order matters, and each value must be a boxed int to equal the boxed Range values.
        Assert.Equal(Enumerable.Range(1, 500).Cast<object>(), values);
    }

    [Fact]
    public async Task TransactionCommittedAndRolledBack()
    {
        using var portal = new TestPortal();
        PortalSqlCalls client = portal.Client();
        // Beginning with id 0 returns the new transaction's id, which the later calls must pass
        // back.
        int id = await client.TransactionMaintAsync(0, TransactionActionEnum.BeginTransaction);
        await client.ExecuteNonQueryAsync("INSERT INTO WorkOrde VALUES (60, 'kept')", id);
        await client.TransactionMaintAsync(id, TransactionActionEnum.CommitTransaction);
        id = await client.TransactionMaintAsync(0, TransactionActionEnum.BeginTransaction);
        await client.ExecuteNonQueryAsync("INSERT INTO WorkOrde VALUES (61, 'dropped')", id);
        // StatusTransaction returns 1 while the transaction is still open.
        Assert.Equal(1, await client.TransactionMaintAsync(id, TransactionActionEnum.StatusTransaction));
        await client.TransactionMaintAsync(id, TransactionActionEnum.RollbackTransaction);
        // Both counts run on a separate connection, so only committed data is seen: 60 stays and
        // 61 is gone.
        Assert.Equal(1L, portal.Sql("SELECT COUNT(*) FROM WorkOrde WHERE WONbr = 60"));
        Assert.Equal(0L, portal.Sql("SELECT COUNT(*) FROM WorkOrde WHERE WONbr = 61"));
    }

    [Fact]
    public async Task ClientConnectsAgainOnceThePortalIsBack()
    {
        using var portal = new TestPortal();
        PortalSqlCalls client = portal.Client();
        Assert.Equal(3, await client.ExecuteScalerAsync("SELECT COUNT(*) FROM Inventor"));
        // Stop disposes the server. The call that follows is expected to fail and its exception is
        // only recorded. Restart uses the same port, and the same client object must then succeed
        // again.
        portal.Stop();
        await Record.ExceptionAsync(() => client.ExecuteScalerAsync("SELECT COUNT(*) FROM Inventor"));
        portal.Restart();
        Assert.Equal(3, await client.ExecuteScalerAsync("SELECT COUNT(*) FROM Inventor"));
    }

    [Fact]
    public async Task RefusalsAndErrors()
    {
        using var portal = new TestPortal();
        // An empty token is refused with code -999 before the query runs.
        var refused = await Assert.ThrowsAsync<PortalValidationException>(() => portal.Client("").ExecuteScalerAsync("SELECT 1"));
        Assert.Equal(-999, refused.Code);
        // A write against a missing table surfaces as AllariaWriteException carrying SQLite's
        // message, and a bad read surfaces as AllariaReadException.
        var failed = await Assert.ThrowsAsync<AllariaWriteException>(() => portal.Client().ExecuteNonQueryAsync("UPDATE Nowhere SET x = 1", 0));
        Assert.Contains("no such table", failed.Message);
        await Assert.ThrowsAsync<AllariaReadException>(() => portal.Client().ExecuteReaderAsync("SELECT nothing FROM Inventor"));
    }

    [Fact]
    public async Task TableReadsTypedRowsAndInsertsWithGeneratedKey()
    {
        using var portal = new TestPortal();
        var items = new AllariaTable<Inventor>(portal.Client());
        // The query carries a -- line comment and must still be accepted. Seed values 0 and 10 map
        // to false and decimal 10.
        await items.PrepareAllariaQueryAndReadResults("SELECT * -- every column\nFROM Inventor ORDER BY InventorId");
        Assert.Equal(3, items.Rows.Count);
        Assert.Equal(("BOLT", 10m, false), (items.Rows[0].Code, items.Rows[0].BaseQty, items.Rows[0].SuppressQtyCheck));

        var scans = new AllariaTable<BarCodeTrans>(portal.Client());
        // WHERE 1 = 0 reads no rows but still gives the table's columns, so new rows can be
        // inserted.
        await scans.PrepareAllariaQueryOnly("SELECT * FROM [BarCodeTrans] WHERE 1 = 0");
        CultureInfo culture = CultureInfo.CurrentCulture;
        // With day-month order, 3 December would print as 03/12 rather than 12/03. The date read
        // back must still equal the one written. The culture is restored in finally.
        CultureInfo.CurrentCulture = new CultureInfo("en-GB");
        try
        {
            foreach (int quantity in new[] { 4, 5 })
            {
                BarCodeTrans row = scans.NewRow();
                (row.EffDate, row.TransType, row.Quantity, row.UserId, row.DeviceId) = (new DateTime(2026, 12, 3), 0, quantity, 12, 7);
                // Each UpdateAsync inserts the pending new row. BarCodeTrans starts empty, so the
                // generated keys are 1 and 2, and the second row receives 2.
                await scans.UpdateAsync();
            }
        }
        finally { CultureInfo.CurrentCulture = culture; }
        Assert.Equal(2, scans.Rows[1].BarCodeTransId);
        Assert.Equal(5L, portal.Sql("SELECT Quantity FROM BarCodeTrans WHERE BarCodeTransId = 2"));
        Assert.Equal(new DateTime(2026, 12, 3), await portal.Client().ExecuteScalerAsync("SELECT EffDate FROM BarCodeTrans WHERE BarCodeTransId = 2"));
    }

    [Fact]
    public async Task TableUpdatesOnlyChangedColumnsAndDeletes()
    {
        using var portal = new TestPortal();
        var products = new AllariaTable<GALTEZADeviceProduct>(portal.Client());
        // The second argument names the table to write to.
        await products.PrepareAllariaQueryAndReadResults("SELECT * FROM GALTEZADeviceProduct", nameof(GALTEZADeviceProduct));
        // ProductActive is changed behind the table's back after reading. Because it stays 1 after
        // the save, only the changed DeviceCode may be written.
        portal.Sql("UPDATE GALTEZADeviceProduct SET ProductActive = 1");
        products.Rows[0].DeviceCode = "DEV-002";
        products.FindChanges();
        await products.UpdateAsync();
        Assert.Equal("DEV-002", portal.Sql("SELECT DeviceCode FROM GALTEZADeviceProduct"));
        Assert.Equal(1L, portal.Sql("SELECT ProductActive FROM GALTEZADeviceProduct"));

        // Deleting the only row and saving leaves the table empty.
        products.DeleteRow(products.Rows[0]);
        await products.UpdateAsync();
        Assert.Equal(0L, portal.Sql("SELECT COUNT(*) FROM GALTEZADeviceProduct"));
    }

    /// <summary>A scan with only some of BarCodeTrans's columns.</summary>
    private class Scan : AllariaRecord
    {
        /// <summary>
        /// Scan lacks Quantity and several other BarCodeTrans columns, yet its insert must succeed
        /// with a generated key.
        /// </summary>
        [PrimaryKey, AutoGen]
        public int BarCodeTransId { get; set; }
        public DateTime EffDate { get; set; }
        public int TransType { get; set; }
        public int UserId { get; set; }
        public int DeviceId { get; set; }
    }

    /// <summary>A device row that keeps a modified flag but no original data.</summary>
    private class Device
    {
        /// <summary>
        /// Device is not an AllariaRecord, so the test sets the Modified flag by hand.
        /// </summary>
        [PrimaryKey]
        public int DeviceId { get; set; }
        public string DeviceName { get; set; } = string.Empty;
        public AllariaRecordStatus AllariaModified { get; set; }
    }

    [Fact]
    public async Task TableSavesRowsOfClassesWithFewerColumns()
    {
        using var portal = new TestPortal();
        var scans = new AllariaTable<Scan>(portal.Client());
        // nameof(BarCodeTrans) names the target table because the class name differs.
        await scans.PrepareAllariaQueryOnly("SELECT * FROM [BarCodeTrans] WHERE 1 = 0", nameof(BarCodeTrans));
        Scan scan = scans.NewRow();
        (scan.EffDate, scan.UserId, scan.DeviceId) = (new DateTime(2026, 12, 13), 12, 7);
        Assert.True(await scans.UpdateAsync(scan));
        Assert.Equal(1L, portal.Sql("SELECT COUNT(*) FROM BarCodeTrans WHERE DeviceId = 7"));

        var devices = new AllariaTable<Device>(portal.Client());
        await devices.PrepareAllariaQueryAndReadResults("SELECT * FROM GALTEZADevices", "GALTEZADevices");
        devices.Rows[0].DeviceName = "Receiving dock";
        devices.Rows[0].AllariaModified |= AllariaRecordStatus.Modified;
        Assert.True(await devices.UpdateAsync(devices.Rows[0]));
        Assert.Equal("Receiving dock", portal.Sql("SELECT DeviceName FROM GALTEZADevices WHERE DeviceId = 7"));
    }

    private class WrongProduct
    {
        /// <summary>
        /// Both properties are non-nullable ints, and only DeviceID is expected to fail the check.
        /// </summary>
        public int ID { get; set; }
        public int DeviceID { get; set; }
    }

    [Fact]
    public async Task TableRefusesNullabilityMismatch()
    {
        using var portal = new TestPortal();
        var products = new AllariaTable<WrongProduct>(portal.Client());
        // AsTask converts the returned ValueTask into the Task that ThrowsAsync expects.
        var refused = await Assert.ThrowsAsync<ArgumentException>(() => products.PrepareAllariaQueryAndReadResults("SELECT * FROM GALTEZADeviceProduct").AsTask());
        Assert.Equal("DeviceID", refused.ParamName);
    }
}
