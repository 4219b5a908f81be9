using Android.Content;
using CommunityToolkit.Mvvm.Messaging;
using ZensaRo.Services.Messages;

namespace ZensaRo.Platforms.Android.BroadcastReceivers;

/// <summary>
/// Receives the scanner's "com.scanner.broadcast" (MainActivity registers it) and hands the
/// scanned value to the app as a BarcodeScannedMessage.
/// </summary>
[BroadcastReceiver(Enabled = true, Exported = true)]
public class BarcodeScanBroadcastReceiver : BroadcastReceiver
{
    /// <summary>The intent's string extra that holds the scanned value.</summary>
    public const string DataExtra = "com.scanner.broadcast.data";

    public override void OnReceive(Context? context, Intent? intent)
    {
        string? value = intent?.GetStringExtra(DataExtra);
        if (string.IsNullOrEmpty(value))
            return;
        (Microsoft.Maui.Controls.Application.Current as App)?.ResetIdleTimer();
        WeakReferenceMessenger.Default.Send(new BarcodeScannedMessage(value, true, TriggerPosition.Up));
    }
}
