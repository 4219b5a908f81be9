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
            object[] jsonArray = _dataResults[0];
            _dataResults.RemoveAt(0);
            if (jsonArray is null)
            {
                return null;
            }
            for (int i = 0; i < jsonArray.Length; i++)
            {
                if (jsonArray[i] is null)
                {
                    continue;
                }
                switch (jsonArray[i])
                {
                    case DBNull _:
                        jsonArray[i] = null;
                        break;
                    default:
                    {
                        if (jsonArray[i]?.GetType() == typeof(object[]))
                        {
                            object[] tmparray = (object[])jsonArray[i]!;
                            byte[] newarray = new byte[tmparray.Length];
                            for (int j = 0; j < tmparray.Length; j++ )
                            {
                                newarray[j] = Convert.ToByte(tmparray[j]);
                            }
                            jsonArray[i] = newarray;
                        }
                        break;
                    }
                }
            }
            return jsonArray;
        }
        catch 
        {
            return null;
        }
    }
}
