namespace ZensaRo.Controls;

/// <summary>
/// A running activity indicator over a dimmed background, covering the page while it is visible.
/// </summary>
public class SpinnerOverlay : ContentView
{
    public SpinnerOverlay()
    {
        Content = new Grid
        {
            BackgroundColor = Color.FromRgba(0, 0, 0, 0.4),
            Children = { new ActivityIndicator { IsRunning = true, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center } }
        };
    }
}
