using Android.App;
using Android.Content.PM;

namespace _raltaVan;

/// <summary>
/// Listed configuration changes are handled in-process, so rotation or theme changes do not
/// recreate the activity and pages.
/// </summary>
[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
}
