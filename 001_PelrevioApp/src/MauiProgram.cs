/*
 * Builds the MAUI app host by setting App as the root, turning on biometric authentication,
 * registering five font files under short aliases and mapping the RxButton control to its handler,
 * then returns the built MauiApp.
 */
using Maui.Biometric;
using Microsoft.Extensions.Logging;
using Pelrevio.App.Resources.Styles;
using Pelrevio.Core;

namespace Pelrevio.App;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseBiometricAuthentication() // Initialize the biometric plugin
            .ConfigureFonts(fonts =>
            {
                // The second argument is the alias that styles and XAML use as the FontFamily
                // name.
                fonts.AddFont("fa-brands-400.ttf", "FontAwesomeBrands");
                fonts.AddFont("fa-regular-400.ttf", "FontAwesomeRegular");
                fonts.AddFont("fa-solid-900.ttf", "FontAwesomeSolid");
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });

        builder.ConfigureMauiHandlers(handlers =>
        {
            // Each RxButton is rendered through RxButtonHandler.
            handlers.AddHandler(typeof(Controls.RxButton), typeof(Platforms.Android.Handlers.RxButtonHandler));
        });
        return builder.Build();
    }
}
