/*
 * Holds one barcode transaction record keyed by BarCodeTransId, and routes every stored property's
 * write through the inherited SetProperty. TransTypeString derives a display label from the
 * numeric TransType.
 */
using MinoLin;

namespace ZensaRo.Models;

public class SimpleTransaction : AllariaRecord
{
    private int _barCodeTransId;
    private int _transType;
    public string? _code;
    private string? _reference;
    private decimal? _quantity;
    private DateTime _effDate;

    [PrimaryKey]
    public int BarCodeTransId
    {
        get => _barCodeTransId;
        set => SetProperty(ref _barCodeTransId, value);
    }

    public int TransType
    {
        get => _transType;
        set => SetProperty(ref _transType, value);
    }

    public string? Code
    {
        get => _code;
        set => SetProperty(ref _code, value);
    }

    public string? Reference
    {
        get => _reference;
        set => SetProperty(ref _reference, value);
    }
    
    public decimal? Quantity
    {
        get => _quantity;
        set => SetProperty(ref _quantity, value);
    }

    public DateTime EffDate
    {
        get => _effDate;
        set => SetProperty(ref _effDate, value);
    }

    /// <summary>
    /// Has no backing field and no setter, so the label is recomputed from TransType on every read.
    /// </summary>
    public string TransTypeString
    {
        get
        {
            // The int is cast to the enum without a range check, so any value other than the five
            // members listed below falls to the default case and yields "Unknown".
            switch ((BarCodeTransType?)TransType)
            {
                case BarCodeTransType.Charge:
                    return "Charge";
                case BarCodeTransType.Receive:
                    return "Receive";
                case BarCodeTransType.Physical:
                    return "Physical";
                // Unlike the other cases, the two-word member names get spaced labels here.
                case BarCodeTransType.MeterReading:
                    return "Meter Reading";
                case BarCodeTransType.BarcodeMapping:
                    return "Barcode Mapping";
                default:
                    return "Unknown";
            }
        }
    }
}
