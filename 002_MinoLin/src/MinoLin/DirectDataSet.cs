/*
 * Buffers result rows as object arrays and returns them first in, first out, one per Read call. On
 * the way out each value is adjusted: DBNull becomes null and a nested object array becomes a byte
 * array.
 */
namespace MinoLin;
public class DirectDataSet : SharedCode.CogSqlDataSet
{
    private readonly System.Collections.Generic.List<object[]> _dataResults;

    public DirectDataSet()
    {
        _dataResults = [];
    }
    
    public override void Add(ref object[] data)
    {
        if (data is not null)
        {
            _dataResults.Add(data);
        }
        // RowCount grows even when data is null and nothing is stored, so it can exceed the number
        // of rows Read will ever return.
        RowCount++;
    }
    
    public override object[]? Read()
    {
        try
        {
            if (_dataResults.Count == 0)
            {
                return null;
            }
            object[] row = _dataResults[0];
            // The row is removed before its values are converted, so a row whose conversion throws
            // is dropped and Read returns null for it.
            _dataResults.RemoveAt(0);
            if (row is null)
            {
                return null;
            }
            for (int i = 0; i < row.Length; i++)
            {
                if (row[i] is null)
                {
                    continue;
                }
                switch (row[i])
                {
                    case DBNull _:
                        row[i] = null;
                        break;
                    default:
                    {
                        if (row[i]?.GetType() == typeof(object[]))
                        {
                            object[] tmparray = (object[])row[i]!;
                            byte[] newarray = new byte[tmparray.Length];
                            for (int j = 0; j < tmparray.Length; j++ )
                            {
                                // Each element goes through Convert.ToByte, so { 1, 255 } becomes
                                // bytes 1 and 255, while 256 throws and the catch returns null.
                                newarray[j] = Convert.ToByte(tmparray[j]);
                            }
                            row[i] = newarray;
                        }
                        break;
                    }
                }
            }
            return row;
        }
        catch 
        {
            return null;
        }
    }
}
