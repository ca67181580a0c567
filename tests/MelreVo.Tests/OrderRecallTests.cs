/*
 * Drives TechApiClient against an in-memory HttpMessageHandler and a LocalSecureStore in a
 * temporary folder, so one recall collection can be checked both on the wire and in the store. The
 * handler records each request's query. It answers the login action with a signed-in payload and
 * every other action with a committed recall session. After login, a first collection for session
 * 41 is awaited, and only then is a second one started with a different request key.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MelreVo.Tests;

/// <summary>
/// Settling an authorized recall: the money moved is staged in the workstation's end-of-day
/// ledger before it is sent, and a session takes one settlement only.
/// </summary>
public sealed class OrderRecallTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance gives every run its own store folder, which Dispose removes
    /// afterwards.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "melrevo-recall-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, and the recursive delete
        // below would then fail.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
    }

    private sealed class BackOffice(Func<HttpRequestMessage, string> answer) : HttpMessageHandler
    {
        public List<string> Actions { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only the query is kept, because the action name travels there, as in
            // "?action=login".
            Actions.Add(request.RequestUri!.Query);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer(request), Encoding.UTF8, "application/json") });
        }
    }

    private const string SignedIn = """{"ok":true,"data":{"success":true,"token":"T-1","displayName":"Ana","role":"manager","businessName":"B","locationName":"L","message":"","userId":7,"businessId":11,"locationId":22}}""";
    private const string Committed = """{"ok":true,"data":{"sessionId":41,"sourceOrderId":9,"orderNumber":"A-9","status":"committed","version":3,"originalTotal":100,"originalNetPaid":100,"revisedSubtotal":106,"revisedTax":6.5,"revisedTotal":112.5,"balanceDelta":12.5,"settlementDirection":"collect","reason":"Wrong oil","items":[],"message":"Collected."}}""";

    [Fact]
    public async Task ACollectionIsStagedAndASecondSettlementOfTheSessionIsRefusedBeforeItIsSent()
    {
        var store = new LocalSecureStore(folder, new StandInWorkspaceKeyProtector(RandomNumberGenerator.GetBytes(32)));
        await store.InitializeAsync(CancellationToken.None);
        // Any query that does not start with the login action, the collect call included, gets the
        // committed session.
        var server = new BackOffice(request => request.RequestUri!.Query.StartsWith("?action=login", StringComparison.Ordinal) ? SignedIn : Committed);
        var settings = new AppSettings("https://shop.example/", "api/native-tech.php", "", false, "Front", "Shop", "", "", "", "", "", "", "", "");
        var client = new TechApiClient(new HttpClient(server), settings, store);
        await client.LoginAsync("ana", "secret", CancellationToken.None);

        var session = await client.CollectOrderRecallAsync(41, 12.5m, 1, "Cash", "cash", "Order Recall 41", "1234", "wpf-recall-collect-a", CancellationToken.None);
        // Left unawaited here so its failure can be asserted below. It uses the same session but a
        // new request key, yet it must still be refused.
        var second = client.CollectOrderRecallAsync(41, 12.5m, 1, "Cash", "cash", "Order Recall 41", "1234", "wpf-recall-collect-b", CancellationToken.None);

        Assert.Equal("committed", session.Status);
        await Assert.ThrowsAsync<InvalidOperationException>(() => second);
        // Exactly one collect request reached the handler, so the second settlement was refused
        // before anything was sent.
        Assert.Single(server.Actions, action => action.StartsWith("?action=order_recall_collect", StringComparison.Ordinal));
        // The adjustment is read back under the base URL without its trailing slash, and under
        // business 11 and location 22 from the signed-in payload.
        var staged = Assert.Single(await store.LoadEodAdjustmentsAsync(new VehicleCreationIntentScope("https://shop.example", 11, 22), CancellationToken.None));
        // The staged amount is the 12.5 passed to the collection, and the stored session carries
        // the server's committed status.
        Assert.Equal(12.5m, staged.Amount);
        Assert.Equal("committed", staged.RecallSession?.Status);
    }
}
