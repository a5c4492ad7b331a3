/*
 * Shows a sign-up form from an embedded HTML page and cancels every navigation that page starts,
 * treating it as a command. A link to login.html opens Login, and any other navigation reads six
 * form fields through JavaScript and, when both passwords agree, posts them to the country's
 * register endpoint. The reply carries the registration result as a nested JSON string; its error
 * list is shown in an alert, while success stores the username and password, logs in with them at
 * once and opens the SSO page.
 */
using _raltaVan.Class;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Reflection;

namespace _raltaVan;

public partial class Register : ContentPage
{
    /// <summary>
    /// Static and replaced by each constructor, so OnNavigating reads fields from the view created
    /// last.
    /// </summary>
    static WebView webView = new WebView();
    long pressedTime;
    static string Language = string.Empty;
    static string Country = string.Empty;

    public Register()
    {
        // Language picks the alert texts, and Country picks the server from Common.CONFIG.DOMAIN.
        Language = SecureStorage.Default.GetAsync("_lang").Result;
        Country = SecureStorage.Default.GetAsync("_country").Result;

        InitializeComponent();
        webView = new WebView();
        webView.Navigating += OnNavigating;

        Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("_raltaVan.Resources.Raw.raltavan-register.html");

        using (var reader = new StreamReader(stream))
        {
            var html = reader.ReadToEnd();
            webView.Source = new HtmlWebViewSource { Html = html };
        }
        Content = webView;
    }
    protected override bool OnBackButtonPressed()
    {
        // A second back press within 300 ms of the first quits; the first press is swallowed
        // without any message.
        if ((pressedTime + 300) > DateTimeOffset.Now.ToUnixTimeMilliseconds())
        {
            Application.Current.Quit();
        }
        else
        {
            pressedTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            return true;
        }
        return false;
    }

    private async void OnNavigating(object sender, WebNavigatingEventArgs e)
    {
        string url = e.Url;
        e.Cancel = true;
        // Only the login link and the register link are recognised; any other URL is taken as a
        // form submit.
        if (url.Contains("login.html"))
        {
            await Navigation.PushAsync(new Login());
        }
        else if (url.Contains("register.html"))
        {
            e.Cancel = true;
        }
        else
        {
            // Each field is read with its own script call, one after another, and comes back as a
            // string.
            string jsFName = "document.getElementById('fr_first_name').value;";
            string _txtFName = await webView.EvaluateJavaScriptAsync(jsFName);
            string jsUname = "document.getElementById('fr_username').value;";
            string _txtUName = await webView.EvaluateJavaScriptAsync(jsUname);
            string jsPwd = "document.getElementById('fr_new_password').value;";
            string _txtPwd = await webView.EvaluateJavaScriptAsync(jsPwd);
            string jsPwd2 = "document.getElementById('fr_password2').value;";
            string _txtPwd2 = await webView.EvaluateJavaScriptAsync(jsPwd2);
            string jsMobile = "document.getElementById('fr_contact_number').value;";
            string _txtMobile = await webView.EvaluateJavaScriptAsync(jsMobile);
            string jsEmail = "document.getElementById('fr_email').value;";
            string _email = await webView.EvaluateJavaScriptAsync(jsEmail);

            // When the passwords differ, nothing is posted and no message is shown.
            if (_txtPwd == _txtPwd2)
            {
                List<KeyValuePair<string, string>> formData = new List<KeyValuePair<string, string>>();
                formData.Add(new KeyValuePair<string, string>("fr_username", _txtUName));
                formData.Add(new KeyValuePair<string, string>("fr_password", _txtPwd));
                formData.Add(new KeyValuePair<string, string>("fr_password2", _txtPwd2));
                formData.Add(new KeyValuePair<string, string>("fr_first_name", _txtFName));
                formData.Add(new KeyValuePair<string, string>("fr_email", _email));
                formData.Add(new KeyValuePair<string, string>("fr_contact_number", _txtMobile));
                // fr_action and device are fixed values sent with every registration.
                formData.Add(new KeyValuePair<string, string>("fr_action", "add_mem"));
                formData.Add(new KeyValuePair<string, string>("device", "app"));

                var returnResult = await Common.FormPostAsync(Common.CONFIG.DOMAIN[Country] + "a/register", formData);
                // Uses the nested Response, whose d holds register and val_err strings, not
                // Common.Response.
                Response result = JsonConvert.DeserializeObject<Response>(returnResult);

                if (result.status == 0)
                {
                    // d.register is itself a JSON document, so it is parsed a second time into
                    // RegisterData.
                    RegisterData register = JsonConvert.DeserializeObject<RegisterData>(result.d.register);
                    // Errors are joined one per line, e.g. two messages give the first, a newline,
                    // then the second, with no trailing break.
                    if (register.error.Count > 0)
                    {
                        string newErr = string.Empty;
                        foreach (string err in register.error)
                        {
                            if (!string.IsNullOrEmpty(newErr))
                            {
                                newErr += Environment.NewLine;
                            }
                            newErr += err;
                        }
                        await DisplayAlert(Common.GetLanguageString(Language, "Error"), newErr, Common.GetLanguageString(Language, "Close"));
                    }
                    else
                    {
                        // With no errors and no success text, nothing further happens.
                        if (register.success != null)
                        {

                            string js = "document.getElementById('regFormDiv').style.display = 'none';" +
                            "document.getElementById('successMsg').style.display = 'block';";
                            await webView.EvaluateJavaScriptAsync(js);

                            // Storing these means the PIN page later finds username and password,
                            // but it still asks for a new PIN until one is saved.
                            await SecureStorage.Default.SetAsync("_username", _txtUName);
                            await SecureStorage.Default.SetAsync("_password", _txtPwd);
                            formData = new List<KeyValuePair<string, string>>();

                            formData.Add(new KeyValuePair<string, string>("fr_username", SecureStorage.Default.GetAsync("_username").Result));
                            formData.Add(new KeyValuePair<string, string>("fr_password", SecureStorage.Default.GetAsync("_password").Result));
                            formData.Add(new KeyValuePair<string, string>("device", "app"));

                            // Logs in right after registering, with the same form fields the PIN
                            // page sends, so the new account does not pass through the Login page.
                            returnResult = await Common.FormPostAsync(Common.CONFIG.DOMAIN[Country] + "a/login", formData);
                            Common.Response resultLogin = JsonConvert.DeserializeObject<Common.Response>(returnResult);

                            if (resultLogin.status == 0)
                            {
                                // Language is read again from storage here instead of from the
                                // Language field; both come from _lang.
                                string ssoUrl = $"{Common.CONFIG.DOMAIN[Country]}services/sso.php?token={resultLogin.d.ssoToken}&device=app&lang={SecureStorage.Default.GetAsync("_lang").Result}";

                                await Navigation.PushAsync(new WebViewContent(ssoUrl));
                                // As on the PIN page, Loading is pushed modally only when no modal
                                // page is open.
                                if (Navigation.ModalStack.Count == 0)
                                {
                                    await Navigation.PushModalAsync(new Loading(), false);
                                }
                            }
                        }
                    }

                }
            }
        }
    }

    /// <summary>
    /// Outer envelope of the register reply: status 0 lets the code read d, and msg is a message
    /// string.
    /// </summary>
    public class Response
    {
        public int status { get; set; }
        public string msg { get; set; }

        public D d { get; set; }
    }

    /// <summary>
    /// Both members are strings; register holds the JSON that becomes RegisterData.
    /// </summary>
    public class D
    {
        public string register { get; set; }
        public string val_err { get; set; }
    }

    /// <summary>
    /// Shape of the parsed register payload; only error and success are read here.
    /// </summary>
    public class RegisterData
    {
        public List<string> error { get; set; }
        public string success { get; set; }
        public string accountcode { get; set; }
        public int accountid { get; set; }
        public string password { get; set; }
        public int gd_rno { get; set; }
    }

    /// <summary>
    /// One string property per form field, each named after the field with a _msg suffix, plus
    /// captcha_msg.
    /// </summary>
    public class ValErr
    {
        public string fr_username_msg { get; set; }
        public string fr_password_msg { get; set; }
        public string fr_password2_msg { get; set; }
        public string fr_email_msg { get; set; }
        public string fr_first_name_msg { get; set; }
        public string fr_last_name_msg { get; set; }
        public string fr_dob_msg { get; set; }
        public string fr_country_msg { get; set; }
        public string fr_contact_number_msg { get; set; }
        public string fr_address_msg { get; set; }
        public string fr_province_msg { get; set; }
        public string fr_postcode_msg { get; set; }
        public string fr_website_msg { get; set; }
        public string fr_question_msg { get; set; }
        public string fr_answer_msg { get; set; }
        public string fr_name_msg { get; set; }
        public string fr_gdcode_msg { get; set; }
        public string fr_nickname_msg { get; set; }
        public string fr_lineid_msg { get; set; }
        public string fr_wechatid_msg { get; set; }
        public string fr_qqid_msg { get; set; }
        public string fr_telegramid_msg { get; set; }
        public string captcha_msg { get; set; }
        public string fr_bank_msg { get; set; }
        public string fr_bank_account_msg { get; set; }
        public string fr_voucher_msg { get; set; }
    }
}
