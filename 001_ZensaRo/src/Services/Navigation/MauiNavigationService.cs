namespace ZensaRo.Services.Navigation;

/// <summary>Navigates through the Shell by route.</summary>
public class MauiNavigationService : INavigationService
{
    /// <summary>A user who is logged in starts at Home, anyone else at Login.</summary>
    public Task InitializeAsync(int userId) => NavigateToAsync(userId == 0 ? "//Login" : "//Home");

    public Task NavigateToAsync(string route, IDictionary<string, object> routeParameters = null) =>
        routeParameters == null ? Shell.Current.GoToAsync(route) : Shell.Current.GoToAsync(route, routeParameters);

    public Task PopAsync() => Shell.Current.GoToAsync("..");
}
