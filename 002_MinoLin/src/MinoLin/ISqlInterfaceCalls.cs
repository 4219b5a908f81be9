using SharedCode;
using System;
using System.Threading.Tasks;

namespace MinoLin
{
    /// <summary>
    /// Contract for every call made to the remote SQL service. Each call is identified on the wire
    /// by a FunctionCallsEnum value, so adding a member here means adding a code there as well.
    /// </summary>
    public interface ISqlInterfaceCalls : IDisposable
    {
        /// <summary>
        /// Fetches a value from the first column of the first 
        /// row returned by the execution of an SQL statement.    
        /// </summary>
        /// <param name="sqlStatement">An SQL statement that will return
        /// a value in the first column of the first row of a queryable 
        /// built-in SQL type</param>
        /// <returns>The value fetched from the first column of the 
        /// the first row in an SQL statement's results returned 
        /// from an SQL serverm or null if the statement did not return 
        /// any results</returns>
        /// <param name="parameters">Values for @p0, @p1, ... in the statement, in that order.</param>
        public Task<object?> ExecuteScalerAsync(string sqlStatement,
                                                int transactionId = 0,
                                                bool admin = false,
                                                object?[]? parameters = null);

        /// <summary>
        /// Generic variant of the ExecuteScalerAsync method. 
        /// Fetches a value from the first column of the first 
        /// row returned by the execution of an SQL statement.    
        /// </summary>
        /// <param name="sqlStatement">An SQL statement that will return
        /// a value in the first column of the first row of a queryable 
        /// built-in SQL type</param>
        /// <returns>The value fetched from the first column of the 
        /// the first row in an SQL statement's results returned 
        /// from an SQL server, or null if the statement did not return 
        /// any results</returns>
        /// <param name="parameters">Values for @p0, @p1, ... in the statement, in that order.</param>
        public Task<T?> ExecuteScalerAsync<T>(string sqlStatement,
                                              int transactionId = 0,
                                              bool admin = false,
                                              object?[]? parameters = null);

        /// <summary>
        /// Executes an SQL statement. This method should only be used for
        /// SQL statements that do not return results, such as 
        /// INSERT, UPDATE, or DELETE.    
        /// </summary>
        /// <param name="sqlStatement">An SQL statement that does not 
        /// return any results.</param>
        public Task<int> ExecuteNonQueryAsync(string sqlStatement,
                                              int transactionId,
                                              bool admin = false);

        /// <summary>
        /// Begins, commits, rolls back or reports on the transaction named by transactionId. The
        /// other calls take the same transactionId, so statements only run inside a transaction
        /// that was begun here first.
        /// </summary>
        public Task<int> TransactionMaintAsync(int transactionId, 
                                               TransactionActionEnum action);

        /// <summary>
        /// Executes an SQL statement. This method should only be used for
        /// SQL statements that return results, such as 
        /// SELECTS.    
        /// </summary>
        /// <param name="sqlStatement">An SQL statement that does  
        /// return results.</param>
        /// <returns>The results of the SQL statement 
        /// in a CogSqlResults object</returns>
        /// <param name="parameters">Values for @p0, @p1, ... in the statement, in that order.</param>
        public Task<CogSqlResults> ExecuteReaderAsync(string sqlStatement,
                                                      int transactionId = 0,
                                                      bool admin = false,
                                                      object?[]? parameters = null);

        /// <summary>
        /// Pulls the next chunk of rows from a reader opened by ExecuteReaderAsync, identified by
        /// readerId. The buffersize bounds the size of each chunk, so a large result set takes
        /// several calls to read.
        /// </summary>
        public Task<CogSqlDataSet> ReadAsync(int readerId, int buffersize = 90000);

        /// <summary>
        /// Checks the remote version for the given guid and productId. It returns CogSqlResults,
        /// the same type ExecuteReaderAsync returns.
        /// </summary>
        public Task<CogSqlResults> GetVersionAsync(string guid, int productId);
    }
}
