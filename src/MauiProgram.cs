/*
 * Builds the app with App as its root, adds the community toolkit, and registers two bundled font
 * files under short aliases.
 */
using Microsoft.Extensions.Logging;
using CommunityToolkit.Maui;

namespace _raltaVan;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder
            .UseMauiApp<App>()
			.UseMauiCommunityToolkit()
            .ConfigureFonts(fonts =>
			{
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
			});

		return builder.Build();
	}
}
