// Stand-in for the CommunityToolkit.Maui package, which NuGet does not serve here; the Android
// build names the real package. It holds only what the app calls, and a toast is written on the
// console, the screen of the phone stand-in.
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }
}

namespace CommunityToolkit.Maui.Alerts
{
    using CommunityToolkit.Maui.Core;

    public class Toast
    {
        readonly string text;

        Toast(string text) => this.text = text;

        public static Toast Make(string text, ToastDuration duration = ToastDuration.Short, double textSize = 14) =>
            new Toast(text);

        public Task Show(CancellationToken token = default)
        {
            Console.WriteLine($"toast: {text}");
            return Task.CompletedTask;
        }
    }
}
