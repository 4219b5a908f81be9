namespace SharedCode
{
    /// <summary>
    /// Identifies the remote SQL call being made.
    /// </summary>
    public enum FunctionCallsEnum : byte
    {
        /// <summary>
        /// Byte codes sent to name the remote call. They must stay in step with the service.
        /// </summary>
        ExecuteScalerAsync = 1,
        ExecuteNonQueryAsync = 2,
        ExecuteReaderAsync = 3,
        ReadDataAsync = 4,
        TokenManagement = 5,
        GetVersionAsync = 6,
        TransactionMaint = 7
    }
}
