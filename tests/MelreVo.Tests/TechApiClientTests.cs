/*
 * Every call goes to one endpoint with the action in the query string, and each answer wraps its
 * data in an ok envelope. What the caller sees depends on how the client reads ok false, each HTTP
 * status and an unreachable server, and these tests pin each of those cases. Tests that pass a
 * LocalSecureStore also cover cached answers and the cache version check.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Xunit;

namespace MelreVo.Tests;

/// <summary>
/// TechApiClient against a handler that answers each request as the back office would; the tests
/// check what the client sent and what it made of the answer.
/// </summary>
public sealed class TechApiClientTests
{
    /// <summary>
    /// The base address and api path from the settings in Connect, joined; every expected URL
    /// starts with it.
    /// </summary>
    private const string Endpoint = "https://shop.example/api/native-tech.php";

    private sealed class FakeBackOffice(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<(HttpMethod Method, string Url, string Body, string? Auth)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A request with no content logs an empty body, so body checks parse only requests
            // that sent one.
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            // The absolute URI keeps the query string, so URL checks cover the action and every
            // parameter in order.
            Requests.Add((request.Method, request.RequestUri!.AbsoluteUri, body, request.Headers.Authorization?.ToString()));
            return answer(request);
        }
    }

    private static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// The store is optional; tests that pass one exercise the client's local copies.
    /// </summary>
    private static (TechApiClient Client, FakeBackOffice Server) Connect(Func<HttpRequestMessage, HttpResponseMessage> answer, LocalSecureStore? store = null)
    {
        var server = new FakeBackOffice(answer);
        var settings = new AppSettings("https://shop.example/", "api/native-tech.php", "", false, "Front", "Shop", "", "", "", "", "", "", "", "");
        return (new TechApiClient(new HttpClient(server), settings, store), server);
    }

    private static JsonElement Body(string body) => JsonDocument.Parse(body).RootElement;

    /// <summary>
    /// An ordinal prefix check on the query, the same way the other test files recognise actions.
    /// </summary>
    private static bool Is(HttpRequestMessage request, string action) =>
        request.RequestUri!.Query.StartsWith("?action=" + action, StringComparison.Ordinal);

    /// <summary>
    /// The successful sign-in answer, whose token T-1 is expected back as a Bearer header.
    /// </summary>
    private const string SignedIn = """{"ok":true,"data":{"success":true,"token":"T-1","displayName":"Ana","role":"tech","businessName":"B","locationName":"L","message":"","userId":7}}""";

    [Fact]
    public async Task SignInKeepsTheTokenAndRenewsItOnceTheServerRefusesIt()
    {
        // logins makes the second sign-in return T-2, and refused makes exactly one non-login
        // request fail with 401.
        var logins = 0;
        var refused = false;
        var (client, server) = Connect(request =>
        {
            if (Is(request, "login"))
            {
                return Json(++logins == 1 ? SignedIn : SignedIn.Replace("T-1", "T-2"));
            }

            if (!refused)
            {
                refused = true;
                return Json("""{"ok":false,"error":"Session expired."}""", HttpStatusCode.Unauthorized);
            }

            return Json("""{"ok":true,"data":[]}""");
        });

        // The padded user name is expected to be sent trimmed.
        var result = await client.LoginAsync(" ana ", "secret", CancellationToken.None);
        await client.GetOpenOrdersAsync(CancellationToken.None);

        Assert.True(result.Success);
        Assert.True(client.IsAuthenticated);
        // Expected sequence: login, then open orders with T-1, which is refused, then a fresh
        // login, then the retried open orders carrying T-2.
        Assert.Equal(Endpoint + "?action=login", server.Requests[0].Url);
        Assert.Equal("ana", Body(server.Requests[0].Body).GetProperty("username").GetString());
        Assert.Equal("Bearer T-1", server.Requests[1].Auth);
        Assert.Equal(Endpoint + "?action=login", server.Requests[2].Url);
        Assert.Equal(Endpoint + "?action=open_orders", server.Requests[3].Url);
        Assert.Equal("Bearer T-2", server.Requests[3].Auth);
    }

    [Fact]
    public async Task ARefusedSignInComesBackAsAFailedResult()
    {
        // ok false with status 200 is a refused sign-in: the error text becomes the result message
        // and no exception is thrown.
        var (client, _) = Connect(_ => Json("""{"ok":false,"error":"Wrong password."}"""));

        var result = await client.LoginAsync("ana", "nope", CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal("Wrong password.", result.Message);
        Assert.False(client.IsAuthenticated);
    }

    [Fact]
    public async Task AnOrderLineIsAddedAndTheOrderItemsAreRead()
    {
        // POST requests get the add-item answer, and everything else gets the item list.
        var (client, server) = Connect(request => request.Method == HttpMethod.Post
            ? Json("""{"ok":true,"data":{"orderId":42,"orderNumber":"A-42","total":31.5,"itemId":9}}""")
            : Json("""{"ok":true,"data":[{"name":"Oil change","quantity":1,"unitPrice":31.5}]}"""));

        // listKey is passed by name and must reach the request body unchanged.
        var added = await client.AddItemAsync(42, "Oil change", 1m, 31.5m, true, "oil_change", false, true, CancellationToken.None, listKey: "row-1");
        var items = await client.GetOrderItemsAsync(42, CancellationToken.None);

        var sent = Body(server.Requests[0].Body);
        Assert.Equal(Endpoint + "?action=add_item", server.Requests[0].Url);
        Assert.Equal(42, sent.GetProperty("orderId").GetInt32());
        Assert.Equal(31.5m, sent.GetProperty("price").GetDecimal());
        Assert.Equal("row-1", sent.GetProperty("listKey").GetString());
        Assert.Equal(42, added.OrderId);
        Assert.Equal(9, added.ItemId);
        // Order items are read with the order id in the query string.
        Assert.Equal(Endpoint + "?action=order_items&order_id=42", server.Requests[1].Url);
        Assert.Equal("Oil change", Assert.Single(items).Name);
    }

    [Fact]
    public async Task AVehicleSearchSendsTheLookupAndReadsTheVehicles()
    {
        var (client, server) = Connect(_ => Json("""{"ok":true,"data":{"items":[{"id":5,"plate":"ABC123","plateState":"MI"}]}}"""));

        // The expected URL shows the lookup URL-encoded, with the space as %20, and the defaults
        // sent explicitly: resolve_plate=0, saved_only=0, include_open_order_status=1 and
        // allow_history=0, with the fleet account id in between.
        var vehicles = await client.SearchVehiclesAsync("abc 123", "MI", CancellationToken.None, fleetAccountId: 3);

        Assert.Equal(
            Endpoint + "?action=vehicle_search&lookup=abc%20123&state=MI&resolve_plate=0&fleet_account_id=3&saved_only=0&include_open_order_status=1&allow_history=0",
            server.Requests.Single().Url);
        Assert.Equal("ABC123", Assert.Single(vehicles).Plate);
    }

    [Fact]
    public async Task ADeclinedCloseIsReturnedAsTheServersPaymentResult()
    {
        // The outer ok is true, so the request itself succeeded; the inner ok false is the
        // declined payment, which comes back as a result rather than an exception.
        var (client, server) = Connect(_ => Json("""{"ok":true,"data":{"ok":false,"message":"Card declined.","total":39.5}}"""));
        PaymentLineRequest[] payments = [new PaymentLineRequest(2, "Visa", "card", 39.5m, "AUTH-1", TerminalId: 4)];

        // The staff assignment is expected in the body as cashierUserId 3 and pitUserId 8.
        var result = await client.CloseOrderAsync(42, payments, 0m, 39.5m, new OrderStaffAssignment(3, "Ana", 8, "Bo"), CancellationToken.None);

        var sent = Body(server.Requests.Single().Body);
        Assert.Equal(Endpoint + "?action=close_order", server.Requests.Single().Url);
        Assert.Equal(39.5m, sent.GetProperty("payments")[0].GetProperty("amount").GetDecimal());
        Assert.Equal(3, sent.GetProperty("cashierUserId").GetInt32());
        Assert.Equal(8, sent.GetProperty("pitUserId").GetInt32());
        Assert.False(result.Ok);
        Assert.Equal("Card declined.", result.Message);
    }

    [Fact]
    public async Task AReportAsksForTheChosenRangeAndDates()
    {
        var (client, server) = Connect(_ => Json("""{"ok":true,"data":{}}"""));

        // Both dates are sent as year-month-day with no time part.
        await client.GetDailyStatisticsAsync(CancellationToken.None, "custom", new DateTime(2024, 1, 2), new DateTime(2024, 1, 3));

        Assert.Equal(Endpoint + "?action=daily_statistics&range=custom&from=2024-01-02&to=2024-01-03", server.Requests.Single().Url);
    }

    [Fact]
    public async Task ASyncReplayDrainsTheServersInventoryOutbox()
    {
        var (client, server) = Connect(_ => Json("""{"ok":true,"data":{"attempted":3,"applied":2,"failed":1}}"""));

        // The replay asks for at most 40 entries. The message is built from the applied and failed
        // counts: 2 applied and 1 failed give "Synced 2; 1 still pending."
        var result = await client.ReplayPendingSyncAsync(CancellationToken.None);

        Assert.Equal(Endpoint + "?action=process_inventory_outbox", server.Requests.Single().Url);
        Assert.Equal(40, Body(server.Requests.Single().Body).GetProperty("limit").GetInt32());
        Assert.Equal(new SyncReplayResult(3, 2, 1, "Synced 2; 1 still pending."), result);
    }

    /// <summary>
    /// The code item_operation_rejected gives its own exception even with status 200. A 422 about
    /// the terminal gives TerminalAssignmentChangedException, and a 409 with
    /// plate_reassignment_required gives the plate exception. ok false with no code gives
    /// InvalidOperationException, and a 500 with a non-JSON body gives HttpRequestException.
    /// </summary>
    [Theory]
    [InlineData(200, """{"ok":false,"error":"The line changed.","code":"item_operation_rejected"}""", nameof(ItemOperationRejectedException))]
    [InlineData(422, """{"error":"The selected payment terminal is not assigned to this store."}""", nameof(TerminalAssignmentChangedException))]
    [InlineData(409, """{"error":"Plate in use.","code":"plate_reassignment_required","conflictingVehicleIds":[7]}""", nameof(VehiclePlateReassignmentRequiredException))]
    [InlineData(200, """{"ok":false,"error":"The order is closed."}""", nameof(InvalidOperationException))]
    [InlineData(500, "Internal failure", nameof(HttpRequestException))]
    public async Task ARefusalSurfacesAsItsOwnException(int status, string answer, string expected)
    {
        var (client, _) = Connect(_ => Json(answer, (HttpStatusCode)status));

        // ThrowsAnyAsync also accepts derived types, so the exact type name is compared afterward.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => client.DeleteItemAsync(42, 9, CancellationToken.None));

        Assert.Equal(expected, error.GetType().Name);
    }

    [Fact]
    public async Task AChangedCacheVersionDropsTheStoresCachedAnswers()
    {
        var store = new LocalSecureStore(Path.Combine(Path.GetTempPath(), "techapi-" + Guid.NewGuid().ToString("N")), new StandInWorkspaceKeyProtector(new byte[32]));
        await store.InitializeAsync(CancellationToken.None);
        var online = true;
        // cache_versions reports a products version of "2", which differs from what the store held
        // before, so the forced refresh must drop the cached product answers.
        var (client, _) = Connect(request => !online
            ? throw new HttpRequestException("No route to host.")
            : Json(Is(request, "cache_versions") ? """{"ok":true,"data":{"versions":{"products":"2"}}}""" : """{"ok":true,"data":[{"id":"oil-1","name":"5W-30"}]}"""), store);

        // This online call fills the store's copy of the product list.
        await client.GetOilProductsAsync("5W-30", null, CancellationToken.None);
        await client.RefreshCacheVersionsAsync(CancellationToken.None, force: true);
        online = false;

        // With that copy dropped, the offline call has nothing to fall back on and the network
        // error reaches the caller.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetOilProductsAsync("5W-30", null, CancellationToken.None));
    }

    [Fact]
    public async Task AnUnreachableServerIsAnsweredFromTheLocalCopy()
    {
        var folder = Path.Combine(Path.GetTempPath(), "techapi-" + Guid.NewGuid().ToString("N"));
        var store = new LocalSecureStore(folder, new StandInWorkspaceKeyProtector(new byte[32]));
        await store.InitializeAsync(CancellationToken.None);
        var online = true;
        var (client, _) = Connect(_ => online
            ? Json("""{"ok":true,"data":[{"id":5,"orderNumber":"A-5"}]}""")
            : throw new HttpRequestException("No route to host."), store);

        // The online call leaves a copy in the store, and the offline call that follows returns
        // that copy instead of throwing.
        await client.GetOpenOrdersAsync(CancellationToken.None);
        online = false;
        var orders = await client.GetOpenOrdersAsync(CancellationToken.None);

        Assert.Equal("A-5", Assert.Single(orders).OrderNumber);
    }
}
