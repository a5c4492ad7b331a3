/*
 * Shows a PIN pad, built from an embedded HTML page in a WebView, and turns each navigation that
 * page starts into a PIN step. If a username, password and PIN are all stored, the entered PIN is
 * checked against the stored one; a match posts the stored credentials to the country's login
 * endpoint and opens the returned SSO page. Otherwise a two-step setup runs: the first entry is
 * held in TempNewPin, and a matching second entry is saved as the PIN before Login opens. The
 * static fields PinToBeConfirm, TempNewPin and IsNewSetup carry this state between navigations,
 * and each constructor resets or recomputes them.
 */
using System.Reflection;
using _raltaVan.Class;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Newtonsoft.Json;

namespace _raltaVan;

public partial class Pin : ContentPage
{
    /// <summary>
    /// Static, but each constructor replaces it with a new WebView, so OnNavigating reads the PIN
    /// from the view created last.
    /// </summary>
    static WebView webView = new WebView();
    long pressedTime;
    /// <summary>
    /// True between the first and second entry of a new PIN.
    /// </summary>
    static bool PinToBeConfirm = false;
    string EnterNewPin = "Enter new Pin-Code";
    string ConfirmNewPin = "Confirm new Pin-Code";
    string EnterPin = "Enter PIN-Code";
    /// <summary>
    /// First entry of a new PIN, compared with the second entry.
    /// </summary>
    static string TempNewPin = string.Empty;
    /// <summary>
    /// True unless username, password and PIN are all stored; chooses setup over login.
    /// </summary>
    static bool IsNewSetup = true;
    static string Language = string.Empty;
    static string Country = string.Empty;

    public Pin()
    {
        // Clears any half-finished setup left in the static fields by an earlier page.
        PinToBeConfirm = false;
        TempNewPin = string.Empty;
        Language = SecureStorage.Default.GetAsync("_lang").Result;
        Country = SecureStorage.Default.GetAsync("_country").Result;

        if (!string.IsNullOrEmpty(SecureStorage.Default.GetAsync("_username").Result) && !string.IsNullOrEmpty(SecureStorage.Default.GetAsync("_password").Result) && !string.IsNullOrEmpty(SecureStorage.Default.GetAsync("_pin").Result))        
        {
            IsNewSetup = false;
        }
        else
        {
            IsNewSetup = true;
        }

        InitializeComponent();
        webView = new WebView();
        webView.Navigating += OnNavigating;

        Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("_raltaVan.Resources.Raw.raltavan-A-passcode.html");
        EnterNewPin = Common.GetLanguageString(Language, "CreatePin");
        EnterPin = Common.GetLanguageString(Language, "EnterPin");
        ConfirmNewPin = Common.GetLanguageString(Language, "ConfirmPin");

        using (var reader = new StreamReader(stream))
        {
            var html = reader.ReadToEnd();
            // The placeholder gets the enter-PIN text, and in setup that inserted text is then
            // swapped for the create-PIN text, so the first label matches the step.
            html = html.Replace("@PINAction", EnterPin);
            if (IsNewSetup)
            {
                html = html.Replace(EnterPin, EnterNewPin);
            }

            // With no live-chat link configured, the call button gets the hide class; otherwise
            // its link placeholder is filled.
            if (string.IsNullOrEmpty(Common.CONFIG.LIVECHAT.@default))
            {
                html = html.Replace("cs-call", "cs-call hide");
            }
            else
            {
                html = html.Replace("@cscalllink", Common.CONFIG.LIVECHAT.@default);
            }

            html = html.Replace("@resetcountrylanguage", Common.GetLanguageString(Language, "ResetCountryLanguage"));

            webView.Source = new HtmlWebViewSource { Html = html };
        }

        Content = webView;
    }

    protected override bool OnBackButtonPressed()
    {
        // pressedTime starts at 0, so the first press only shows a toast; a second press within
        // 300 ms quits, e.g. presses at 1000 and 1200 ms give 1300 > 1200.
        if ((pressedTime + 300) > DateTimeOffset.Now.ToUnixTimeMilliseconds())
        {
            Application.Current.Quit();
        }
        else
        {
            pressedTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var toast = Toast.Make(Common.GetLanguageString(Language, "PressBackMsg"), ToastDuration.Short, 14);
            toast.Show();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Every navigation from the page is cancelled and treated as a submit signal; the URL only
    /// matters for the reset and live-chat links.
    /// </summary>
    protected async void OnNavigating(object sender, WebNavigatingEventArgs e)
    {
        string url = e.Url;
        e.Cancel = true;

        if (url.Contains("resetcountrylang.html"))
        {
            await Navigation.PushAsync(new ResetCountryLanguage());
        }
        else if (Common.IsLiveChat(url))
        {
            await Launcher.OpenAsync(url);
        }
        else if (PinToBeConfirm)
        {
            string jsEnteredPass = "document.getElementById('hidEnteredPass').value;";
            string enteredPassValue = await webView.EvaluateJavaScriptAsync(jsEnteredPass);
            // Example: first entry 1234, second 1234 saves the PIN and opens Login; second 1243
            // plays the failure animation and restarts setup from the first entry.
            if (TempNewPin == enteredPassValue)
            {
                _ = SecureStorage.Default.SetAsync("_pin", enteredPassValue);
                await Navigation.PushAsync(new Login());
            }
            else
            {
                await webView.EvaluateJavaScriptAsync("FailedAnimation()");
                TempNewPin = string.Empty;
                PinToBeConfirm = false;
                await webView.EvaluateJavaScriptAsync("updateLabel('"+ EnterNewPin + "')");
            }
        }
        else if (IsNewSetup)
        {
            string jsEnteredPass = "document.getElementById('hidEnteredPass').value;";
            // The first entry is kept and the pad cleared, so the digits can be typed again under
            // the confirm label.
            TempNewPin = await webView.EvaluateJavaScriptAsync(jsEnteredPass);
            PinToBeConfirm = true;
            await webView.EvaluateJavaScriptAsync("RemoveActivePin()");
            await webView.EvaluateJavaScriptAsync("updateLabel('" + ConfirmNewPin + "')");
        }
        else
        {
            string jsEnteredPass = "document.getElementById('hidEnteredPass').value;";
            string enteredPassValue = await webView.EvaluateJavaScriptAsync(jsEnteredPass);
            // Compared as strings with the stored PIN, which is read again on every attempt.
            if (enteredPassValue == SecureStorage.Default.GetAsync("_pin").Result)
            {
                List<KeyValuePair<string, string>> formData = new List<KeyValuePair<string, string>>();
                formData.Add(new KeyValuePair<string, string>("fr_username", SecureStorage.Default.GetAsync("_username").Result));
                formData.Add(new KeyValuePair<string, string>("fr_password", SecureStorage.Default.GetAsync("_password").Result));
                formData.Add(new KeyValuePair<string, string>("device", "app"));

                // Blurs the pad and shows the spinner while the login request runs; the failure
                // branch undoes both.
                string js = "document.getElementById('vertical-centered-box').classList.add('blur'); document.getElementById('spinner-centered-box').classList.remove('hide');";
                await webView.EvaluateJavaScriptAsync(js);
                // The DOMAIN entry for the stored country is joined to the path with no separator,
                // so its value needs a trailing slash.
                var returnResult = await Common.FormPostAsync(Common.CONFIG.DOMAIN[Country]+"a/login", formData);
                Common.Response result = JsonConvert.DeserializeObject<Common.Response>(returnResult);

                // A status of 0 counts as success and carries the token used for single sign-on.
                if (result.status == 0)
                {
                    string ssoUrl = $"{Common.CONFIG.DOMAIN[Country]}services/sso.php?token={result.d.ssoToken}&device=app&lang={Language}";

                    await Navigation.PushAsync(new WebViewContent(ssoUrl), false);
                    // Loading is pushed modally only when no modal page is open, so repeated
                    // logins do not stack loading screens.
                    if (Navigation.ModalStack.Count == 0)
                    {
                        await Navigation.PushModalAsync(new Loading(), false);
                    }
                }
                else
                {
                    js = "document.getElementById('vertical-centered-box').classList.remove('blur'); document.getElementById('spinner-centered-box').classList.add('hide');";
                    await webView.EvaluateJavaScriptAsync(js);
                    await DisplayAlert(Common.GetLanguageString(Language, "Error"), Common.GetErrorStringOtherLanguage(result.msg, Language), Common.GetLanguageString(Language, "Close"));
                }
            }
            else
            {
                await webView.EvaluateJavaScriptAsync("FailedAnimation()");
                TempNewPin = string.Empty;
                PinToBeConfirm = false;
                await webView.EvaluateJavaScriptAsync("updateLabel('" + EnterPin + "')");
            }
        }
    }
}
