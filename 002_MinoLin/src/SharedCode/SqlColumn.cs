/*
 * Describes one SQL column and writes or reads it through CsonSerializer as five values in a fixed
 * order.
 */
namespace SharedCode;

public class SqlColumn
{
    public int Ordinal { get; set; }
    public int DataSize { get; set; }
    public string DataType { get; set; } = String.Empty;
    public string Name { get; set; } = String.Empty;
    public bool AllowNulls { get; set; }

    public void Serialize(CsonSerializer cs, ref MemoryStream ms)
    {
        cs.WriteObject(Ordinal, ref ms);
        cs.WriteObject(DataSize, ref ms);
        cs.WriteObject(DataType, ref ms);
        cs.WriteObject(Name, ref ms);
        cs.WriteObject(AllowNulls, ref ms);
    }

    /// <summary>
    /// Reads the fields in the order Serialize wrote them. A null falls back to -1 for Ordinal, 0
    /// for DataSize, empty strings, or false.
    /// </summary>
    public void DeSerialize(CsonSerializer cs, ref MemoryStream ms)
    {
        Ordinal = (int?)cs.ReadObject(ref ms) ?? -1;
        DataSize = (int?)cs.ReadObject(ref ms) ?? 0;
        DataType = (string?)cs.ReadObject(ref ms) ?? String.Empty;
        Name = (string?)cs.ReadObject(ref ms) ?? String.Empty;
        AllowNulls = (bool?)cs.ReadObject(ref ms) ?? false;
    }
}
