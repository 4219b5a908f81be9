// Stand-in for the CommunityToolkit.Maui package, which the registries here do not serve: the
// members ZensaRo calls. A snackbar has no screen here, so it shows its text by writing it to
// standard output, and goes away when its duration ends or it is dismissed.
using System.Globalization;
using CommunityToolkit.Maui.Core;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core
{
    public interface ISnackbar
    {
        event EventHandler Dismissed;
        Task Show(CancellationToken token = default);
        Task Dismiss(CancellationToken token = default);
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    public sealed class Snackbar : ISnackbar
    {
        private static Snackbar? _shown;
        private CancellationTokenSource? _timer;

        /// <summary>True while a snackbar is on the screen.</summary>
        public static bool IsShown => _shown != null;

        public string Text { get; private init; } = string.Empty;
        public TimeSpan Duration { get; private init; }

        public event EventHandler? Dismissed;

        public static ISnackbar Make(string message, Action? action = null, string actionButtonText = "OK", TimeSpan? duration = null) =>
            new Snackbar { Text = message, Duration = duration ?? TimeSpan.FromSeconds(3) };

        /// <summary>Shows this snackbar in place of any other one.</summary>
        public async Task Show(CancellationToken token = default)
        {
            if (_shown != null) await _shown.Dismiss(token);
            _shown = this;
            Console.WriteLine($"[snackbar] {Text}");
            _timer = new CancellationTokenSource();
            _ = Task.Delay(Duration, _timer.Token).ContinueWith(t =>
            {
                if (!t.IsCanceled) Dismiss();
            }, TaskScheduler.Default);
        }

        public Task Dismiss(CancellationToken token = default)
        {
            _timer?.Cancel();
            if (_shown != this) return Task.CompletedTask;
            _shown = null;
            Dismissed?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }
    }
}

namespace CommunityToolkit.Maui.Converters
{
    public class InvertedBoolConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is bool flag ? !flag : value;
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is bool flag ? !flag : value;
    }
}
