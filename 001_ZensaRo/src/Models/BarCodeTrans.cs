using MinoLin;

namespace ZensaRo.Models;

/// <summary>
/// One saved scan: a row of the BarCodeTrans table, waiting for the accounting system to post it.
/// TransType is a BarCodeTransType and RefType a BarCodeReferenceType.
/// </summary>
public class BarCodeTrans : AllariaRecord
{
    [PrimaryKey, AutoGen]
    public int BarCodeTransId { get; set; }
    public DateTime EffDate { get; set; }
    public int TransType { get; set; }
    public int? RefType { get; set; }
    public int? RefValueOne { get; set; }
    public int? RefValueTwo { get; set; }
    public int? InvCodeId { get; set; }
    public int? WOLine { get; set; }
    public decimal? Quantity { get; set; }
    public decimal? Rate { get; set; }
    public decimal? Amount { get; set; }
    public string? MappingCode { get; set; }
    public int UserId { get; set; }
    public int DeviceId { get; set; }
}
