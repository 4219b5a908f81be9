/*
 * The Android launcher activity: it hosts the MAUI app, prepares two feedback sounds, and turns
 * scanner input into BarcodeScannedMessage sends over WeakReferenceMessenger. A
 * BarcodeScanBroadcastReceiver listens for "com.scanner.broadcast" intents only between OnResume
 * and OnPause. Hardware trigger keys produce Down and Up messages from OnKeyDown and OnKeyUp. The
 * activity and the sound IDs sit in static properties, so other code can reach them without a
 * reference to the activity.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Widget;
using CommunityToolkit.Mvvm.Messaging;
using ZensaRo.Platforms.Android.BroadcastReceivers;
using ZensaRo.Services.Messages;

namespace ZensaRo
{
    [Activity(
        Theme = "@style/Maui.SplashTheme",
        MainLauncher = true,
        ScreenOrientation = ScreenOrientation.Portrait,
        ConfigurationChanges = ConfigChanges.ScreenSize |
        ConfigChanges.Orientation |
        ConfigChanges.UiMode |
        ConfigChanges.ScreenLayout |
        ConfigChanges.SmallestScreenSize |
        ConfigChanges.Density)]
    public class MainActivity : MauiAppCompatActivity
    {
        /// <summary>
        /// Set in OnCreate to the most recently created activity.
        /// </summary>
        public static MainActivity? MainActivityInstance { get; private set; } = null;
        public static SoundPool? sounds { get; private set; } = null;
        public static AudioAttributes? atts { get; private set; } = null;
        /// <summary>
        /// Sound IDs returned by SoundPool.Load; they stay 0 when the pool could not be built.
        /// </summary>
        public static int validSound { get; private set; } = 0;
        public static int errorSound { get; private set; } = 0;

        private BarcodeScanBroadcastReceiver receiver = new BarcodeScanBroadcastReceiver();

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Each creation gets a fresh receiver, replacing the one from the field initializer.
            receiver = new BarcodeScanBroadcastReceiver();
            MainActivityInstance = this;
            //now do sounds
            atts = new AudioAttributes.Builder()?.SetUsage(AudioUsageKind.AssistanceSonification)?.SetContentType(AudioContentType.Sonification)?.Build();
            // The pool is static, so a pool left by an earlier activity instance is released
            // before it is replaced.
            sounds?.Release();
            sounds = new SoundPool.Builder()?.SetAudioAttributes(atts)?.Build();
            if(sounds != null)
            {
                // Both sounds load at priority 1. SoundPool loads asynchronously, so a sound
                // played right after startup may not be ready yet.
                validSound = sounds.Load(this.Assets?.OpenFd("validsound.mp3"), 1);
                errorSound = sounds.Load(this.Assets?.OpenFd("errorsound.mp3"), 1);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            // From API 33 the overload taking ReceiverFlags is used, and Exported lets broadcasts
            // sent by other apps reach the receiver.
            if (OperatingSystem.IsAndroidVersionAtLeast(33, 0, 0, 0))
            {
                RegisterReceiver(receiver, new IntentFilter("com.scanner.broadcast"), ReceiverFlags.Exported);
            }
            else
            {
                RegisterReceiver(receiver, new IntentFilter("com.scanner.broadcast"));
            }
        }

        protected override void OnPause()
        {
            // Pairs with the registration in OnResume, so the receiver is registered once per
            // foreground period.
            UnregisterReceiver(receiver);

            base.OnPause();
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent? e)
        {
            // The set of trigger key codes depends on the Android version. OnKeyUp checks the same
            // sets, so each Down message has a matching Up.
            if (OperatingSystem.IsAndroidVersionAtLeast(33, 0, 0, 0))
            {
                if ((int)keyCode == 311 || (int)keyCode == 312 || (int)keyCode == 313 || (int)keyCode == 315)
                {
                    //we don't want to wait for the app to signal the timeout happend, we know this is a valid expression
                    (Microsoft.Maui.Controls.Application.Current as App)?.ResetIdleTimer();
                    WeakReferenceMessenger.Default.Send(new BarcodeScannedMessage(string.Empty, false, TriggerPosition.Down));
                }
            }
            else
            {
                if ((int)keyCode == 296 || (int)keyCode == 291 || (int)keyCode == 293 || (int)keyCode == 294)
                {
                    //we don't want to wait for the app to signal the timeout happend, we know this is a valid expression
                    (Microsoft.Maui.Controls.Application.Current as App)?.ResetIdleTimer();
                    WeakReferenceMessenger.Default.Send(new BarcodeScannedMessage(string.Empty, false, TriggerPosition.Down));
                }
            }

            // The base handler still runs and its result is returned, so these keys are not
            // consumed here.
            return base.OnKeyDown(keyCode, e);
        }

        public override bool OnKeyUp(Keycode keyCode, KeyEvent? e)
        {
            if (OperatingSystem.IsAndroidVersionAtLeast(33, 0, 0, 0))
            {
                if ((int)keyCode == 311 || (int)keyCode == 312 || (int)keyCode == 313 || (int)keyCode == 315)
                {
                    // Key up only sends the Up message; the idle timer is reset on key down alone.
                    WeakReferenceMessenger.Default.Send(new BarcodeScannedMessage(string.Empty, false, TriggerPosition.Up));
                }
            }
            else
            {
                if ((int)keyCode == 296 || (int)keyCode == 291 || (int)keyCode == 293 || (int)keyCode == 294)
                {
                    WeakReferenceMessenger.Default.Send(new BarcodeScannedMessage(string.Empty, false, TriggerPosition.Up));
                }
            }

            return base.OnKeyUp(keyCode, e);
        }
    }
}
