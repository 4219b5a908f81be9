/*
 * Builds the app shell, loads its global data, and runs an idle timer that sends the user to the
 * login route when it elapses. The timer's period is GlobalData.Timeout in minutes, so the data is
 * loaded before the timer is built. ResetIdleTimer restarts the countdown. Closing the window
 * clears the stored user id and navigates to login.
 */
using System.Timers;
using ZensaRo.Services.Navigation;
using Timer = System.Timers.Timer;

namespace ZensaRo;

public partial class App : Application
{
	public const int AppDbVersion = 8066;

	public const string AppVersion = "2.2";

	private Timer IdleTimer;

	private readonly INavigationService _navigationService;

	public App(INavigationService navigationService)
	{
		_navigationService = navigationService;
	     Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");
		InitializeComponent();

		MainPage = new AppShell(navigationService);

		(MainPage as AppShell)?.GlobalData.LoadData();

		InitializeIdleTimer();
	}

	public async void IdleTimer_Elapsed(object sender, ElapsedEventArgs e)
	{
		// Stopping first keeps the auto-resetting timer from firing again during navigation.
		StopIdleTimer();

		if (MainThread.IsMainThread)
		{
			await Shell.Current.GoToAsync("//Login");
		}
		else
		{
			// Elapsed usually runs on a thread-pool thread, so navigation is marshalled to the UI
			// thread.
			MainThread.BeginInvokeOnMainThread(async () =>
			{
				await Shell.Current.GoToAsync("//Login");
			});
		}
	}

	public void InitializeIdleTimer()
	{
		// The old timer is stopped and released so it cannot keep firing after being replaced.
		StopIdleTimer();
		IdleTimer?.Close();

		// With a timeout of 15 minutes, the interval is 15 × 60 × 1000 = 900000 ms.
		var timeout = (MainPage as AppShell)?.GlobalData.Timeout ?? 15;

		IdleTimer = new Timer(timeout * 60 * 1000);
		IdleTimer.Elapsed += IdleTimer_Elapsed;
	}

	public void ResetIdleTimer()
	{
		IdleTimer?.Stop();
		IdleTimer?.Start();
	}

	public void StartIdleTimer()
	{
		IdleTimer?.Start();
	}

	public void StopIdleTimer()
	{
		IdleTimer?.Stop();
	}

	protected override Window CreateWindow(IActivationState activationState)
	{
		var window = base.CreateWindow(activationState);

		window.Destroying += (s, e) =>
		{
			Preferences.Remove("UserId");
			_navigationService.NavigateToAsync("//Login");
		};

		return window;
	}
}
