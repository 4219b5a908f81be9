using SharedCode;
using System;

namespace MinoLin
{
    /// <summary>
    /// Allaria records are AllariaBaseModel derivitives
    /// which represent rows in a databse.
    /// This emferates the status of a record in the
    /// database.
    /// </summary>
    [Flags]
    public enum AllariaRecordStatus : byte
    {
        /// <summary>
        /// Record inserted into a database.
        /// Inserted by INSERT or UPSERT command.
        /// Reset to None on RecordSet ResetStatus() method or
        /// ResetStatus() method.
        /// </summary>
        Inserted = (1 << 0), // 1

        /// <summary>
        /// Record Read from a database.
        /// Marked as read by the SELECT command, 
        /// but not matched to exiting records 
        /// for Modified detection status.
        /// Reset to None on RecordSet ResetStatus() method or
        /// ResetStatus() method.
        /// </summary>
        Read = (1 << 1), // 2

        /// <summary>
        /// Record deleted from a database.
        /// Reset to None on RecordSet DeleteAllMarkedForDeletion() method  or 
        /// AllariaBaseModel DeleteFromDatabase() method.
        /// </summary>
        Deleted = (1 << 2), // 4
        
        /// <summary>
        /// Record modified in a database.
        /// Inbound record differs from the same record 
        /// in the database.
        /// Reset to None on RecordSet ResetStatus() method or
        /// ResetStatus() method.
        /// </summary>
        Modified = (1 << 3), // 8

        /// <summary>
        /// New record, not in a database.
        /// Status of a record that has been created, 
        /// but not yet inserted.
        /// </summary>
        None = 0 // 0
    }
}
