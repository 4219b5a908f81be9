// The portal stand-in's server: reads each packet as MinoLin's CrossTcpip frames it (4-byte
// little-endian length, a PacketStatus byte, then the payload, compressed and XOR-encoded with
// SharedCode's own Compression and Crypto), answers the CogPortalCall by its FunctionCallsEnum and
// runs the SQL on a SQLite database, giving values the types SQL Server would.
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SharedCode;

namespace Portal;

public sealed class PortalServer : IDisposable
{
    private readonly string _connectionString;
    private readonly ConcurrentDictionary<int, SqliteTransaction> _transactions = new();
    private readonly ConcurrentDictionary<int, Queue<object?[]>> _readers = new();
    private readonly ConcurrentDictionary<string, bool> _tokens = new();
    private readonly CancellationTokenSource _stop = new();
    private TcpListener? _listener;
    private int _nextId;

    /// <summary>
    /// Opens (or, from <paramref name="schemaFile"/>, makes) the database, then runs each of
    /// <paramref name="sqlFiles"/> on it.
    /// </summary>
    public PortalServer(string dbFile, string? schemaFile, IEnumerable<string> sqlFiles)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = dbFile, Pooling = false }.ToString();
        bool isNew = !File.Exists(dbFile);
        using var connection = Open();
        using (var wal = new SqliteCommand("PRAGMA journal_mode=WAL;", connection)) wal.ExecuteNonQuery();
        foreach (string file in (isNew && schemaFile != null ? [schemaFile] : Array.Empty<string>()).Concat(sqlFiles))
        {
            using var command = new SqliteCommand(File.ReadAllText(file), connection);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Starts listening on 127.0.0.1; port 0 takes a free one. Returns the port.</summary>
    public int Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync(_listener);
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener?.Stop();
        foreach (var transaction in _transactions.Values) transaction.Connection?.Dispose();
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString) { DefaultTimeout = 30 };
        connection.Open();
        return connection;
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    MemoryStream? request = await ReadPacketAsync(stream);
                    if (request == null) return;
                    var call = new CogPortalCall();
                    call.DeSerialize(new CsonSerializer(), ref request);
                    await WritePacketAsync(stream, Answer(call));
                }
            }
            catch (Exception) when (_stop.IsCancellationRequested || !client.Connected) { }
            catch (IOException) { }
        }
    }

    private async Task<MemoryStream?> ReadPacketAsync(NetworkStream stream)
    {
        byte[] head = new byte[5];
        if (!await ReadExactlyAsync(stream, head)) return null;
        var status = (MinoLin.PacketStatus)head[4];
        byte[] payload = new byte[BitConverter.ToInt32(head, 0)];
        if (!await ReadExactlyAsync(stream, payload)) return null;
        var packet = new MemoryStream();
        packet.Write(payload);
        if (status.HasFlag(MinoLin.PacketStatus.Encrypted)) packet = Crypto.DecryptMemoryStream(packet);
        if (status.HasFlag(MinoLin.PacketStatus.Compressed)) Compression.InflateMemoryStream(ref packet);
        packet.Position = 0;
        return packet;
    }

    private async Task<bool> ReadExactlyAsync(NetworkStream stream, byte[] buffer)
    {
        try { await stream.ReadExactlyAsync(buffer, _stop.Token); return true; }
        catch (EndOfStreamException) { return false; }
    }

    private async Task WritePacketAsync(NetworkStream stream, MemoryStream packet)
    {
        var status = MinoLin.PacketStatus.Encrypted;
        if (Compression.DeflateMemoryStream(ref packet)) status |= MinoLin.PacketStatus.Compressed;
        byte[] payload = Crypto.EncryptMemoryStream(packet).ToArray();
        await stream.WriteAsync(BitConverter.GetBytes(payload.Length), _stop.Token);
        await stream.WriteAsync(new[] { (byte)status }, _stop.Token);
        await stream.WriteAsync(payload, _stop.Token);
    }

    /// <summary>Runs one call and serializes its answer.</summary>
    private MemoryStream Answer(CogPortalCall call)
    {
        var ser = new CsonSerializer();
        var answer = new MemoryStream();
        if (call.FCall == FunctionCallsEnum.ReadDataAsync)
        {
            ReadData((int)call.Parameters[0], (int)call.Parameters[1]).Serialize(ser, ref answer);
            return answer;
        }
        var results = new CogSqlResults();
        try
        {
            if (string.IsNullOrEmpty(call.Token))
            {
                results.Error = true;
                results.Data = -999;
                results.Message = "No access token.";
            }
            else
            {
                Run(call, results);
            }
        }
        catch (Exception ex)
        {
            // As SQL Server's error number, Data carries SQLite's error code.
            results.Error = true;
            results.Data = (ex as SqliteException)?.SqliteErrorCode ?? 0;
            results.Message = ex.Message;
        }
        results.Serialize(ser, ref answer);
        return answer;
    }

    private void Run(CogPortalCall call, CogSqlResults results)
    {
        switch (call.FCall)
        {
            case FunctionCallsEnum.TokenManagement:
                if (call.AdminFlag) _tokens[call.Token] = true; else _tokens.TryRemove(call.Token, out _);
                break;
            case FunctionCallsEnum.GetVersionAsync:
                using (var connection = Open())
                {
                    string version = connection.ServerVersion;
                    results.Data = new object[] { version, string.Empty, "SQLite", $"SQLite {version}" };
                    results.HasRows = true;
                }
                results.Message = typeof(PortalServer).Assembly.GetName().Version?.ToString() ?? string.Empty;
                break;
            case FunctionCallsEnum.TransactionMaint:
                results.ReadPort = Transaction(call.TransactionId, (TransactionActionEnum)(int)call.Parameters[0]);
                break;
            default:
                Execute(call, results);
                break;
        }
    }

    private int Transaction(int transactionId, TransactionActionEnum action)
    {
        switch (action)
        {
            case TransactionActionEnum.BeginTransaction:
                int id = Interlocked.Increment(ref _nextId);
                _transactions[id] = Open().BeginTransaction();
                return id;
            case TransactionActionEnum.StatusTransaction:
                return _transactions.ContainsKey(transactionId) ? 1 : 0;
            default:
                if (!_transactions.TryRemove(transactionId, out SqliteTransaction? transaction))
                    throw new InvalidOperationException($"No transaction {transactionId} in progress.");
                SqliteConnection connection = transaction.Connection!;
                if (action == TransactionActionEnum.CommitTransaction) transaction.Commit(); else transaction.Rollback();
                connection.Dispose();
                return 0;
        }
    }

    /// <summary>Runs a scalar, non-query or reader call, inside its transaction when it names one.</summary>
    private void Execute(CogPortalCall call, CogSqlResults results)
    {
        SqliteTransaction? transaction = null;
        if (call.TransactionId != 0 && !_transactions.TryGetValue(call.TransactionId, out transaction))
            throw new InvalidOperationException($"No transaction {call.TransactionId} in progress.");
        SqliteConnection connection = transaction?.Connection ?? Open();
        try
        {
            using var command = new SqliteCommand(ToSqlite(call.SqlCommandString), connection, transaction);
            for (int i = 0; i < (call.Parameters?.Length ?? 0); i++)
                command.Parameters.AddWithValue($"@p{i}", ToSqliteValue(call.Parameters![i]));
            if (call.FCall == FunctionCallsEnum.ExecuteNonQueryAsync)
            {
                results.ReadPort = command.ExecuteNonQuery();
                return;
            }
            using SqliteDataReader reader = command.ExecuteReader();
            DataTable schema = reader.GetSchemaTable();
            // A table column's declared type, upper case; empty for a computed column.
            string[] types = Enumerable.Range(0, reader.FieldCount)
                .Select(i => schema.Rows[i]["BaseColumnName"] is string ? reader.GetDataTypeName(i).ToUpperInvariant() : string.Empty).ToArray();
            var rows = new Queue<object?[]>();
            while (reader.Read())
                rows.Enqueue(Enumerable.Range(0, reader.FieldCount).Select(i => ToSqlServerValue(reader, i, types[i])).ToArray());
            if (call.FCall == FunctionCallsEnum.ExecuteScalerAsync)
            {
                results.Data = rows.Count > 0 ? rows.Peek()[0]! : null!;
                return;
            }
            results.Schema = Schema(reader, schema, types);
            results.HasRows = rows.Count > 0;
            if (results.HasRows)
            {
                results.ReadPort = Interlocked.Increment(ref _nextId);
                _readers[results.ReadPort] = rows;
            }
        }
        finally
        {
            if (transaction == null) connection.Dispose();
        }
    }

    /// <summary>The next rows of an open reader, up to about bufferSize bytes.</summary>
    private CogSqlDataSet ReadData(int readerId, int bufferSize)
    {
        var dataSet = new CogSqlDataSet();
        if (!_readers.TryGetValue(readerId, out Queue<object?[]>? rows))
        {
            dataSet.Error = true;
            dataSet.ErrorMsg = $"No reader {readerId} is open.";
            dataSet.Finished = true;
            return dataSet;
        }
        while (rows.Count > 0 && dataSet.Data.Length <= bufferSize)
        {
            object[] row = rows.Dequeue()!;
            dataSet.Add(ref row);
        }
        dataSet.Finished = rows.Count == 0;
        if (dataSet.Finished) _readers.TryRemove(readerId, out _);
        return dataSet;
    }

    private static List<SqlColumn> Schema(SqliteDataReader reader, DataTable schema, string[] types)
    {
        var columns = new List<SqlColumn>();
        for (int i = 0; i < reader.FieldCount; i++)
        {
            Match size = Regex.Match(types[i], @"CHAR\((\d+)\)");
            columns.Add(new SqlColumn
            {
                Name = reader.GetName(i),
                Ordinal = i,
                DataType = types[i],
                DataSize = size.Success ? int.Parse(size.Groups[1].Value) : int.MaxValue,
                // SQLite lets a primary key hold NULL; SQL Server does not.
                AllowNulls = schema.Rows[i]["IsKey"] is not true && schema.Rows[i]["AllowDBNull"] as bool? != false
            });
        }
        return columns;
    }

    /// <summary>A column's value in the type SQL Server gives its declared type.</summary>
    private static object? ToSqlServerValue(SqliteDataReader reader, int i, string declaredType)
    {
        if (reader.IsDBNull(i)) return null;
        object value = reader.GetValue(i);
        string type = Regex.Replace(declaredType, @"\(.*\)", string.Empty).Trim();
        var invariant = CultureInfo.InvariantCulture;
        switch (type)
        {
            case "INT": case "INTEGER": case "SMALLINT": return Convert.ToInt32(value, invariant);
            case "BIGINT": return Convert.ToInt64(value, invariant);
            case "BIT": return value is string text ? text is "1" or "True" or "true" : Convert.ToInt64(value) != 0;
            case "DECIMAL": case "NUMERIC": case "MONEY": return Convert.ToDecimal(value, invariant);
            case "DATE": case "DATETIME": return value is string date ? DateTime.Parse(date, invariant) : Convert.ToDateTime(value, invariant);
            case "UNIQUEIDENTIFIER": return value is byte[] bytes ? new Guid(bytes) : Guid.Parse((string)value);
            case "CHAR": case "VARCHAR": case "NCHAR": case "NVARCHAR": case "TEXT": return Convert.ToString(value, invariant);
        }
        // SQLite returns every integer as a 64-bit long, whereas SQL Server returns int for
        // COUNT(*) and int columns; a value in int's range is narrowed, so a count of 3 arrives as
        // (int)3.
        if (value is long number && number is >= int.MinValue and <= int.MaxValue) return (int)number;
        // SQLite's date() returns text such as 2026-01-01, whereas SQL Server's CAST(... AS DATE)
        // returns a date; text in that form becomes a DateTime at midnight.
        if (value is string computed && DateTime.TryParseExact(computed, "yyyy-MM-dd", invariant, DateTimeStyles.None, out DateTime day)) return day;
        return value;
    }

    /// <summary>
    /// SQLite has no decimal, uniqueidentifier or bit type, so these go in as REAL, TEXT and 0 or
    /// 1; a decimal is bound as a double, unlike SQL Server, which keeps it exact.
    /// </summary>
    private static object ToSqliteValue(object? value) => value switch
    {
        null => DBNull.Value,
        Guid guid => guid.ToString(),
        decimal number => (double)number,
        bool flag => flag ? 1 : 0,
        _ => value
    };

    /// <summary>The T-SQL that the given code sends and SQLite lacks.</summary>
    internal static string ToSqlite(string sql)
    {
        // SQL Server's SCOPE_IDENTITY() returns numeric(38,0), whereas last_insert_rowid() returns
        // an integer, which comes back as int when it fits.
        sql = Regex.Replace(sql, @"select\s+scope_identity\(\)", "select last_insert_rowid()", RegexOptions.IgnoreCase);
        // This gives local time as text with whole seconds, whereas GETDATE() gives a datetime
        // with fractions of a second.
        sql = Regex.Replace(sql, @"GETDATE\(\)", "datetime('now','localtime')", RegexOptions.IgnoreCase);
        return Regex.Replace(sql, @"CAST\((.+?)\s+AS\s+DATE\)", "date($1)", RegexOptions.IgnoreCase);
    }
}
