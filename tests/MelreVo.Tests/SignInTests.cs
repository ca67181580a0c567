/*
 * Each test builds a fresh client and store in its own temp folder and then flips the shared
 * online flag. The same fake back office first answers and then fails with a network error, so
 * after the flip the client can answer only from what the store kept during the online sign-in.
 * Dispose clears pooled SQLite connections before deleting the folder, because pooled connections
 * can keep the database file open and block the delete.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MelreVo.Tests;

/// <summary>
/// Sign-in through TechApiClient and the local store: the answer the window applies, online and
/// offline, and the offline entry kept per user name and last password.
/// </summary>
public sealed class SignInTests : IDisposable
{
    /// <summary>
    /// The server's sign-in answer; the offline checks expect the same role, user name, id,
    /// main-owner flag and time zone back.
    /// </summary>
    private const string Owner = """{"ok":true,"data":{"success":true,"token":"T-1","displayName":"Olga Owner","role":"Admin","businessName":"B","locationName":"L","message":"","userId":3,"userName":"olga","isMainOwner":true,"locationTimezone":"America/Detroit"}}""";

    private readonly string folder = Path.Combine(Path.GetTempPath(), "melrevo-signin-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The handler reads this on every request, so flipping it mid-test cuts the server off for all
    /// later calls.
    /// </summary>
    private bool online = true;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Passes every request to the test's answer function and completes at once.
    /// </summary>
    private sealed class BackOffice(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }

    private static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// The store is initialised before the client gets it. The handler throws HttpRequestException
    /// for every request once online is false.
    /// </summary>
    private async Task<(TechApiClient Client, LocalSecureStore Store)> ConnectAsync(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        var store = new LocalSecureStore(folder, new StandInWorkspaceKeyProtector(new byte[32]));
        await store.InitializeAsync(CancellationToken.None);
        var settings = new AppSettings("https://shop.example/", "api/native-tech.php", "", false, "Front", "Shop", "", "", "", "", "", "", "", "");
        var server = new BackOffice(request => online ? answer(request) : throw new HttpRequestException("No route to host."));
        return (new TechApiClient(new HttpClient(server), settings, store), store);
    }

    [Fact]
    public async Task SignInAnswerCarriesTheOwnersRoleNameAndZoneOnlineAndOffline()
    {
        var (client, _) = await ConnectAsync(_ => Json(Owner));
        var signedIn = await client.LoginAsync("olga", "owner-pw", true, CancellationToken.None);
        client.Logout();
        // From here every request fails, so the next sign-in must be served from the local entry.
        online = false;

        // Upper case and outer spaces must still find the entry cached under the lower-case user
        // name.
        var offline = await client.LoginAsync(" OLGA ", "owner-pw", true, CancellationToken.None);

        foreach (var result in new[] { signedIn, offline })
        {
            Assert.True(result.Success);
            Assert.Equal(("Admin", "olga", 3, true, "America/Detroit"), (result.Role, result.UserName, result.UserId, result.IsMainOwner, result.LocationTimezone));
        }
        // The last sign-in came from the local entry, so the client reports offline mode.
        Assert.True(client.IsOfflineMode);
    }

    [Fact]
    public async Task OfflineSignInRefusesAnotherUserNameWithTheOwnersPassword()
    {
        var (client, _) = await ConnectAsync(_ => Json(Owner));
        await client.LoginAsync("olga", "owner-pw", true, CancellationToken.None);
        client.Logout();
        online = false;

        // The right password does not unlock the cached entry for a different user name: the
        // network error comes through and the client stays signed out.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.LoginAsync("mallory", "owner-pw", CancellationToken.None));
        Assert.False(client.IsAuthenticated);
    }

    [Fact]
    public async Task AfterAPasswordChangeOnlyTheNewPasswordSignsInOffline()
    {
        var (client, store) = await ConnectAsync(_ => Json(Owner));
        await client.LoginAsync("olga", "owner-pw", CancellationToken.None);
        // The client is still online here, so the server accepts the change.
        var changed = await client.ChangePasswordAsync("owner-pw", "owner-pw-2", CancellationToken.None);
        // As the password update does after the server took the change.
        await store.CacheLoginAsync("https://shop.example/", "olga", "owner-pw-2", false, changed, CancellationToken.None);
        client.Logout();
        online = false;

        // The old password now fails offline with the network error, and the new one signs in.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.LoginAsync("olga", "owner-pw", CancellationToken.None));
        Assert.True((await client.LoginAsync("olga", "owner-pw-2", CancellationToken.None)).Success);
    }

    [Fact]
    public async Task ARefusedPinSwitchKeepsTheSignedInAccountForTheNextTokenRenewal()
    {
        var switched = false;
        var renewals = 0;
        var (client, _) = await ConnectAsync(request =>
        {
            // The handler tells actions apart by the start of the query string.
            var action = request.RequestUri!.Query;
            if (action.StartsWith("?action=switch_user_pin", StringComparison.Ordinal))
            {
                switched = true;
                return Json("""{"ok":true,"data":{"success":false,"message":"PIN not recognised."}}""");
            }
            if (action.StartsWith("?action=login", StringComparison.Ordinal))
            {
                renewals += switched ? 1 : 0;
                return Json(Owner);
            }
            // After the refused switch, every other request is refused as expired until a login
            // has happened, which forces the client to renew its token.
            return switched && renewals == 0
                ? Json("""{"ok":false,"error":"Session expired."}""", HttpStatusCode.Unauthorized)
                : Json("""{"ok":true,"data":[]}""");
        });
        await client.LoginAsync("olga", "owner-pw", CancellationToken.None);

        var result = await client.SwitchUserByPinAsync("9999", CancellationToken.None);
        // This call hits the refusal and must sign in again with the account that held the session
        // before the switch.
        await client.GetOpenOrdersAsync(CancellationToken.None);

        Assert.False(result.Success);
        // Exactly one renewal after the switch shows that the refused PIN left the signed-in
        // account's credentials in place and that the retry did not loop.
        Assert.Equal(1, renewals);
    }
}
