/*
 * Defines two barcode enums, reference kinds and BarCodeTransType kinds, each numbered implicitly
 * from zero.
 */
using MinoLin;

namespace ZensaRo.Models;

public enum BarCodeReferenceType
{
    Equipment,
    Account,
    WorkOrder,
    PurchaseOrder,
    Inventory,
    Unknown
}

public enum BarCodeTransType
{
    Charge,
    Receive,
    Physical,
    MeterReading,
    BarcodeMapping
}
