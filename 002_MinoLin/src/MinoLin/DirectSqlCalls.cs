/*
 * Runs SQL Server statements through Microsoft.Data.SqlClient and records failures in
 * CogSqlResults instead of throwing, except the scalar and non-query wrappers, which turn an Error
 * result into exceptions. Calls with transactionId 0 open a fresh connection in SqlConnect and
 * close it when done. After TransactionMaintAsync begins a transaction, calls with a nonzero id
 * reuse SqlConnect and Sqltransaction until commit or rollback. Queries take two steps:
 * ExecuteReaderAsync runs the statement, collects the column schema and leaves SqlDataReader open,
 * then ReadAsync is called repeatedly to pull rows in batches until Finished is true. Connection,
 * transaction and reader are single fields, so one instance carries one operation at a time.
 */
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using SharedCode;
namespace MinoLin;
/// <summary>
/// Direct Sql Calls to the database.
/// </summary>
public class DirectSqlCalls : ISqlInterfaceCalls, IDisposable
{
    /// <summary>
    /// Used as CommandTimeout, which SqlClient counts in seconds, so each statement may run for up
    /// to 520 seconds before it fails.
    /// </summary>
    private const int SqlCommandTimeout = 520;
    private SqlCommand? _sqlCommand;

    /// <summary>
    /// Initializes a new instance of the <see cref="DirectSqlCalls"/> class.
    /// </summary>
    /// <param name="connectionstring">The connectionstring.</param>
    public DirectSqlCalls(string connectionstring)
    {
        SqlConnectionString = connectionstring;
        Sqltransaction = default;
    }

    /// <summary>
    /// Gets the SQL connection string.
    /// </summary>
    /// <value>
    /// The SQL connection string.
    /// </value>
    private string SqlConnectionString { get; }

    /// <summary>
    /// Replaced by each call made outside a transaction and by BeginTransaction; CloseConnections
    /// and Dispose act on whatever it holds at that moment.
    /// </summary>
    private SqlConnection? SqlConnect
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the SQL command.
    /// </summary>
    /// <value>
    /// The SQL command.
    /// </value>
    public SqlCommand? SqlCmd
    {
        get => _sqlCommand;
        set => _sqlCommand = value;
    }

    /// <summary>
    /// SQL Data Reader
    /// </summary>
    /// <value>
    /// The current data reader.
    /// </value>
    public SqlDataReader? SqlDataReader
    {
        get;
        set;
    }

    /// <summary>
    /// Set by the StatementCompleted handler; because the handler overwrites it, a batch of several
    /// statements leaves the count of the last one.
    /// </summary>
    private int RowCount { get; set; }

    /// <summary>
    /// Non-null only between BeginTransaction and commit or rollback; while it is set,
    /// ExecuteNonReader and ReadAsync leave the shared connection open.
    /// </summary>
    private SqlTransaction? Sqltransaction { get; set; }

    /// <summary>
    /// Closes the SQL connections.
    /// </summary>
    public void CloseConnections()
    {
        // The reader is closed before the rollback and the connection close, which use the same
        // connection. A transaction still pending here is rolled back, so any error path that
        // reaches this method during a transaction discards all of that transaction's statements.
        if (SqlDataReader is { IsClosed: false })
        {
            SqlDataReader.Close();
        }
        if (Sqltransaction is not null)
        {
            Sqltransaction.Rollback();
            Sqltransaction = default;
        }
        if (SqlConnect is null)
        {
            return;
        }
        if (SqlConnect.State.HasFlag(System.Data.ConnectionState.Open))
        {
            SqlConnect.Close();
        }
    }

    /// <summary>
    /// Binds the values to @p0, @p1, ... in order; a null value is sent as DBNull.
    /// </summary>
    private static void AddParameters(SqlCommand sqlCommand, object?[]? parameters)
    {
        for (int i = 0; i < (parameters?.Length ?? 0); i++)
        {
            sqlCommand.Parameters.AddWithValue($"@p{i}", parameters![i] ?? DBNull.Value);
        }
    }

    private void _sqlCmd_StatementCompleted(object sender, System.Data.StatementCompletedEventArgs e)
    {
        // Fires once per completed statement, so only the last statement's count remains.
        RowCount = e.RecordCount;
    }

    /// <summary>
    /// Gets the SQL version.
    /// </summary>
    /// <param name="guid">The unique environment identifier.</param>
    /// <param name="productId">The product identifier.</param>
    /// <returns></returns>
    public async Task<CogSqlResults> GetVersionAsync(string guid, int productId)
    {
        CogSqlResults sqlResults = new();
        try
        {
            // The new connection goes into both the local and SqlConnect, replacing whatever
            // SqlConnect held. The local's await using disposes it when the try block ends, before
            // the CloseConnections call below runs.
            await using SqlConnection sqlConnection = SqlConnect = new SqlConnection(SqlConnectionString);
            await using SqlCommand sqlCommand = new("SELECT SERVERPROPERTY('productversion'), SERVERPROPERTY('productlevel'), SERVERPROPERTY('edition'), @@VERSION;", SqlConnect) { CommandTimeout = SqlCommandTimeout };
            SqlCmd = sqlCommand;
            await sqlCommand.Connection.OpenAsync().ConfigureAwait(false);
            SqlDataReader sqlresult = await sqlCommand.ExecuteReaderAsync().ConfigureAwait(false);
            if (sqlresult.HasRows)
            {
                // Only the first row is read. Data gets the four values in SELECT order, and
                // ReadPort is set to 1 as the row count.
                if (await sqlresult.ReadAsync().ConfigureAwait(false))
                {
                    object?[] sqlArray = new object[sqlresult.FieldCount];
                    sqlresult.GetValues(sqlArray);
                    sqlResults.Data = sqlArray;
                    sqlResults.HasRows = true;
                    sqlResults.ReadPort = 1;
                }
            }
        }
        catch (Exception ex)
        {
            CloseConnections();
            sqlResults.Error = true;
            sqlResults.Message = ex.Message;
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
            return sqlResults;
        }
        CloseConnections();
        Version? appversion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // On success Message carries the version of this executing assembly, not the server's; the
        // server values are in Data.
        sqlResults.Message = appversion?.ToString() ?? string.Empty;
        return sqlResults;
    }

    private async Task<CogSqlResults> ExecuteNonReader(string sqlString, int transactionId, bool useScaler = false, object?[]? parameters = null)
    {
        CogSqlResults sqlResults = new();
        try
        {
            // Only zero versus nonzero matters. Zero opens a new connection here, while any other
            // value reuses SqlConnect and Sqltransaction as they stand, whatever the number.
            if (transactionId == 0)
            {
                SqlConnect = new(SqlConnectionString);
                await SqlConnect.OpenAsync().ConfigureAwait(false);
            }
            sqlResults.HasRows = false;
            await using SqlCommand sqlCommand = new(sqlString, SqlConnect, Sqltransaction) { CommandTimeout = SqlCommandTimeout };
            SqlCmd = sqlCommand;
            AddParameters(sqlCommand, parameters);
            RowCount = 0;
            // RowCount is reset and the handler is attached only for this command, then detached,
            // so ReadPort reflects only this call's statements. With ExecuteNonQueryAsync, Data
            // holds that method's return value and ReadPort holds the event count.
            sqlCommand.StatementCompleted += _sqlCmd_StatementCompleted;
            if (useScaler)
            {
                sqlResults.Data = await sqlCommand.ExecuteScalarAsync().ConfigureAwait(false);
            }
            else
            {
                sqlResults.Data = await sqlCommand.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            sqlCommand.StatementCompleted -= _sqlCmd_StatementCompleted;
            // Inside a transaction the connection must stay open for the statements that follow,
            // so it is closed only when no transaction is active.
            if (Sqltransaction is null)
            {
                CloseConnections();
            }
            sqlResults.ReadPort = RowCount;
        }
        catch (Exception ex)
        {
            CloseConnections();
            sqlResults.Error = true;
            sqlResults.Message = ex.Message;
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
            return sqlResults;
        }
        return sqlResults;
    }

    /// <summary>
    /// Executes the scaler.
    /// </summary>
    /// <param name="sqlStatement">The SQL statement.</param>
    /// <param name="transactionId">The transaction identifier.</param>
    /// <param name="admin">if set to <c>true</c> [admin].</param>
    /// <returns></returns>
    /// <exception cref="AllariaReadException"></exception>
    public async Task<object?> ExecuteScalerAsync(string sqlStatement, int transactionId = 0, bool admin = false, object?[]? parameters = null)
    {
        CogSqlResults cogSqlResults = await ExecuteNonReader(sqlStatement, transactionId, true, parameters).ConfigureAwait(false);
        if (cogSqlResults.Error)
        {
            throw new AllariaReadException(cogSqlResults.Message);
        }
        return cogSqlResults.Data;
    }

    /// <summary>
    /// Executes the scaler.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="sqlStatement">The SQL statement.</param>
    /// <param name="transactionId">The transaction identifier.</param>
    /// <param name="admin">if set to <c>true</c> [admin].</param>
    /// <returns></returns>
    /// <exception cref="AllariaReadException"></exception>
    public async Task<T?> ExecuteScalerAsync<T>(string sqlStatement, int transactionId = 0, bool admin = false, object?[]? parameters = null)
    {
        CogSqlResults cogSqlResults = await ExecuteNonReader(sqlStatement, transactionId, true, parameters).ConfigureAwait(false);
        if (cogSqlResults.Error)
        {
            throw new AllariaReadException(cogSqlResults.Message);
        }
        try
        {
            // An int 5 requested as long is not a long, so Convert.ChangeType yields 5L. DBNull or
            // null gives default. A value ChangeType cannot convert, such as "abc" as int, ends in
            // a catch and also gives default, so a default result does not show which case
            // occurred.
            if (cogSqlResults.Data is T)
            {
                return (T?)cogSqlResults.Data;
            }
            if (cogSqlResults.Data != DBNull.Value && cogSqlResults.Data is not null)
            {
                return (T?)Convert.ChangeType(cogSqlResults.Data, typeof(T));
            }
            return default;
        }
        catch (InvalidCastException) { return default; }
        catch (Exception) { return default; }
    }

    /// <summary>
    /// Executes the non query.
    /// </summary>
    /// <param name="sqlStatement">The SQL statement.</param>
    /// <param name="transactionId">The transaction identifier.</param>
    /// <param name="admin">if set to <c>true</c> [admin].</param>
    /// <returns></returns>
    /// <exception cref="AllariaWriteException"></exception>
    public async Task<int> ExecuteNonQueryAsync(string sqlStatement, int transactionId, bool admin = false)
    {
        CogSqlResults cogSqlResults = await ExecuteNonReader(sqlStatement, transactionId).ConfigureAwait(false);
        if (cogSqlResults.Error)
        {
            throw new AllariaWriteException(cogSqlResults.Message);
        }
        // Returns the StatementCompleted count rather than ExecuteNonQueryAsync's return value,
        // which stays in Data.
        return cogSqlResults.ReadPort;
    }

    public async Task TransactionAction(TransactionActionEnum action)
    {
        switch (action)
        {
            case TransactionActionEnum.BeginTransaction:
                // Opens a dedicated connection and starts the transaction on it; later calls with
                // a nonzero transactionId run against this pair.
                SqlConnect = new(SqlConnectionString);
                await SqlConnect.OpenAsync().ConfigureAwait(false);
                Sqltransaction = SqlConnect.BeginTransaction();
                break;
            case TransactionActionEnum.CommitTransaction:
                // Commit and rollback only clear the field. The connection stays open until
                // CloseConnections, which TransactionMaintAsync calls right after.
                Sqltransaction?.Commit();
                Sqltransaction = default;
                break;
            case TransactionActionEnum.RollbackTransaction:
                Sqltransaction?.Rollback();
                Sqltransaction = default;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(action), action, null);
        }
    }

    /// <summary>
    /// Transactions the action.
    /// </summary>
    /// <param name="transactionId">The transaction identifier.</param>
    /// <param name="action">The action.</param>
    /// <returns></returns>
    public async Task<int> TransactionMaintAsync(int transactionId, TransactionActionEnum action)
    {
        CogSqlResults cogSqlResults = new() { Error = false, HasRows = false, ReadPort = 0 };
        switch (action)
        {
            case TransactionActionEnum.BeginTransaction:
                // Only one level is supported: a nonzero id on begin returns 0 and starts nothing.
                if (transactionId != 0)
                {
                    cogSqlResults.Error = true;
                    cogSqlResults.Message = "Nested transaction not supported.";
                    return 0;
                }
                await TransactionAction(TransactionActionEnum.BeginTransaction);
                // 1 serves as the nonzero id that makes the other methods reuse the open
                // transaction.
                return 1;
            case TransactionActionEnum.StatusTransaction:
                if (transactionId == 0)
                {
                    return 0;
                }
                return Sqltransaction is not null ? 1 : 0;
            default:
                if (transactionId == 0)
                {
                    cogSqlResults.Error = true;
                    cogSqlResults.Message = "No transaction in progress.";
                    return 0;
                }
                // Commit or rollback clears Sqltransaction first, so the following
                // CloseConnections only closes the reader and connection instead of rolling back
                // again.
                await TransactionAction(action);
                CloseConnections();
                return 0;
        }
    }

    public async Task<CogSqlResults> ExecuteReaderAsync(string sqlStatement, int transactionId = 0, bool admin = false, object?[]? parameters = null)
    {
        // Where NewLine is CRLF this turns line breaks into LF; where it already is "\n" the text
        // is unchanged.
        sqlStatement = sqlStatement.Replace(Environment.NewLine, "\n");
        CogSqlResults sqlResults = new();
        try
        {
            if (transactionId == 0)
            {
                SqlConnect = new(SqlConnectionString);
                await SqlConnect.OpenAsync().ConfigureAwait(false);
            }
            sqlResults.HasRows = false;
            await using SqlCommand sqlCommand = new(sqlStatement, SqlConnect, Sqltransaction) { CommandTimeout = SqlCommandTimeout };
            SqlCmd = sqlCommand;
            AddParameters(sqlCommand, parameters);
            SqlDataReader = await sqlCommand.ExecuteReaderAsync(System.Data.CommandBehavior.Default).ConfigureAwait(false);
            System.Data.DataTable? schematable = SqlDataReader.GetSchemaTable();
            if (schematable is not null)
            {
                foreach (System.Data.DataRow? row in schematable.Rows)
                {
                    // Each schema row describes one result column; DataType holds its CLR type,
                    // and the short type name such as Int32 is what gets stored.
                    Type? sqltype = (Type?)row["DataType"];
                    SqlColumn sqlschema = new()
                    {
                        Name = (string)row["ColumnName"]!,
                        DataType = sqltype!.Name,
                        Ordinal = (int)row["ColumnOrdinal"]!,
                        DataSize = (int)row["ColumnSize"]!,
                        AllowNulls = (bool)row["AllowDBNull"]!
                    };
                    sqlResults.Schema.Add(sqlschema);
                }
            }
            // With rows, the reader and connection stay open for ReadAsync to drain and close.
            // Without rows they are released here, unless a transaction owns the connection.
            if (SqlDataReader.HasRows)
            {
                sqlResults.HasRows = true;
            }
            else
            {
                SqlDataReader.Close();
                if (transactionId == 0)
                {
                    CloseConnections();
                }
            }
        }
        catch (Exception ex)
        {
            CloseConnections();
            sqlResults.Error = true;
            sqlResults.Message = ex.Message;
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }
        return sqlResults;
    }

    public async Task<CogSqlDataSet> ReadAsync(int readerId , int buffersize = 90000)
    {
        DirectDataSet sqlDataSet = new();
        try
        {
            // Reading stops when the reader ends or when the set's Data length passes buffersize.
            // In the second case Finished is false and the reader stays open, so the next call
            // continues from the following row.
            while (SqlDataReader is not null && await SqlDataReader.ReadAsync().ConfigureAwait(false))
            {
                object?[] sqlArray = new object[SqlDataReader.FieldCount];
                // GetValues stores database nulls as DBNull, which DirectDataSet.Read turns back
                // into null.
                SqlDataReader.GetValues(sqlArray);
                sqlDataSet.Add(ref sqlArray);
                if (sqlDataSet.Data.Length <= buffersize)
                {
                    continue;
                }
                sqlDataSet.Finished = false;
                return sqlDataSet;
            }
            // A null reader skips the loop, so the call returns an empty set marked Finished.
            sqlDataSet.Finished = true;
            SqlDataReader?.Close();
            // Outside a transaction the connection closes here once every row has been read;
            // inside one it stays open for later statements.
            if (Sqltransaction is null)
            {
                CloseConnections();
            }
        }
        catch (Exception ex)
        {
            CloseConnections();
            sqlDataSet.Error = true;
            sqlDataSet.ErrorMsg = ex.Message;
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
            return sqlDataSet;
        }
        return sqlDataSet;

    }
    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    public void Dispose()
    {
        // Disposes the connection, command, reader and transaction as held at this moment; a
        // transaction object disposed while still pending is not committed.
        SqlConnect?.Dispose();
        SqlCmd?.Dispose();
        SqlDataReader?.Dispose();
        Sqltransaction?.Dispose();
    }

}
