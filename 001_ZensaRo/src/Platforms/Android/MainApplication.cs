using Android.App;
using Android.Runtime;

namespace ZensaRo;

/// <summary>The Android application: MAUI builds the app from MauiProgram.</summary>
[Application]
public class MainApplication(IntPtr handle, JniHandleOwnership ownership) : MauiApplication(handle, ownership)
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
