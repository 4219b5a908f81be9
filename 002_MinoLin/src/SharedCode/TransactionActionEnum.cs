namespace SharedCode
{
    /// <summary>
    /// Actions that can be applied to a transaction.
    /// </summary>
    public enum TransactionActionEnum : int
    {
        /// <summary>
        /// Int codes that TransactionMaintAsync sends. Zero is not a valid action.
        /// </summary>
        BeginTransaction = 1,
        CommitTransaction = 2,
        RollbackTransaction = 3,
        StatusTransaction = 4
    }
}
