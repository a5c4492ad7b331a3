/*
 * Shows an embedded HTML splash page in a WebView as the first main page, then replaces it with
 * the shell after a fixed delay.
 */
using _raltaVan.Class;
using System.Reflection;

namespace _raltaVan
{
    public partial class App : Application
    {
        [Obsolete]
        public App()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            InitializeComponent();
            var webView = new WebView();
            // The manifest resource name must match the embedded file's namespace path exactly, or
            // no stream is found and the StreamReader constructor throws.
            using (var stream = new StreamReader(Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("_raltaVan.Resources.Raw.raltavan_app-loading-A.html")))
            {
                var html = stream.ReadToEnd();
                webView.Source = new HtmlWebViewSource
                {
                    Html = html
                };
            }
            MainPage = new ContentPage
            {
                Content = webView
            };

            // The callback returns false so the timer fires once; after seven seconds the shell
            // takes over.
            Device.StartTimer(TimeSpan.FromSeconds(7), () =>
            {
                MainPage = new AppShell();
                return false;
            });
        }
    }
}
