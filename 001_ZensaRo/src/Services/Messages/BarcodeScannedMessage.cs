namespace ZensaRo.Services.Messages;

/// <summary>
/// Sent when the scanner reads a barcode (IsScan, with its Value) or its trigger key goes down or
/// up (not IsScan).
/// </summary>
public class BarcodeScannedMessage(string value, bool isScan, TriggerPosition trigger)
{
    public string Value { get; } = value;
    public bool IsScan { get; } = isScan;
    public TriggerPosition Trigger { get; } = trigger;
}
