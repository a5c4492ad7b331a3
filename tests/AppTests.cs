/*
 * Runs the app end to end: each test points a new Phone at its own storage file and a settings
 * address through environment variables, starts it, sends text commands, and checks the printed
 * screens and the stored values. One server instance serves every test, so each test registers
 * members under its own usernames. Output is caught by sending Console to a StringWriter; Run
 * clears it before each batch of commands, and Last cuts it down to the newest screen.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using _raltaVan.Class;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using PhoneStub;
using Xunit;

// The app's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace _raltaVan.Tests;

/// <summary>
/// Drives the real app through the phone stand-in, against the server stand-in started once on a
/// loopback port; each test has its own storage file.
/// </summary>
public class AppTests
{
    static readonly HttpClient http = new();
    /// <summary>
    /// A static initializer, so the server starts once, the first time the class is used, and its
    /// members outlive each test.
    /// </summary>
    static readonly string Site = StartServer();
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh path; the file exists
    /// only once Start or the app writes it.
    /// </summary>
    readonly string storage = Path.Combine(Path.GetTempPath(), $"phone-{Guid.NewGuid()}.json");
    StringWriter screen;

    /// <summary>
    /// Binding to port 0 lets the OS choose a free port; the listener is stopped again so the
    /// server can take that port.
    /// </summary>
    static string FreeAddress()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    static string StartServer()
    {
        var site = FreeAddress();
        // The server's top-level program blocks in app.Run, so it runs on a background thread that
        // does not keep the test process alive.
        new Thread(() => Assembly.Load("Server").EntryPoint.Invoke(null, [new[] { "--urls", site }])) { IsBackground = true }.Start();
        // Polls the settings address every 100 ms; tries 0 to 99 are caught, and on the 101st
        // failure the filter is false and the exception escapes, failing the static initializer.
        for (var tries = 0; ; tries++)
        {
            try
            {
                http.GetStringAsync(site + "appjson/app.json").Wait();
                return site;
            }
            catch when (tries < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Both password fields are "pw", so registration succeeds unless the username is already
    /// taken; the response is not checked.
    /// </summary>
    static void Member(string username, string name) =>
        http.PostAsync(Site + "a/register", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["fr_username"] = username, ["fr_password"] = "pw", ["fr_password2"] = "pw", ["fr_first_name"] = name,
            ["fr_email"] = $"{username}@example.com", ["fr_contact_number"] = "0123"
        })).Wait();

    /// <summary>
    /// Storage that already holds a country, a language, credentials and a PIN, which the tests
    /// show makes the app open on the Pin page. The password "pw" matches the one Member registers.
    /// </summary>
    static Dictionary<string, string> SignedIn(string username) => new()
    {
        ["_country"] = "my", ["_lang"] = "english", ["_username"] = username, ["_password"] = "pw", ["_pin"] = "1234"
    };

    Phone Start(Dictionary<string, string> stored = null, string settings = null)
    {
        // Written before new Phone because the Phone constructor reads the storage file. Without
        // stored, the file left by an earlier Start in the same test is kept.
        if (stored != null)
            File.WriteAllText(storage, JsonSerializer.Serialize(stored));
        Environment.SetEnvironmentVariable("PHONE_STORAGE", storage);
        Environment.SetEnvironmentVariable("APP_CONFIG_URL", settings ?? Site);
        // Redirected before the Phone is built, so the splash screen that Start prints is captured
        // too.
        Console.SetOut(screen = new StringWriter());
        var phone = new Phone();
        phone.Start();
        return phone;
    }

    string Run(Phone phone, params string[] commands)
    {
        // Only the output of these commands is returned; what Start printed stays in screen until
        // the next Run.
        screen.GetStringBuilder().Clear();
        foreach (var command in commands)
            phone.Command(command);
        return screen.ToString();
    }

    /// <summary>
    /// The text from the last "== " header onward, e.g. "== Pin\n...== Login\nMember Login" gives
    /// "== Login\nMember Login"; output with no header makes the range throw.
    /// </summary>
    static string Last(string output) => output[output.LastIndexOf("== ")..];

    Dictionary<string, string> Stored() => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(storage));

    /// <summary>
    /// Chooses a country page, then types 1234 on the PIN page twice, once to create it and once to
    /// confirm it, which ends on the Login page.
    /// </summary>
    string ToLogin(Phone phone, string country = "my/english.html") =>
        Run(phone, $"tap {country}", "fill hidEnteredPass 1234", "tap pin.html", "fill hidEnteredPass 1234", "tap pin.html");

    /// <summary>
    /// The live-chat link opens in another app and is not taken for the page's form.
    /// </summary>
    void TapsLiveChat(Phone phone)
    {
        var output = Run(phone, $"tap {Site}livechat");
        Assert.Contains($"open: {Site}livechat", output);
        // No "script:" line means the app ran no JavaScript to read the page's fields for this
        // tap.
        Assert.DoesNotContain("script:", output);
    }

    [Fact]
    public void SplashGivesWayToCountryPageOrToPinPageWhenAllIsStored()
    {
        var phone = Start();
        // The first print is the splash ContentPage, while Last gives the page that replaced it.
        Assert.StartsWith("== ContentPage\nraltaVan", screen.ToString());
        Assert.Matches("== CountryLanguage(.|\n)*Cambodia(.|\n)*Live chat", Last(screen.ToString()));
        TapsLiveChat(phone);

        // A second Phone in the same test; the stored values overwrite the storage file. "nobody"
        // needs no account because only the Pin page is reached.
        phone = Start(SignedIn("nobody"));
        Assert.StartsWith("== Pin\nEnter your PIN", Last(screen.ToString()));
        TapsLiveChat(phone);
    }

    [Fact]
    public void ChoosingCountryAndLanguageStoresBothAndOpensPin()
    {
        var output = Run(Start(), "tap my/simplified.html");
        Assert.Equal(("my", "simplified"), (Stored()["_country"], Stored()["_lang"]));
        Assert.StartsWith("== Pin\n创建新的PIN码", Last(output));
    }

    [Fact]
    public void CreatingPinStoresItAndOpensLogin()
    {
        var output = ToLogin(Start());
        Assert.Equal("1234", Stored()["_pin"]);
        Assert.StartsWith("== Login\nMember Login", Last(output));
    }

    [Fact]
    public void SigningInWithPinOpensMemberSiteUnderLoading()
    {
        Member("penny", "Penny");
        // The PIN matches the stored "1234"; the Loading page appears modally before the member
        // site replaces it.
        var output = Run(Start(SignedIn("penny")), "fill hidEnteredPass 1234", "tap pin.html");
        Assert.Contains("== Loading\nLoading...", output);
        Assert.StartsWith("== WebViewContent\nWelcome, Penny", Last(output));
    }

    [Fact]
    public void LoginStoresCredentialsAndOpensMemberSite()
    {
        Member("larry", "Larry");
        var phone = Start();
        ToLogin(phone);
        TapsLiveChat(phone);
        var output = Run(phone, "fill txtUsrnm larry", "fill fr_pass pw", "tap submit");
        Assert.Equal(("larry", "pw"), (Stored()["_username"], Stored()["_password"]));
        Assert.StartsWith("== WebViewContent\nWelcome, Larry", Last(output));
    }

    [Fact]
    public void RegisterCreatesMemberSignsInAndOpensMemberSite()
    {
        var phone = Start();
        ToLogin(phone);
        var output = Run(phone, "tap register.html", "fill fr_first_name Rita", "fill fr_username rita", "fill fr_new_password pw",
            "fill fr_password2 pw", "fill fr_contact_number 0123", "fill fr_email rita@example.com", "tap submit");
        Assert.Equal("rita", Stored()["_username"]);
        Assert.StartsWith("== WebViewContent\nWelcome, Rita", Last(output));
    }

    [Fact]
    public void ForgotPasswordOpensLoginForMemberEmailAndStaysForUnknownOne()
    {
        Member("fred", "Fred");
        var phone = Start();
        ToLogin(phone);
        Run(phone, "tap forgotpassword.html");
        TapsLiveChat(phone);
        // The first email matches no member, so the site's error is shown and the page stays; the
        // registered one then leads back to Login.
        var output = Run(phone, "fill fr_email nobody@example.com", "tap submit");
        Assert.Contains("script: document.getElementById('loading').style.display = 'none';\nalert: Error: Email address not found. [Close]", output);
        Assert.StartsWith("== ForgotPassword", Last(output));
        Assert.StartsWith("== Login", Last(Run(phone, "fill fr_email fred@example.com", "tap submit")));
    }

    [Fact]
    public void ResetClearsEverythingStoredAndOpensCountryPage()
    {
        var phone = Start(SignedIn("nobody"));
        Assert.StartsWith("== ResetCountryLanguage\nReset Country", Last(Run(phone, "tap resetcountrylang.html")));
        TapsLiveChat(phone);
        var output = Run(phone, "tap reset.html");
        // RemoveAll writes an empty dictionary to the file, so the file is read as empty instead
        // of missing.
        Assert.Empty(Stored());
        Assert.StartsWith("== CountryLanguage", Last(output));
    }

    [Fact]
    public void BackShowsToastThenQuitsOnSecondPress()
    {
        var phone = Start();
        Assert.Contains("toast: Press back again to exit", Run(phone, "back"));
        Assert.False(phone.HasQuit);
        // The second press ends the app; Settle stops as soon as HasQuit is set, so nothing after
        // "quit" is printed. The "\n" assumes a platform whose newline is "\n".
        Assert.Equal("quit\n", Run(phone, "back"));
        Assert.True(phone.HasQuit);
    }

    [Fact]
    public void WrongPinMismatchedConfirmOrRefusedSignInFailsAndStoresNothing()
    {
        var phone = Start();
        // The confirmation 9999 differs from the first entry 1234, so creating the PIN fails and
        // the label asks for a new one.
        var output = Run(phone, "tap my/english.html", "fill hidEnteredPass 1234", "tap pin.html", "fill hidEnteredPass 9999", "tap pin.html");
        Assert.Contains("script: FailedAnimation()\nscript: updateLabel('Create a new PIN')", output);
        Assert.False(Stored().ContainsKey("_pin"));

        // 0000 differs from the stored 1234.
        output = Run(Start(SignedIn("nobody")), "fill hidEnteredPass 0000", "tap pin.html");
        Assert.Contains("script: FailedAnimation()\nscript: updateLabel('Enter your PIN')", output);
        Assert.StartsWith("== Pin", Last(output));

        // The PIN is right, but "nobody" is not registered, so the server refuses the sign-in and
        // its message is shown.
        output = Run(Start(SignedIn("nobody")), "fill hidEnteredPass 1234", "tap pin.html");
        Assert.Contains("classList.add('hide');\nalert: Error: Invalid username or password. [Close]", output);
        Assert.StartsWith("== Pin", Last(output));
    }

    [Fact]
    public void FailedLoginShowsSiteMessageInStoredLanguage()
    {
        var phone = Start();
        ToLogin(phone, "th/thai.html");
        var output = Run(phone, "fill txtUsrnm nobody", "fill fr_pass wrong", "tap submit");
        Assert.Contains("alert: ข้อผิดพลาด: ชื่อผู้ใช้หรือรหัสผ่านไม่ถูกต้อง [ปิด]", output);
        // Uses the language table that the earlier Start in this test loaded into static state; a
        // message with no English entry comes back unchanged.
        Assert.Equal("Server is busy.", Common.GetErrorStringOtherLanguage("Server is busy.", "thai"));
    }

    [Fact]
    public void RegisterSendsNothingWhenPasswordsDifferAndShowsSiteErrors()
    {
        Member("taken", "Tom");
        var phone = Start();
        ToLogin(phone);
        // The passwords differ, so no alert means no request reached the site; after they are made
        // to match, the site reports the taken username.
        var output = Run(phone, "tap register.html", "fill fr_first_name Tim", "fill fr_username taken", "fill fr_new_password pw",
            "fill fr_password2 other", "fill fr_contact_number 0123", "fill fr_email tim@example.com", "tap submit");
        Assert.DoesNotContain("alert:", output);
        output = Run(phone, "fill fr_password2 pw", "tap submit");
        Assert.Contains("alert: Error: Username is already taken. [Close]", output);
        Assert.StartsWith("== Register", Last(output));
    }

    [Fact]
    public void CountryPageHidesCambodiaAndLiveChatWhenSettingsLackThem()
    {
        var settings = FreeAddress();
        // A separate settings server on its own free port, with no Cambodia entry and an empty
        // live-chat address; it is disposed when the test ends.
        using var app = WebApplication.Create(["--urls", settings]);
        app.MapGet("/appjson/app.json", () => """{"COUNTRY":["my","sg"],"LIVECHAT":{"default":""},"DOMAIN":{}}""");
        app.Start();
        Start(settings: settings);
        var country = Last(screen.ToString());
        Assert.DoesNotContain("Cambodia", country);
        Assert.DoesNotContain("Live chat", country);
        Assert.DoesNotContain("kh/", country);
    }
}
