using System.IO;

namespace SharedCode
{
  public class CogPortalCall
  {
    public FunctionCallsEnum FCall { get; set; } = FunctionCallsEnum.GetVersionAsync;
    public string Token { get; set; } = string.Empty;
    public bool AdminFlag { get; set; } = false;

    public int TransactionId { get; set; } = 0;

    public string SqlCommandString { get; set; } = string.Empty;
    public object[] Parameters { get; set; } = null!;


    /// <summary>
    /// Serialize this object and add it to the memory stream argument
    /// </summary>
    /// <param name="ser"></param>
    /// <param name="ms"></param>
    public void Serialize(CsonSerializer ser, ref MemoryStream ms)
    {

      // Fields are written in a fixed order, and DeSerialize reads them back in exactly this
      // order. Any field added, removed or reordered here must change there too.
      ser.WriteObject(FCall, ref ms);

      ser.WriteObject(Token, ref ms);

      ser.WriteObject(AdminFlag, ref ms);

      ser.WriteObject(TransactionId, ref ms);

      ser.WriteObject(SqlCommandString, ref ms);

      ser.WriteObject(Parameters, ref ms);
    }
    /// <summary>
    /// DeSerialize from the memory stream and populate this object
    /// </summary>
    /// <param name="ser"></param>
    /// <param name="ms"></param>
    public void DeSerialize(CsonSerializer ser, ref MemoryStream ms)
    {
      // Each read consumes the next value in Serialize order. Null reads fall back to defaults,
      // except Parameters, which stays null.
      FCall = (FunctionCallsEnum)(byte)(ser.ReadObject(ref ms) ?? 0);
      Token = (string)(ser.ReadObject(ref ms) ?? string.Empty);
      AdminFlag = (bool)(ser.ReadObject(ref ms) ?? false);
      TransactionId = (int)(ser.ReadObject(ref ms) ?? 0);
      SqlCommandString = (string)(ser.ReadObject(ref ms) ?? string.Empty);
      Parameters = (object[])ser.ReadObject(ref ms);
    }
  }
}
