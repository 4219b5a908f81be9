using ZensaRo.Services.Navigation;
using ZensaRo.Views;

namespace ZensaRo;

/// <summary>
/// Login (out of the flyout), Home and Pending Scans as the shell's pages; the scan screens and
/// Settings are pushed by route.
/// </summary>
public class AppShell : Shell
{
    public AppShell(INavigationService navigationService)
    {
        Items.Add(new ShellContent { Title = "Login", Route = "Login", FlyoutItemIsVisible = false, ContentTemplate = new DataTemplate(typeof(LoginPage)) });
        // Login is the way in: its flyout is shut, so no page can be opened before logging in.
        SetFlyoutBehavior(Items[0], FlyoutBehavior.Disabled);
        Items.Add(new ShellContent { Title = "Home", Route = "Home", ContentTemplate = new DataTemplate(typeof(HomePage)) });
        Items.Add(new ShellContent { Title = "Pending Scans", Route = "Transactions", ContentTemplate = new DataTemplate(typeof(TransactionsPage)) });
        Routing.RegisterRoute("Charge", typeof(ChargePage));
        Routing.RegisterRoute("Receive", typeof(ReceivePage));
        Routing.RegisterRoute("Physical", typeof(PhysicalPage));
        Routing.RegisterRoute("MeterRead", typeof(MeterReadPage));
        Routing.RegisterRoute("Mapping", typeof(BarcodeMappingPage));
        Routing.RegisterRoute("Lookup", typeof(LookupPage));
        Routing.RegisterRoute("Settings", typeof(Settings));
    }

    public GlobalSettings GlobalData => GlobalSettings.Instance;
}
