/*
 * Builds the MAUI application. It registers the App type, the Community Toolkit, and the app's
 * services, view models and pages in the dependency container. It also maps the custom CogEntry
 * and CogButton controls to their handlers, adds two Montserrat fonts and enables Syncfusion core.
 * The Register methods are extension methods that return the same builder, so they chain inside
 * CreateMauiApp.
 */
using CommunityToolkit.Maui;
using ZensaRo.Controls;
using ZensaRo.Controls.Handlers;
using ZensaRo.Services.Dialog;
using ZensaRo.Services.Navigation;
using ZensaRo.ViewModels;
using ZensaRo.Views;
using Syncfusion.Maui.Core.Hosting;


namespace ZensaRo;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();

        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .RegisterAppServices()
            .RegisterViewModels()
            .RegisterViews()
            .ConfigureMauiHandlers(handlers =>
            {
                handlers.AddHandler(typeof(CogEntry), typeof(CogEntryHandler));
                handlers.AddHandler(typeof(CogButton), typeof(CogButtonHandler));
            })
            .ConfigureFonts(fonts =>
            {
                // The first argument is the bundled font file and the second is the alias that
                // XAML and styles use as FontFamily.
                fonts.AddFont("Montserrat-Bold.ttf", "Montserrat-Bold");
                fonts.AddFont("Montserrat-Regular.ttf", "Montserrat-Regular");
            });

        // Runs before Build so Syncfusion's control handlers are part of the built app.
        builder.ConfigureSyncfusionCore();

        return builder.Build();
    }

    public static MauiAppBuilder RegisterAppServices(this MauiAppBuilder mauiAppBuilder)
    {
        // As singletons, the navigation and dialog services each keep one shared instance for the
        // app's lifetime.
        mauiAppBuilder.Services.AddSingleton<INavigationService, MauiNavigationService>();
        mauiAppBuilder.Services.AddSingleton<IDialogService,DialogService>();
        return mauiAppBuilder;
    }

    public static MauiAppBuilder RegisterViewModels(this MauiAppBuilder mauiAppBuilder)
    {
        // As transients, each resolve creates a fresh view model, so pages do not share state
        // through them.
        mauiAppBuilder.Services.AddTransient<HomeViewModel>();
        mauiAppBuilder.Services.AddTransient<ChargeViewModel>();
        mauiAppBuilder.Services.AddTransient<ReceiveViewModel>();
        mauiAppBuilder.Services.AddTransient<PhysicalViewModel>();
        mauiAppBuilder.Services.AddTransient<MeterReadViewModel>();
        mauiAppBuilder.Services.AddTransient<BarcodeMappingViewModel>();
        mauiAppBuilder.Services.AddTransient<LookupViewModel> ();
        mauiAppBuilder.Services.AddTransient<LoginViewModel>();
        mauiAppBuilder.Services.AddTransient<SettingsViewModel>();
        mauiAppBuilder.Services.AddTransient<TransactionsViewModel>();
        return mauiAppBuilder;
    }
    public static MauiAppBuilder RegisterViews(this MauiAppBuilder mauiAppBuilder)
    {
        // Pages are transient too; the settings page type is named Settings rather than
        // SettingsPage.
        mauiAppBuilder.Services.AddTransient<HomePage>();
        mauiAppBuilder.Services.AddTransient<ChargePage>();
        mauiAppBuilder.Services.AddTransient<ReceivePage>();
        mauiAppBuilder.Services.AddTransient<PhysicalPage>();
        mauiAppBuilder.Services.AddTransient<MeterReadPage>();
        mauiAppBuilder.Services.AddTransient<BarcodeMappingPage>();
        mauiAppBuilder.Services.AddTransient<LookupPage>();
        mauiAppBuilder.Services.AddTransient<Settings>();
        mauiAppBuilder.Services.AddTransient<LoginPage>();
        mauiAppBuilder.Services.AddTransient<TransactionsPage>();
        return mauiAppBuilder;
    }
}
