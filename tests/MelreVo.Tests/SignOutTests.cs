/*
 * Records the Authorization header of every request, then signs in, signs out and makes one more
 * call. It checks that the sign-in token never appears after the first request. The client gets no
 * local store here, so nothing can be answered from a cache.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace MelreVo.Tests;

/// <summary>
/// Sign-out ends the API session, so nothing after it runs as the user who signed out.
/// </summary>
public sealed class SignOutTests
{
    private sealed class BackOffice : HttpMessageHandler
    {
        /// <summary>
        /// One entry per request, in order, with null when no header was sent.
        /// </summary>
        public List<string?> Authorizations { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Authorizations.Add(request.Headers.Authorization?.ToString());
            // Only the login action returns a token; every other action gets an empty list.
            var body = request.RequestUri!.Query.StartsWith("?action=login", StringComparison.Ordinal)
                ? """{"ok":true,"data":{"success":true,"token":"T-1","displayName":"Ana","role":"tech","businessName":"B","locationName":"L","message":"","userId":7}}"""
                : """{"ok":true,"data":[]}""";
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    [Fact]
    public async Task SignOutDropsTheSessionToken()
    {
        var server = new BackOffice();
        var settings = new AppSettings("https://shop.example/", "api/native-tech.php", "", false, "Front", "Shop", "", "", "", "", "", "", "", "");
        var client = new TechApiClient(new HttpClient(server), settings, null);
        await client.LoginAsync("ana", "secret", CancellationToken.None);
        Assert.True(client.IsAuthenticated);

        client.Logout();

        Assert.False(client.IsAuthenticated);
        // The test does not care whether the call fails for lack of a session or is sent without a
        // token; it checks only the headers that were sent.
        try
        {
            await client.GetOpenOrdersAsync(CancellationToken.None);
        }
        catch (Exception)
        {
        }
        // The first request is the login itself, sent before any token existed, so it is skipped.
        Assert.DoesNotContain("Bearer T-1", server.Authorizations.Skip(1));
    }
}
