/*
 * Tests AccountClient against the site's JSON endpoints and LauncherNewsService against a signed
 * GameFeed. Sign-in first reads a CSRF token from the account endpoint and sends it back with the
 * credentials. Status turns a report into fixed service rows and ignores a stale report. News is
 * read from the signed feed, cached and filtered by publish and expiry time, and a game folder
 * needs the update until a verified patch is recorded for it.
 */
using System.Net;
using System.Text;
using DordeLix.Core;

namespace DordeLix.Tests;

/// <summary>The account website, server status and the signed server news.</summary>
public class ServerTests : IDisposable
{
    private const string Site = "https://www.gameportal.example/";
    private readonly Scratch scratch = new();
    public void Dispose() => scratch.Dispose();

    private static HttpResponseMessage Json(string body, HttpStatusCode code = HttpStatusCode.OK) =>
        new(code) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task SignInUsesTheSessionTokenAndCountsCharacters()
    {
        var token = new string('t', 43);
        var routes = new Routes().On(Site + "api/account", _ => Json($"{{\"csrf\":\"{token}\"}}"))
            .On(Site + "api/account/login", request =>
            {
                var body = request.Content!.ReadAsStringAsync().Result;
                // Login is accepted only when the token from the account endpoint comes back in
                // the X-CSRF-Token header along with the expected password and code.
                var accepted = request.Headers.GetValues("X-CSRF-Token").Single() == token && body.Contains("\"password\":\"secret\"") && body.Contains("\"otp\":\"123456\"");
                // The reply lists two empty characters, and the test expects SignIn to count them
                // into the identity.
                return accepted ? Json($"{{\"authenticated\":true,\"csrf\":\"{new string('u', 43)}\",\"characters\":[{{}},{{}}]}}") : Json("{}", HttpStatusCode.Unauthorized);
            })
            .On(Site + "api/account/logout", _ => Json("{}"));
        using var account = new AccountClient(routes);

        Assert.Equal(new AccountIdentity("Adventurer", 2), await account.SignIn("Adventurer", "secret", "123456"));
        await account.SignOut();
        // Sign-out must be the last request made.
        Assert.Equal(Site + "api/account/logout", routes.Requests.Last());
        // A refused password reads as a sign-in failure the player can act on.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => account.SignIn("Adventurer", "wrong", "123456"));
        Assert.StartsWith("Sign-in failed.", refused.Message);
    }

    [Fact]
    public async Task StatusTrustsOnlyAFreshReport()
    {
        var checkedAt = DateTimeOffset.UtcNow;
        var routes = new Routes().On(Site + "api/status", _ => Json($"{{\"checkedAt\":\"{checkedAt:O}\",\"services\":{{\"lobby\":\"up\",\"map\":\"down\",\"world\":\"busy\",\"auction-house\":\"up\"}}}}"));
        using var account = new AccountClient(routes);

        // Rows come out in a fixed order with display names. "busy" reads as unknown, and search,
        // which the report omits, also reads as unknown.
        Assert.Equal(["Lobby: up", "Map: down", "World: unknown", "Search: unknown", "Auction house: up"], (await account.Status()).Select(s => s.Name + ": " + s.State));
        // The route's closure reads checkedAt on each request, so the next report is five minutes
        // old and every row reads unknown.
        checkedAt = DateTimeOffset.UtcNow.AddMinutes(-5);
        Assert.All(await account.Status(), s => Assert.Equal("unknown", s.State));
    }

    [Fact]
    public async Task NewsIsReadFromTheSignedFeedCachedAndNeverRolledBack()
    {
        var feed = new GameFeed();
        var now = DateTimeOffset.UtcNow;
        LauncherAnnouncement Notice(string title, DateTimeOffset published, DateTimeOffset? expires = null) =>
            new(Guid.NewGuid().ToString("N"), title, "Message for " + title, published, expires, "https://www.server-portal.example/news");
        // The four notices are two days old, one hour old, already expired, and not yet published.
        feed.Publish(7, "2026.12", [feed.Loose("FFXiMain.dll", GameFeed.Random(10), 10)],
            [Notice("Old", now.AddDays(-2)), Notice("New", now.AddHours(-1)), Notice("Expired", now.AddDays(-3), now.AddDays(-1)), Notice("Later", now.AddDays(1))], new(7, "2026.12"), newsRevision: 5);
        var paths = new LauncherPaths(scratch.Dir("data"));
        using var news = new LauncherNewsService(paths, feed.Signer.PublicKey, new Uri(GameFeed.Feed), feed.Routes);

        var index = (await news.Read()).Index;
        // Only notices that are published and not yet expired remain, newest first.
        Assert.Equal(["New", "Old"], LauncherNews.Active(index, now).Select(n => n.Title));
        Assert.Equal(index.ManifestSha256, news.Cached()!.ManifestSha256);

        // The game folder needs the update until this release is recorded as verified for it.
        var game = Data.Game(scratch);
        Assert.True(LauncherNews.NeedsUpdate(index, game, news.Verified(game)));
        using var patcher = new GamePatchService(paths, feed.Signer.PublicKey, new Uri(GameFeed.Feed), feed.Routes);
        // Recording the latest patch manifest as verified for this folder clears NeedsUpdate.
        news.RecordVerified(game, (await patcher.Latest())!);
        Assert.False(LauncherNews.NeedsUpdate(index, game, news.Verified(game)));

        // An older signed feed is refused, and the verified cache stays for offline use.
        feed.Publish(7, "2026.12", [], null, new(7, "2026.12"), newsRevision: 4);
        await Assert.ThrowsAsync<InvalidDataException>(() => news.Read());
        Assert.Equal(5, news.Cached()!.NewsRevision);
    }
}
