/*
 * Shows the embedded country-selection HTML, adjusted by the loaded configuration, and handles
 * every link the page follows natively. Picking a country writes the country code and, when the
 * link names one, a language to secure storage, then pushes the PIN page. Login and ForgotPassword
 * later read those stored values. A second back press within one second closes the app.
 */
using _raltaVan.Class;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Storage;
using System.Reflection;

namespace _raltaVan
{
    public partial class CountryLanguage : ContentPage
    {
        /// <summary>
        /// Static, so all instances share one field; each constructor replaces it with a new
        /// WebView before attaching the handler.
        /// </summary>
        static WebView webView = new WebView();
        public CountryLanguage()
        {
            InitializeComponent();
            webView = new WebView();
            webView.Navigating += OnNavigating;
            using (var stream = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("_raltaVan.Resources.Raw.raltavan-country.html")))
            {
                var html = stream.ReadToEnd();

                // The Cambodia option stays visible only when the configured COUNTRY list contains
                // "kh"; otherwise the "hide" class is appended to its class name.
                if (Common.CONFIG.COUNTRY.Where(x => x.Equals("kh")).Count() == 0)
                {
                    html = html.Replace("cambodiaselect", "cambodiaselect hide");
                }

                // Without a default live-chat link the call button is hidden; otherwise its link
                // placeholder is filled in.
                if(string.IsNullOrEmpty(Common.CONFIG.LIVECHAT.@default))
                {
                    html = html.Replace("cs-call", "cs-call hide");
                }
                else
                {
                    html = html.Replace("@cscalllink", Common.CONFIG.LIVECHAT.@default);
                }

                webView.Source = new HtmlWebViewSource
                {
                    Html = html
                };
            }
            Content = webView;
        }
        private async void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            var _url = e.Url;
            // Cancelling keeps the WebView on the embedded page; the URL's content alone decides
            // what happens.
            e.Cancel = true;
            // Branches are tested in order and the first country segment found wins. Language is
            // written only when its word appears, so a "/sg/" URL without "english" leaves any
            // earlier _lang value in place.
            if (_url.Contains("/my/"))
            {
                await SecureStorage.Default.SetAsync("_country", "my");

                if (_url.Contains("english"))
                    await SecureStorage.Default.SetAsync("_lang", "english");
                else if (_url.Contains("simplified"))
                    await SecureStorage.Default.SetAsync("_lang", "simplified");

                await Navigation.PushAsync(new Pin());
            }
            else if (_url.Contains("/sg/"))
            {
                await SecureStorage.Default.SetAsync("_country", "sg");

                if (_url.Contains("english"))
                    await SecureStorage.Default.SetAsync("_lang", "english");

                await Navigation.PushAsync(new Pin());
            }
            else if (_url.Contains("/id/"))
            {
                await SecureStorage.Default.SetAsync("_country", "id");

                if (_url.Contains("indo"))
                    await SecureStorage.Default.SetAsync("_lang", "indo");

                await Navigation.PushAsync(new Pin());
            }
            else if (_url.Contains("/th/"))
            {
                await SecureStorage.Default.SetAsync("_country", "th");

                if (_url.Contains("thai"))
                    await SecureStorage.Default.SetAsync("_lang", "thai");

                await Navigation.PushAsync(new Pin());
            }
            else if (_url.Contains("/vn/"))
            {
                await SecureStorage.Default.SetAsync("_country", "vn");

                if (_url.Contains("viet"))
                    await SecureStorage.Default.SetAsync("_lang", "viet");
            
                await Navigation.PushAsync(new Pin());
            }
            else if (_url.Contains("/kh/"))
            {
                await SecureStorage.Default.SetAsync("_country", "kh");

                if (_url.Contains("english"))
                    await SecureStorage.Default.SetAsync("_lang", "english");
                else if (_url.Contains("khmer"))
                    await SecureStorage.Default.SetAsync("_lang", "khmer");

                await Navigation.PushAsync(new Pin());
            }
            else if (Common.IsLiveChat(_url))
            {
                // Live-chat links open outside the app through the system launcher.
                await Launcher.OpenAsync(_url);
            }
        }
        DateTime lastBackPressed = DateTime.MinValue;
        bool isPressedOnce = false;
        /// <summary>
        /// Unix time in milliseconds of the last back press that showed the toast; it starts at 0,
        /// so the first press never quits.
        /// </summary>
        long pressedTime;
        protected override bool OnBackButtonPressed()
        {
            // A second press within 1000 ms quits: a press at 5000 followed by one at 5800 quits
            // (6000 > 5800), but one at 6200 only shows the toast again.
            if (pressedTime + 1000 > DateTimeOffset.Now.ToUnixTimeMilliseconds())
            {
                //We close application
                Application.Current.Quit();
            }
            else
            {
                pressedTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                // The toast always uses the "english" strings, whatever language is stored.
                var toast = Toast.Make(Common.GetLanguageString("english", "PressBackMsg"), ToastDuration.Short, 14);
                toast.Show();
                return true;
            }
            return true;
        }
    }
}
