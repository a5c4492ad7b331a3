using Newtonsoft.Json;
using System.Reflection;

namespace _raltaVan.Class
{
    public static class Common
    {
        /// <summary>
        /// Remote settings, loaded by AppShell before any page is built.
        /// </summary>
        public static Configuration CONFIG;
        /// <summary>
        /// Language name, then key, then text; loaded once from the bundled language.json.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> LanguageStrings;
        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// A setting from the environment, else the code's own value.
        /// </summary>
        public static string Setting(string name, string value)
        {
            return Environment.GetEnvironmentVariable(name) ?? value;
        }

        /// <summary>
        /// Returns HttpClient's task itself, so a caller that blocks on Result on the UI thread
        /// does not wait for a continuation queued on that thread.
        /// </summary>
        public static Task<string> GetAsync(string url)
        {
            return client.GetStringAsync(url);
        }

        public static async Task<string> FormPostAsync(string url, List<KeyValuePair<string, string>> formData)
        {
            var response = await client.PostAsync(url, new FormUrlEncodedContent(formData)).ConfigureAwait(false);
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Whether an address is the live-chat link that the pages are filled with.
        /// </summary>
        public static bool IsLiveChat(string url)
        {
            return !string.IsNullOrEmpty(CONFIG.LIVECHAT.@default) && url.StartsWith(CONFIG.LIVECHAT.@default);
        }

        public static string GenerateRandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            return new string(Enumerable.Range(0, length).Select(_ => chars[Random.Shared.Next(chars.Length)]).ToArray());
        }

        public static void GetLanguageStrings()
        {
            using (var stream = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("_raltaVan.Resources.Raw.language.json")))
            {
                LanguageStrings = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(stream.ReadToEnd());
            }
        }

        public static string GetLanguageString(string language, string key)
        {
            return LanguageStrings[language][key];
        }

        /// <summary>
        /// The site answers in English: the key whose English text is the message gives the text in
        /// the language; a message with no such key is returned as it is.
        /// </summary>
        public static string GetErrorStringOtherLanguage(string message, string language)
        {
            var key = LanguageStrings["english"].FirstOrDefault(x => x.Value == message).Key;
            return key == null ? message : GetLanguageString(language, key);
        }

        public class Configuration
        {
            public List<string> COUNTRY { get; set; }
            public LiveChat LIVECHAT { get; set; }
            public Dictionary<string, string> DOMAIN { get; set; }
        }

        public class LiveChat
        {
            public string @default { get; set; }
        }

        public class Response
        {
            public int status { get; set; }
            public string msg { get; set; }
            public D d { get; set; }
        }

        public class D
        {
            public string ssoToken { get; set; }
        }
    }
}
