/*
 * Shows a page for clearing the chosen country and language, filled from an embedded HTML template
 * with localized text and the live-chat link. Following its reset link erases all secure storage
 * and opens CountryLanguage, and live-chat links open outside the app.
 */
using _raltaVan.Class;
using Microsoft.Maui.Controls;
using System.Reflection;

namespace _raltaVan;

public partial class ResetCountryLanguage : ContentPage
{
    static WebView webView = new WebView();
    static string Language = string.Empty;

    public ResetCountryLanguage()
	{
        Language = SecureStorage.Default.GetAsync("_lang").Result;
        InitializeComponent();
        webView = new WebView();
        webView.Navigating += OnNavigating;

        Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("_raltaVan.Resources.Raw.raltavan-reset-country.html");
        using (var reader = new StreamReader(stream))
        {
            var html = reader.ReadToEnd();
            if (string.IsNullOrEmpty(Common.CONFIG.LIVECHAT.@default))
            {
                html = html.Replace("cs-call", "cs-call hide");
            }
            else
            {
                html = html.Replace("@cscalllink", Common.CONFIG.LIVECHAT.@default);
            }

            // @resetcountry must be replaced before @reset, because @reset is a prefix of it; the
            // other order would leave "country" after the translated reset text.
            html = html.Replace("@resetcountry", Common.GetLanguageString(Language, "ResetCountry"));
            html = html.Replace("@countryreset", Common.GetLanguageString(Language, "CountryReset"));
            html = html.Replace("@reset", Common.GetLanguageString(Language, "Reset"));

            webView.Source = new HtmlWebViewSource { Html = html };
        }
        Content = webView;
    }

    private async void OnNavigating(object sender, WebNavigatingEventArgs e)
    {
        string url = e.Url;
        // URLs matching neither branch are just cancelled.
        e.Cancel = true;
        if (url.Contains("reset.html"))
        {
            // RemoveAll also deletes username, password and PIN, so the PIN page afterwards starts
            // a new setup.
            SecureStorage.Default.RemoveAll();
            await Navigation.PushAsync(new CountryLanguage());
        }
        else if (Common.IsLiveChat(url))
        {
            await Launcher.OpenAsync(url);
        }
    }
}
