/*
 * Runs the real TechApiClient and a real LocalSecureStore in a fresh temp folder against an
 * in-process HttpMessageHandler. The handler throws while down is set; otherwise it records every
 * request body by action and answers with canned JSON. Each fact signs in, sets down around the
 * calls it wants to fail, then replays the pending sync once or twice. It then reads the recorded
 * posts to see what was sent and how often, and reads the store to see which server ids came back.
 * Dispose clears the SQLite pools before deleting the folder, so each test leaves nothing behind.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MelreVo.Tests;

/// <summary>
/// TechApiClient with a real LocalSecureStore against a back office that is down, then up: what
/// the workstation keeps while it is down, and what the next sync sends.
/// </summary>
public sealed class OfflineClientTests : IDisposable
{
    /// <summary>
    /// A store scope for business 11 and location 22, the ids the handler's login answer returns;
    /// tests use it to read local records back.
    /// </summary>
    private static readonly VehicleCreationIntentScope Scope = new("https://shop.example", 11, 22);
    /// <summary>
    /// A new folder for each test instance, so stores never share files.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "melrevo-offline-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The action and parsed body of every request that has content; it is cleared after sign-in,
    /// so tests see only later traffic.
    /// </summary>
    private readonly List<(string Action, JsonElement Body)> posts = [];
    /// <summary>
    /// While true, every request throws HttpRequestException, which is how the client sees the back
    /// office as unreachable.
    /// </summary>
    private bool down;

    public void Dispose()
    {
        // Pooled SQLite connections can keep the store's files open, so the pools are cleared
        // before the folder is deleted.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
    }

    private sealed class BackOffice(OfflineClientTests test) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (test.down)
            {
                throw new HttpRequestException("The server is down.");
            }

            // The action name is the query with its first eight characters skipped, cut at the
            // first '&'.
            var action = request.RequestUri!.Query[8..].Split('&')[0];
            if (request.Content is not null)
            {
                test.posts.Add((action, JsonDocument.Parse(await request.Content.ReadAsStringAsync(cancellationToken)).RootElement));
            }

            // Saving an oil pricing rule is always refused, with a 422 and ok:false, so a rule
            // saved offline fails when it is replayed.
            if (action == "save_oil_pricing_rule")
            {
                return new HttpResponseMessage(HttpStatusCode.UnprocessableEntity) { Content = new StringContent("""{"ok":false,"error":"Below the floor price."}""", Encoding.UTF8, "application/json") };
            }

            var data = action switch
            {
                "login" => """{"success":true,"token":"T-1","displayName":"Ana","role":"tech","businessName":"B","locationName":"L","message":"","userId":7,"businessId":11,"locationId":22}""",
                "record_cash" => """{"ok":true,"message":"","transactionId":55}""",
                "local_shift_event" => """{"saved":true,"projected":true,"serverShiftId":9}""",
                "close_order" => """{"ok":true,"message":"","total":30}""",
                "update_item" => """{"orderId":42,"orderNumber":"A-42","total":20}""",
                "attach_order_context" => """{"orderId":42,"orderNumber":"A-42","total":20}""",
                "update_vehicle_plate" => """{"id":7,"displayName":"2018 Honda Civic","plate":"NEW123","vin":"","customerName":"Bo"}""",
                "admin_oil_pricing_settings" => """{"locationId":22,"locationName":"L","targets":[],"oilTypes":[],"viscosities":[],"rules":[]}""",
                "oil_products" => """[{"id":"oil-1","name":"Mobil Synthetic 5W-30","detail":"","meta":"","price":40,"inStock":true,"fitmentVerified":true,"brand":"Mobil","oilType":"Synthetic","viscosity":"5W-30"}]""",
                "vehicle_service_snapshot" => """{"vehicleId":7,"generatedAt":"","sections":[{"action":"vehicle_specs&vehicle_id=7","data":{"vehicle":"2018 Honda Civic","plate":"ABC123"}}]}""",
                _ => "{}"
            };
            // Every other action gets its canned data in an ok envelope, and an unlisted action
            // gets an empty object.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"ok":true,"data":""" + data + "}", Encoding.UTF8, "application/json") };
        }
    }

    private async Task<(TechApiClient Client, LocalSecureStore Store)> SignInAsync()
    {
        // The store is protected by a random 32-byte key and must be initialized before the client
        // uses it.
        var store = new LocalSecureStore(folder, new StandInWorkspaceKeyProtector(RandomNumberGenerator.GetBytes(32)));
        await store.InitializeAsync(CancellationToken.None);
        // Only the base address and the API path are filled in; the remaining settings are left
        // empty or false.
        var settings = new AppSettings("https://shop.example/", "api/native-tech.php", "", false, "Front", "Shop", "", "", "", "", "", "", "", "");
        var client = new TechApiClient(new HttpClient(new BackOffice(this)), settings, store);
        Assert.True((await client.LoginAsync("ana", "secret", CancellationToken.None)).Success);
        // The login post is dropped so that Sent reports only what each test itself causes.
        posts.Clear();
        return (client, store);
    }

    /// <summary>Signed in, with a $9/qt price for the listed oil saved while the back office was down.</summary>
    private async Task<TechApiClient> SaveOilPriceWhileDownAsync()
    {
        var (client, _) = await SignInAsync();
        // The oil pricing settings are loaded while the back office is up; the rule is then saved
        // while it is down, so it is kept only locally.
        await client.GetOilPricingAdminAsync(CancellationToken.None);
        down = true;
        await client.SaveOilPricingRuleAsync(0, "Mobil", "Mobil", "Synthetic", "5W-30", "per_quart", 9m, 0m, 0m, 0m, true, true, CancellationToken.None);
        down = false;
        return client;
    }

    /// <summary>
    /// It asserts that exactly one oil matches 5W-30 for 5 quarts and returns that oil's price.
    /// </summary>
    private static async Task<decimal> OilPriceAsync(TechApiClient client) =>
        Assert.Single(await client.GetOilProductsAsync("5W-30", 5m, CancellationToken.None)).Price;

    private IEnumerable<JsonElement> Sent(string action) => posts.Where(post => post.Action == action).Select(post => post.Body);

    /// <summary>
    /// A copy of server order 42 used as the base of a local shadow order, with one untaxed 30.00
    /// oil change line whose id 9 is the item changed in the queued-change tests.
    /// </summary>
    private static OfflineOrderShadowRequest ServerOrder42() => new(
        42, "A-42", "quick", null, 5, null, "Quick Sale", "Bo", false, "", "", null, "", "", 0m, "", "", "after_tax", "", 0m, false, 0m,
        [new OfflineOrderShadowLine("wpf-add-item-0123456789abcdef", 9, "Oil change", "oil_change", 1m, 30m, false, false, false, "", "", null, null, null, null, "", false, "", "", "", "")]);

    [Fact]
    public async Task PayInSavedOfflineIsSentOnTheNextSyncAndKeepsTheServerId()
    {
        var (client, store) = await SignInAsync();
        down = true;

        // Recording cash while down still returns a result with an OperationKey, kept for the next
        // sync.
        var saved = await client.RecordCashAsync("pay_in", 20m, "float", "R-1", "Till", CancellationToken.None);
        down = false;
        await client.ReplayPendingSyncAsync(CancellationToken.None);
        // The second replay must send nothing, or the Single below fails.
        await client.ReplayPendingSyncAsync(CancellationToken.None);

        var sent = Assert.Single(Sent("record_cash"));
        // The request carries the local operation key as clientRequestKey.
        Assert.Equal(saved.OperationKey, sent.GetProperty("clientRequestKey").GetString());
        Assert.Equal(20m, sent.GetProperty("amount").GetDecimal());
        // The transaction id 55 from the server's answer is written onto the stored local
        // adjustment.
        Assert.Equal(55, Assert.Single(await store.LoadEodAdjustmentsAsync(Scope, CancellationToken.None)).ServerId);
    }

    [Fact]
    public async Task ShiftOpenedAndClosedOfflineIsSentOnceAndKeepsTheServerShift()
    {
        var (client, store) = await SignInAsync();
        down = true;

        await client.OpenStoreShiftAsync(100m, CancellationToken.None);
        await client.CloseStoreShiftAsync(150m, CancellationToken.None);
        down = false;
        await client.ReplayPendingSyncAsync(CancellationToken.None);
        await client.ReplayPendingSyncAsync(CancellationToken.None);

        // The shift opened and closed offline reaches the server as one event, with its status
        // already closed.
        Assert.True(Assert.Single(Sent("local_shift_event")).GetProperty("status").GetProperty("isClosed").GetBoolean());
        var shift = await store.GetLocalStoreShiftAsync(Scope, CancellationToken.None);
        // The server shift id 9 from the answer is recorded against the local shift's key.
        Assert.Equal(9, await store.GetProjectedLocalShiftServerIdAsync(Scope, shift!.LocalKey, CancellationToken.None));
    }

    [Fact]
    public async Task ItemChangeThatCannotReachTheServerIsQueuedAndReplayed()
    {
        var (client, _) = await SignInAsync();
        down = true;

        // The change still throws, but by default it is queued for replay.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.UpdateItemAsync(42, 9, 2m, 10m, true, CancellationToken.None));
        // With queueOnConnectivityFailure set to false, the change is not kept, so only the
        // quantity 2 change is ever sent.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.UpdateItemAsync(42, 9, 3m, 10m, true, CancellationToken.None, queueOnConnectivityFailure: false));
        down = false;
        await client.ReplayPendingSyncAsync(CancellationToken.None);
        await client.ReplayPendingSyncAsync(CancellationToken.None);

        var sent = Assert.Single(Sent("update_item"));
        Assert.Equal(42, sent.GetProperty("orderId").GetInt32());
        Assert.Equal(2m, sent.GetProperty("quantity").GetDecimal());
    }

    [Fact]
    public async Task QueuedItemChangeThatTheHandedOffCopyShowsIsSettledNotSentAgain()
    {
        var (client, store) = await SignInAsync();
        down = true;

        await Assert.ThrowsAsync<HttpRequestException>(() => client.UpdateItemAsync(42, 9, 1m, 30m, false, CancellationToken.None));
        // The watermark is taken after the queued change. Stored on the shadow snapshot, it marks
        // that change as already in the copy.
        var watermark = await client.CaptureOrderOutboxWatermarkAsync(CancellationToken.None);
        var local = await client.CreateOfflineShadowOrderAsync(ServerOrder42() with { SnapshotOutboxWatermark = watermark }, CancellationToken.None);
        // Marking proven commands captured settles that one queued change, so the replay sends no
        // update_item.
        var settled = await store.MarkProvenShadowCommandsCapturedAsync(new ServerProfile(), local, CancellationToken.None);
        down = false;
        await client.ReplayPendingSyncAsync(CancellationToken.None);

        Assert.Equal(1, settled);
        Assert.Empty(Sent("update_item"));
    }

    [Fact]
    public async Task LocalOrderClosedOfflineIsClosedOnTheServerWithItsPaymentLines()
    {
        var (client, _) = await SignInAsync();
        down = true;
        var local = await client.CreateOfflineShadowOrderAsync(ServerOrder42(), CancellationToken.None);

        // The close succeeds locally against the local order id.
        var closed = await client.CloseOrderAsync(local.LocalOrderId, [new PaymentLineRequest(1, "Cash", "cash", 30m, "")], 0m, 30m, new OrderStaffAssignment(3, "Ana", 8, "Bo"), CancellationToken.None);
        down = false;
        // The replay sends close_order with the server order id 42, the payment lines and cashier
        // id 3 from the staff assignment, leaving no orders pending.
        await client.ReplayPendingSyncAsync(CancellationToken.None);

        Assert.True(closed.Ok);
        var sent = Assert.Single(Sent("close_order"));
        Assert.Equal(42, sent.GetProperty("orderId").GetInt32());
        Assert.Equal(30m, sent.GetProperty("payments")[0].GetProperty("amount").GetDecimal());
        Assert.Equal(3, sent.GetProperty("cashierUserId").GetInt32());
        Assert.Equal(0, (await client.GetPendingSyncSummaryAsync(CancellationToken.None)).PendingOrders);
    }

    [Fact]
    public async Task VehicleAddedToALocalOrderOfflineComesBackWithTheOrder()
    {
        var (client, _) = await SignInAsync();
        down = true;
        var local = await client.CreateOfflineShadowOrderAsync(ServerOrder42(), CancellationToken.None);

        var saved = await client.SaveOfflineVehicleForOrderAsync(local.LocalOrderId, new VehicleSummary(0, "2018 Honda Civic", "ABC123", "", "Bo", 41000, CustomerId: 5), CancellationToken.None);
        var restored = await client.GetOfflineOrderVehicleAsync(local.LocalOrderId, CancellationToken.None);

        // A vehicle saved offline gets a negative id and is found again through the local order.
        Assert.True(saved.Id < 0);
        Assert.Equal(saved.Id, restored.Id);
        Assert.Equal("ABC123", restored.Plate);
    }

    [Fact]
    public async Task OrderContextAndPlateChangedWhileDownAreKeptAndSentWhenUp()
    {
        var (client, _) = await SignInAsync();
        down = true;

        var context = await client.AttachOrderContextAsync(42, 5, 7, CancellationToken.None);
        // Both calls answer while down: the context echoes order 42, and the plate comes back
        // uppercased as "NEW123".
        var vehicle = await client.UpdateVehiclePlateAsync(new VehicleSummary(7, "2018 Honda Civic", "ABC123", "", "Bo", null), "new123", "mi", CancellationToken.None);
        down = false;
        await client.ReplayPendingSyncAsync(CancellationToken.None);
        // Each change is sent exactly once across the two replays.
        await client.ReplayPendingSyncAsync(CancellationToken.None);

        Assert.Equal(42, context.OrderId);
        Assert.Equal("NEW123", vehicle.Plate);
        Assert.Equal(7, Assert.Single(Sent("attach_order_context")).GetProperty("vehicleId").GetInt32());
        Assert.Equal("NEW123", Assert.Single(Sent("update_vehicle_plate")).GetProperty("plate").GetString());
    }

    [Fact]
    public async Task WarmedServiceSnapshotAnswersTheVehicleSpecsWhileDown()
    {
        var (client, _) = await SignInAsync();

        // Warming the snapshot while up stores its sections locally, so vehicle specs can be
        // answered from that cache once the back office is down.
        await client.WarmVehicleServiceSnapshotAsync(7, CancellationToken.None);
        down = true;
        var specs = await client.GetVehicleSpecsAsync(7, CancellationToken.None);

        Assert.True(specs.FromLocalResponseCache);
        Assert.Equal("2018 Honda Civic", specs.Vehicle);
    }

    [Fact]
    public async Task AFleetAccountsOilListKeepsTheServersPriceOverTheLocalOilPrice()
    {
        var client = await SaveOilPriceWhileDownAsync();

        var shopPrice = await OilPriceAsync(client);
        // After this call, the oil list follows pricing for fleet account 3.
        client.SetPricingFleetAccount(3);

        Assert.Equal(9m, shopPrice);
        // The shop list shows the local 9 price, while the fleet list keeps the server's 40.
        Assert.Equal(40m, await OilPriceAsync(client));
    }

    [Fact]
    public async Task AnOilPriceSavedWhileDownThatTheServerRefusesIsNoLongerSold()
    {
        var client = await SaveOilPriceWhileDownAsync();

        // The replay sends the 9 per-quart rule and the server refuses it.
        await client.ReplayPendingSyncAsync(CancellationToken.None);

        Assert.Equal(9m, Assert.Single(Sent("save_oil_pricing_rule")).GetProperty("perQuartPrice").GetDecimal());
        // After the refusal, the local price is dropped and the server's 40 is shown again.
        Assert.Equal(40m, await OilPriceAsync(client));
    }

    [Fact]
    public async Task WithNoSavedSearchTheLedgerIsToldToAskTheServer()
    {
        var (client, _) = await SignInAsync();

        // A null result tells the caller nothing is cached, so it must ask the server.
        Assert.Null(await client.TryGetCachedSearchOrdersAsync("closed_today", "", "today", 1, 20, CancellationToken.None));
    }
}
