/*
 * Builds the shell's first page. The constructor downloads the JSON configuration into the shared
 * Common.CONFIG and loads the language strings, which the pages created later read. It then picks
 * the start page from values kept in secure storage.
 */
using _raltaVan.Class;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;

namespace _raltaVan
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();

            // A random six-character suffix is added to the query so each request URL differs;
            // .Result blocks until the download finishes.
            Common.CONFIG = JsonConvert.DeserializeObject<Common.Configuration>(Common.GetAsync($"{Common.Setting("APP_CONFIG_URL", "https://app-config.example/")}appjson/app.json?v{Common.GenerateRandomString(6)}").Result);
            Common.GetLanguageStrings();

            // The PIN page opens only when all five stored values are non-empty; otherwise the
            // user starts at country and language selection.
            if (!string.IsNullOrEmpty(SecureStorage.Default.GetAsync("_country").Result)
                && !string.IsNullOrEmpty(SecureStorage.Default.GetAsync("_lang").Result)
                && !string.IsNullOrEmpty(SecureStorage.Default.GetAsync("_username").Result)
                && !string.IsNullOrEmpty(SecureStorage.Default.GetAsync("_password").Result)
                && !string.IsNullOrEmpty(SecureStorage.Default.GetAsync("_pin").Result))
            {
                scMain.Content = new Pin();
                scMain.Route = "Pin";
                scMain.Title = "Pin";
            }
            else
            {
                scMain.Content = new CountryLanguage();
                scMain.Route = "Country";
                scMain.Title = "Country";
            }
        }
    }
}
