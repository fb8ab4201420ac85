/*
 * Signs a user in to the account web service, signs them out and reads service status, all as JSON
 * over one HttpClient. Every call goes through Request, which caps the body size, turns failure
 * codes into readable messages and requires a JSON reply. The CSRF token is the shared state.
 * SignIn gets it from a GET, sends it on the login POST and keeps the refreshed token. SignOut
 * sends a request only while a token is held.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DordeLix.Core;

public sealed class AccountClient : IDisposable
{
    public static readonly Uri Website = new("https://www.gameportal.example/");
    private readonly HttpClient http;
    private string csrf = "";

    public AccountClient(HttpMessageHandler? handler = null)
    {
        // Redirects are not followed, so a 3xx reply is treated as a failure in Request. A
        // supplied handler replaces this whole setup, including the cookie container.
        HttpMessageHandler transport = handler ?? new HttpClientHandler
        {
            CookieContainer = new CookieContainer(),
            AllowAutoRedirect = false
        };
        http = new HttpClient(transport)
        {
            BaseAddress = Website,
            Timeout = TimeSpan.FromSeconds(15)
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DordeLix-Launcher/0.1.15");
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        http.DefaultRequestHeaders.Add("Origin", Website.GetLeftPart(UriPartial.Authority));
    }

    private async Task<JsonDocument> Request(string path, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, path);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body);
            // Only POSTs carry the token, and it stays empty until the first GET in SignIn sets
            // it.
            request.Headers.Add("X-CSRF-Token", csrf);
        }
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // The body is read, up to 131072 bytes, before the status is checked.
        var bytes = await Network.ReadBounded(response.Content, 131072, ct);
        if (!response.IsSuccessStatusCode)
        {
            string message = response.StatusCode == HttpStatusCode.Unauthorized
                ? "Sign-in failed. Check your username, password and authenticator code."
                : response.StatusCode == HttpStatusCode.TooManyRequests
                    ? "Too many sign-in attempts. Please wait before trying again."
                    : "Account services are unavailable. Please try again or use the website.";
            throw new InvalidOperationException(message);
        }
        if (response.Content.Headers.ContentType?.MediaType != "application/json")
        {
            throw new InvalidDataException("Unexpected account-service response.");
        }
        return JsonDocument.Parse(bytes);
    }

    public async Task<AccountIdentity> SignIn(string username, string password, string otp, CancellationToken ct = default)
    {
        // The password is checked before any network call, so a rejected password sends no
        // request.
        ProfileValidation.Password(password);
        using (var session = await Request("api/account", null, ct))
        {
            csrf = session.RootElement.GetProperty("csrf").GetString() ?? "";
            // The token must be exactly 43 characters drawn from letters, digits, '_' and '-'.
            if (!Regex.IsMatch(csrf, "^[A-Za-z0-9_-]{43}$")) throw new InvalidDataException("Unable to establish a secure sign-in session.");
        }
        using var login = await Request("api/account/login", new { username, password, otp }, ct);
        if (!login.RootElement.GetProperty("authenticated").GetBoolean())
            throw new InvalidOperationException("Sign-in was not accepted.");
        csrf = login.RootElement.GetProperty("csrf").GetString()!;
        int count = login.RootElement.TryGetProperty("characters", out var chars) ? chars.GetArrayLength() : 0;
        return new AccountIdentity(username, count);
    }

    public async Task SignOut(CancellationToken ct = default)
    {
        // With no token held there is nothing to end. The token is cleared only after the request
        // succeeds, so a failed logout can be retried.
        if (csrf.Length == 0) return;
        using var unused = await Request("api/account/logout", new { }, ct);
        csrf = "";
    }

    public async Task<List<ServiceStatus>> Status(CancellationToken ct = default)
    {
        using var doc = await Request("api/status", null, ct);
        var root = doc.RootElement;
        // A reading counts as fresh when checkedAt is at most two minutes old and at most 30
        // seconds ahead. A reading from three minutes ago makes every service report "unknown".
        bool fresh = root.TryGetProperty("checkedAt", out var checkedElement) && DateTimeOffset.TryParse(checkedElement.GetString(), out var checkedAt) && DateTimeOffset.UtcNow - checkedAt <= TimeSpan.FromMinutes(2) && checkedAt - DateTimeOffset.UtcNow <= TimeSpan.FromSeconds(30);
        // Keys become display names, for example "lobby" gives "Lobby". Any value other than "up"
        // or "down", or a stale reading, reports "unknown".
        return new[] { "lobby", "map", "world", "search", "auction-house" }
            .Select(key => new ServiceStatus(key == "auction-house" ? "Auction house" : char.ToUpperInvariant(key[0]) + key[1..],
                fresh && root.TryGetProperty("services", out var services) && services.TryGetProperty(key, out var value) && value.GetString() is "up" or "down" ? value.GetString()! : "unknown"))
            .ToList();
    }

    public void Dispose() => http.Dispose();
}
