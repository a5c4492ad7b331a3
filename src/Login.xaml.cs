/*
 * Renders the embedded login HTML localized for the stored language and handles all of its link
 * navigation natively. A login submit reads the username and password fields through JavaScript
 * and posts them to the stored country's login endpoint. On success the credentials go into secure
 * storage, which AppShell checks at start-up to open the PIN page. The page then opens the single
 * sign-on URL in WebViewContent with the Loading page shown modally. A second back press within
 * 300 ms closes the app.
 */
using _raltaVan.Class;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using System.Reflection;

namespace _raltaVan
{
    public partial class Login : ContentPage
    {
        static WebView webView = new WebView();
        static string Language = string.Empty;
        static string Country = string.Empty;
        /// <summary>
        /// Unix time in milliseconds of the last back press that showed the toast; starts at 0.
        /// </summary>
        long pressedTime;
        public Login()
        {
            // .Result blocks until the values saved during country selection are read.
            Language = SecureStorage.Default.GetAsync("_lang").Result;
            Country = SecureStorage.Default.GetAsync("_country").Result;
            InitializeComponent();
            webView = new WebView();
            webView.Navigating += OnNavigating;
            using (var stream = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("_raltaVan.Resources.Raw.raltavan-login.html")))
            {
                var html = stream.ReadToEnd();
                html = html.Replace("@resetcountrylanguage", Common.GetLanguageString(Language, "ResetCountryLanguage"));
                html = html.Replace("@memberlogin", Common.GetLanguageString(Language, "MemberLogin"));
                html = html.Replace("@login", Common.GetLanguageString(Language, "Login"));
                html = html.Replace("@usernameph", Common.GetLanguageString(Language, "UsernamePH"));
                html = html.Replace("@passwordph", Common.GetLanguageString(Language, "PasswordPH"));
                html = html.Replace("@forgotpassword", Common.GetLanguageString(Language, "ForgotPassword"));

                // Same live-chat handling as the other pages: hide the button with no link,
                // otherwise fill in the link.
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
        protected override bool OnBackButtonPressed()
        {
            // The window here is 300 ms: a press at 1000 then one at 1250 quits, one at 1400 only
            // shows the toast again.
            if (pressedTime + 300 > DateTimeOffset.Now.ToUnixTimeMilliseconds())
            {
                //We close application
                Application.Current.Quit();
            }
            else
            {
                pressedTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                // Unlike the country page, the toast text uses the stored language.
                var toast = Toast.Make(Common.GetLanguageString(Language, "PressBackMsg"), ToastDuration.Short, 14);
                toast.Show();
                return true;
            }

            return false;
        }
        private async void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            var _url = e.Url;
            // Navigation is cancelled; register, forgot-password and reset links open native
            // pages, the live-chat link opens outside the app, and anything else is treated as a
            // login submit.
            e.Cancel = true;

            if (_url.Contains("register.html"))
            {
                await Navigation.PushAsync(new Register());
            }
            else if (_url.Contains("forgotpassword.html"))
            {
                await Navigation.PushAsync(new ForgotPassword());
            }
            else if (_url.Contains("resetcountrylang.html"))
            {
                await Navigation.PushAsync(new ResetCountryLanguage());
            }
            else if (Common.IsLiveChat(_url))
            {
                await Launcher.OpenAsync(_url);
            }
            else
            {
                // Both field values are read from the page before posting, so they reflect what
                // the user typed.
                string _txtUsrnm = await webView.EvaluateJavaScriptAsync("document.getElementById('txtUsrnm').value;");
                var _txtPwd = await webView.EvaluateJavaScriptAsync("document.getElementById('fr_pass').value;");
                
                var formData = new List<KeyValuePair<string, string>>();
                formData.Add(new KeyValuePair<string, string>("fr_username", _txtUsrnm));
                formData.Add(new KeyValuePair<string, string>("fr_password", _txtPwd));
                formData.Add(new KeyValuePair<string, string>("device", "app"));
                
                // For example, with country "th" the post goes to that domain followed by
                // "a/login".
                string response = await Common.FormPostAsync($"{Common.CONFIG.DOMAIN[Country]}a/login", formData);

                var result = JsonConvert.DeserializeObject<Common.Response>(response);
                // Status 0 means success; any other status keeps the user here with a translated
                // error.
                if (result.status == 0)
                {
                    // These, together with the stored country, language and PIN, are what AppShell
                    // requires to start on the PIN page.
                    await SecureStorage.Default.SetAsync("_username", _txtUsrnm);
                    await SecureStorage.Default.SetAsync("_password", _txtPwd);

                    // The SSO token from the response's d object and the stored language are
                    // passed as query parameters.
                    string url = $"{Common.CONFIG.DOMAIN[Country]}services/sso.php?token={result.d.ssoToken}&device=app&lang={Language}";

                    await Navigation.PushAsync(new WebViewContent(url));
                    
                    // Loading is pushed without animation only when no modal page is open, so
                    // repeated logins do not stack it.
                    if (Navigation.ModalStack.Count == 0)
                    {
                        await Navigation.PushModalAsync(new Loading(), false);
                    }
                }
                else
                {
                    await DisplayAlert(Common.GetLanguageString(Language, "Error"), Common.GetErrorStringOtherLanguage(result.msg, Language), Common.GetLanguageString(Language, "Close"));
                }
            }
        }
    }
}
