/*
 * Renders the embedded reset-password HTML with its text placeholders filled from the stored
 * language and handles all of its link navigation natively. A reset submit reads the email field
 * through JavaScript, posts it to the stored country's domain, then either opens Login or shows
 * the returned error. Language and Country are static fields loaded from secure storage in the
 * constructor.
 */
using _raltaVan.Class;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using System.Reflection;

namespace _raltaVan
{
    public partial class ForgotPassword : ContentPage
    {
        static WebView webView = new WebView();
        static string Language = string.Empty;
        static string Country = string.Empty;
        public ForgotPassword()
        {
            // .Result blocks until secure storage returns the values saved on the country
            // selection page.
            Language = SecureStorage.Default.GetAsync("_lang").Result;
            Country = SecureStorage.Default.GetAsync("_country").Result;
            InitializeComponent();
            webView = new WebView();
            webView.Navigating += OnNavigating;
            using (var stream = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("_raltaVan.Resources.Raw.raltavan-reset-password.html")))
            {
                var html = stream.ReadToEnd();
                // "@resetpassword" must be replaced before "@reset" further down; in the other
                // order "@reset" would match the start of "@resetpassword" and leave "password"
                // behind.
                html = html.Replace("@resetpassword", Common.GetLanguageString(Language, "ResetPassword"));
                html = html.Replace("@forgotpwline1", Common.GetLanguageString(Language, "ForgotPwLine1"));
                html = html.Replace("@forgotpwline2", Common.GetLanguageString(Language, "ForgotPwLine2"));
                html = html.Replace("@emailph", Common.GetLanguageString(Language, "EmailPH"));
                html = html.Replace("@reset", Common.GetLanguageString(Language, "Reset"));
                html = html.Replace("@alreadyhaveacc", Common.GetLanguageString(Language, "AlreadyHaveAcc"));
                html = html.Replace("@log_in", Common.GetLanguageString(Language, "LogIn"));

                if (string.IsNullOrEmpty(Common.CONFIG.LIVECHAT.@default))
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
        protected async void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            var _url = e.Url;
            // All web navigation is cancelled and handled here; any URL other than login, register
            // or the live-chat link counts as a reset submit.
            e.Cancel = true;
            if (_url.Contains("login.html"))
            {
                await Navigation.PushAsync(new Login());
            }
            else if (_url.Contains("register.html"))
            {
                await Navigation.PushAsync(new Register());
            }
            else if (Common.IsLiveChat(_url))
            {
                await Launcher.OpenAsync(_url);
            }
            else
            {
                // The loading indicator is hidden again only on the error path, since success
                // leaves the page.
                await webView.EvaluateJavaScriptAsync("document.getElementById('loading').style.display = 'block';");
                // The script's result comes back as a string, here the email field's value.
                var _txtEmail = await webView.EvaluateJavaScriptAsync("document.getElementById('fr_email').value");

                var formData = new List<KeyValuePair<string, string>>();
                formData.Add(new KeyValuePair<string, string>("fr_email", _txtEmail));
                formData.Add(new KeyValuePair<string, string>("fr_action", "submit"));
                formData.Add(new KeyValuePair<string, string>("device", "app"));
                // The country code indexes the configured domains, for example "my", and
                // "a/forgetPassword" is appended directly, so the domain value has to end with
                // "/".
                string response = await Common.FormPostAsync($"{Common.CONFIG.DOMAIN[Country]}a/forgetPassword", formData);
                var result = JsonConvert.DeserializeObject<Common.Response>(response);
                // Only status 0 moves on to the login page; other statuses leave the user on this
                // page with the site's message.
                if (result.status == 0)
                {
                    await Navigation.PushAsync(new Login());
                }
                else
                {
                    await webView.EvaluateJavaScriptAsync("document.getElementById('loading').style.display = 'none';");
                    // The server message is passed through GetErrorStringOtherLanguage so it
                    // appears in the stored language.
                    await DisplayAlert(Common.GetLanguageString(Language, "Error"), Common.GetErrorStringOtherLanguage(result.msg, Language), Common.GetLanguageString(Language, "Close"));
                }
            }

            // After any handled navigation, the topmost modal page, if one is open, is removed
            // without animation.
            if (Navigation.ModalStack.Count > 0)
            {
                await Navigation.PopModalAsync(false);
            }
        }
    }
}
