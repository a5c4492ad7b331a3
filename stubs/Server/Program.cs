// Stand-in for the remote settings host and the member site, which can't be reached from here.
// Members and sign-on tokens live in memory, so they last as long as the server runs.
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

var app = WebApplication.Create(args);
var members = new ConcurrentDictionary<string, Member>();
var tokens = new ConcurrentDictionary<string, Member>();
string[] countries = ["my", "sg", "id", "th", "vn", "kh"];

// The settings: every country is served by this server's own address.
app.MapGet("/appjson/app.json", (HttpRequest request) =>
{
    var site = $"{request.Scheme}://{request.Host}/";
    return Results.Json(new
    {
        COUNTRY = countries,
        LIVECHAT = new { @default = site + "livechat" },
        DOMAIN = countries.ToDictionary(code => code, code => site)
    }, JsonSerializerOptions.Default);
});

app.MapPost("/a/register", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string Field(string name) => form[name].ToString();
    var errors = new List<string>();
    foreach (var (name, label) in new[] { ("fr_first_name", "Full name"), ("fr_username", "Username"), ("fr_password", "Password"), ("fr_email", "Email"), ("fr_contact_number", "Contact number") })
    {
        if (Field(name) == "")
            errors.Add($"{label} is required.");
    }
    if (members.ContainsKey(Field("fr_username")))
        errors.Add("Username is already taken.");
    if (Field("fr_password") != Field("fr_password2"))
        errors.Add("Passwords do not match.");

    object register = new { error = errors };
    if (errors.Count == 0)
    {
        var member = new Member(Field("fr_username"), Field("fr_password"), Field("fr_first_name"), Field("fr_email"), members.Count + 1);
        members[member.Username] = member;
        register = new { error = errors, success = "Registration successful.", accountcode = $"AC{member.Id:D6}", accountid = member.Id };
    }
    return Results.Json(new { status = 0, msg = "", d = new { register = JsonSerializer.Serialize(register) } });
});

app.MapPost("/a/login", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (members.TryGetValue(form["fr_username"].ToString(), out var member) && member.Password == form["fr_password"].ToString())
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        tokens[token] = member;
        return Results.Json(new { status = 0, msg = "", d = new { ssoToken = token } });
    }
    return Results.Json(new { status = 1, msg = "Invalid username or password." });
});

app.MapPost("/a/forgetPassword", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var email = form["fr_email"].ToString();
    return members.Values.Any(member => email != "" && member.Email == email)
        ? Results.Json(new { status = 0, msg = "A password reset link has been sent to your email." })
        : Results.Json(new { status = 1, msg = "Email address not found." });
});

// Single sign-on: a token that login issued opens the member's page.
app.MapGet("/services/sso.php", (HttpRequest request) =>
    tokens.TryGetValue(request.Query["token"].ToString(), out var member)
        ? Results.Content($"<html><body><h1>Welcome, {WebUtility.HtmlEncode(member.FirstName)}</h1><p>You are signed in to the member site.</p></body></html>", "text/html")
        : Results.Content("<html><body><h1>Access denied</h1><p>The sign-on link is invalid or has expired.</p></body></html>", "text/html", statusCode: 403));

app.Run();

record Member(string Username, string Password, string FirstName, string Email, int Id);
