/*
 * Declares awaitable navigation: initialize with a user id, navigate by route with optional
 * parameters, and pop.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZensaRo.Services.Navigation;

public interface INavigationService
{
    Task InitializeAsync(int userId);

    Task NavigateToAsync(string route, IDictionary<string, object> routeParameters = null);

    Task PopAsync();
}
