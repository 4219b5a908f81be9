/*
 * Exercises MinoLin's serializer, compression, encryption, change-tracked records, table-to-record
 * mapping, SQL value checks and address splitting by calling the real classes and asserting on
 * what they return. RoundTrip is the helper the serializer test leans on: it writes a value with
 * one CsonSerializer into a new MemoryStream, rewinds, and reads it back with the same serializer.
 * A pass therefore needs the writer and the reader to agree on the format. The tests share no
 * state.
 */
using System.Data;
using MinoLin;
using SharedCode;

namespace ZensaRo.Tests;

/// <summary>MinoLin's serializer, packet encodings, records and helpers, through the real classes.</summary>
public class MinoLinTests
{
    private static object? RoundTrip<T>(T value)
    {
        var ser = new CsonSerializer();
        var stream = new MemoryStream();
        ser.WriteObject(value, ref stream);
        // Rewinds so the read starts at the first written byte rather than wherever writing left
        // the position.
        stream.Position = 0;
        return ser.ReadObject(ref stream);
    }

    [Fact]
    public void CsonRoundTripsEachKindOfValue()
    {
        var guid = Guid.NewGuid();
        var date = new DateTime(2026, 12, 13, 8, 30, 0);
        // Assert.Equal on boxed values needs the same runtime type as well as the same value, so
        // each kind must come back as itself; for example (short)-3 read back as an int -3 would
        // fail.
        foreach (object value in new object[] { 'é', (short)-3, (ushort)3, 42, (byte)7, 5u, -6L, 7UL, 1.5f, 2.25d, date, 12.345m, guid,
                     TimeSpan.FromMinutes(3), new DateOnly(2026, 1, 2), "text", new Uri("http://localhost/a"), new Uri("scans/1", UriKind.Relative) })
            Assert.Equal(value, RoundTrip(value));

        Assert.Equal(9, RoundTrip<int?>(9));
        Assert.Null(RoundTrip<int?>(null));
        Assert.Null(RoundTrip<string?>(null));
        Assert.Equal(true, RoundTrip(true));
        Assert.Equal(false, RoundTrip(false));

        // The nested array has a null element and an inner array, and the inner array is compared
        // element by element.
        object?[] nested = (object?[])RoundTrip(new object?[] { 1, null, new object[] { "in", 2m } })!;
        Assert.Equal(1, nested[0]);
        Assert.Null(nested[1]);
        Assert.Equal(new object[] { "in", 2m }, (object[])nested[2]!);

        Assert.Equal(new byte[] { 1, 2, 3 }, RoundTrip(new byte[] { 1, 2, 3 }));
        var stream = (MemoryStream)RoundTrip(new MemoryStream([9, 8, 7]))!;
        Assert.Equal(new byte[] { 9, 8, 7 }, stream.ToArray());
        // After Write, justFilled's position is 2 of 2 and it is not rewound. The test expects
        // both bytes anyway, and expects "after" to be read correctly behind them.
        var justFilled = new MemoryStream();
        justFilled.Write([6, 5]);
        Assert.Equal(new object[] { new byte[] { 6, 5 }, "after" },
            ((object?[])RoundTrip(new object[] { justFilled, "after" })!).Select(o => o is MemoryStream m ? m.ToArray() : o));
    }

    [Fact]
    public void CsonRejectsLengthPastTheData()
    {
        // Hand-built input: a String tag, a 4-byte length of 100 in machine byte order, then only
        // 5 bytes, so the reader must throw rather than run past the data.
        var stream = new MemoryStream();
        stream.WriteByte((byte)CsonPrimType.String);
        stream.Write(BitConverter.GetBytes(100));
        stream.Write("short"u8);
        stream.Position = 0;
        Assert.Throws<InvalidDataException>(() => new CsonSerializer().ReadObject(ref stream));
    }

    [Fact]
    public void CompressionRoundTripsFromFiveThousandBytes()
    {
        // Bytes repeat 0 to 6, so deflate shrinks them well.
        byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7)).ToArray();
        var stream = new MemoryStream();
        stream.Write(data);
        Assert.True(Compression.DeflateMemoryStream(ref stream));
        Assert.True(stream.Length < data.Length);
        Assert.True(Compression.InflateMemoryStream(ref stream));
        Assert.Equal(data, stream.ToArray());

        // 4999 bytes is one below the 5000 that compressed above: Deflate returns false and leaves
        // the stream's 4999 bytes unchanged.
        var small = new MemoryStream();
        small.Write(data[..4999]);
        Assert.False(Compression.DeflateMemoryStream(ref small));
        Assert.Equal(4999, small.Length);
    }

    [Fact]
    public void CryptoRoundTrips()
    {
        // 301 bytes, counting 0 to 255 and then wrapping back to 0.
        byte[] data = Enumerable.Range(0, 301).Select(i => (byte)i).ToArray();
        MemoryStream encrypted = Crypto.EncryptMemoryStream(new MemoryStream(data));
        // Only the encrypted output from its ninth byte on is compared against the plaintext.
        Assert.NotEqual(data, encrypted.ToArray()[8..]);
        Assert.Equal(data, Crypto.DecryptMemoryStream(encrypted).ToArray());

        string secret = Crypto.EncryptString("select 1");
        Assert.NotEqual("select 1", secret);
        Assert.Equal("select 1", Crypto.DecryptString(secret));
    }

    /// <summary>
    /// Name and Note go through SetProperty and Note is marked AllariaIgnore, while Id is a plain
    /// auto-property. This class serves both the record test and the table-mapping test.
    /// </summary>
    private class Row : AllariaRecord
    {
        private string _name = string.Empty;
        private string _note = string.Empty;
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        [AllariaIgnore]
        public string Note { get => _note; set => SetProperty(ref _note, value); }
        public int Id { get; set; }
    }

    [Fact]
    public void RecordFlagsModifiedButNotForIgnoredProperty()
    {
        var row = new Row { AllariaModified = AllariaRecordStatus.Read };
        row.Note = "x";
        Assert.Equal(AllariaRecordStatus.Read, row.AllariaModified);
        // Setting the ignored Note left the status alone; setting Name ORs Modified into the
        // existing Read flag.
        row.Name = "y";
        Assert.Equal(AllariaRecordStatus.Read | AllariaRecordStatus.Modified, row.AllariaModified);
    }

    [Fact]
    public void ExtensionsBuildRecordsFromTableLeavingNullsAtDefault()
    {
        var table = new DataTable();
        table.Columns.Add("Id", typeof(int));
        table.Columns.Add("Name", typeof(string));
        // Row has no Unmapped property, and the mapping is expected to skip that column.
        table.Columns.Add("Unmapped", typeof(string));
        table.Rows.Add(1, "one", "x");
        table.Rows.Add(2, DBNull.Value, "y");
        var rows = AllariaExtensions.CreateSynchronizedObservableCollectionFromTable<Row>(table);
        Assert.Equal(2, rows.Count);
        Assert.Equal("one", rows[0].Name);
        Assert.Equal(2, rows[1].Id);
        // A DBNull Name leaves the field at its string.Empty initializer.
        Assert.Equal(string.Empty, rows[1].Name);
    }

    [Fact]
    public void ValidateSqlValueRefusesStatementEndAndComments()
    {
        Assert.Equal("O''Brien", AntiSqlInjection.ValidateSqlValue("O''Brien"));
        foreach (string value in new[] { "1; drop table x", "a -- b", "a /* b" })
            Assert.Throws<ArgumentException>(() => AntiSqlInjection.ValidateSqlValue(value));
    }

    [Fact]
    public void SplitIPaddressBranches()
    {
        Assert.True(Helpers.SplitIPaddress("host:1234", out string ip, out int port));
        Assert.Equal(("host", 1234), (ip, port));
        // With no colon, the port falls back to 45000.
        Assert.True(Helpers.SplitIPaddress("host", out ip, out port));
        Assert.Equal(("host", 45000), (ip, port));
        // A non-numeric port returns false but still gives back the host, with the port set to 0.
        Assert.False(Helpers.SplitIPaddress("host:abc", out ip, out port));
        Assert.Equal(("host", 0), (ip, port));
        Assert.False(Helpers.SplitIPaddress("a:b:c", out _, out _));
        Assert.False(Helpers.SplitIPaddress(null, out _, out _));
    }
}
