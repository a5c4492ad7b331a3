/*
 * Shows an embedded loading HTML page whose text is set from the stored language; Login pushes it
 * as a modal page after a successful login.
 */
using _raltaVan.Class;
using Microsoft.Maui.Storage;
using System.Reflection;

namespace _raltaVan
{
    public partial class Loading : ContentPage
    {
        /// <summary>
        /// Created once for the type and reused by every instance, which only sets its Source and
        /// places it as content.
        /// </summary>
        static WebView webView = new WebView();
        static string Language = string.Empty;
        public Loading()
        {
            Language = SecureStorage.Default.GetAsync("_lang").Result;
            InitializeComponent();
            using (var stream = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("_raltaVan.Resources.Raw.raltavan-process-loading.html")))
            {
                var html = stream.ReadToEnd();
                html = html.Replace("@loading", Common.GetLanguageString(Language, "Loading"));
                webView.Source = new HtmlWebViewSource
                {
                    Html = html
                };
            }
            Content = webView;
        }
    }
}
