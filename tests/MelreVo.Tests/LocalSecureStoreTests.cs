/*
 * Tests LocalSecureStore against a real SQLite workspace in a temporary folder, with a random
 * 32-byte protector key. xUnit creates a new instance for each test, so each test gets its own
 * folder and key. Tests open the store through OpenAsync. Some also reach the database directly:
 * one checks the stored ciphertext, and SeedOrderAsync writes order rows sealed with the workspace
 * data key. Dispose closes pooled connections before deleting the folder.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelreVo;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MelreVo.Tests;

public sealed class LocalSecureStoreTests : IDisposable
{
    private const string BaseUrl = "https://shop.example.test";
    /// <summary>
    /// The same 11 and 22 are used in the device registrations below. Changing LocationId to 23
    /// gives a second scope whose ledger must stay empty.
    /// </summary>
    private static readonly VehicleCreationIntentScope Scope = new(BaseUrl, 11, 22);

    private readonly string folder = Path.Combine(Path.GetTempPath(), "melrevo-store-" + Guid.NewGuid().ToString("N"));
    private readonly byte[] key = RandomNumberGenerator.GetBytes(32);

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open, which would make the recursive
        // delete fail.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
    }

    private async Task<LocalSecureStore> OpenAsync(byte[]? protectorKey = null)
    {
        var store = new LocalSecureStore(folder, new StandInWorkspaceKeyProtector(protectorKey ?? key));
        await store.InitializeAsync(CancellationToken.None);
        return store;
    }

    // Workspace: open, reopen, key protection

    [Fact]
    public async Task FreshWorkspaceReopensWithItsDataKeptEncrypted()
    {
        // SynchronousProgress records each step inline, so the list is complete once
        // InitializeAsync returns.
        var progress = new List<LocalStoreInitializationProgress>();
        var first = new LocalSecureStore(folder, new StandInWorkspaceKeyProtector(key));
        await first.InitializeAsync(CancellationToken.None, new SynchronousProgress(progress));
        await first.SavePreferenceAsync("printer", "north-bay-42", CancellationToken.None);

        var reopened = await OpenAsync();

        Assert.Equal("north-bay-42", await reopened.LoadPreferenceAsync("printer", CancellationToken.None));
        // Every reported step lies strictly between 0 and 94 percent.
        Assert.True(progress.Count > 0 && progress.All(step => step.Percent is > 0 and < 94));
        // A raw connection reads the stored column to show that the plain value is absent from it.
        await using var connection = new SqliteConnection("Data Source=" + reopened.DatabasePath);
        connection.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT encrypted_value FROM local_preferences WHERE preference_key = 'printer'";
        Assert.DoesNotContain("north-bay", (string)(await command.ExecuteScalarAsync())!);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task WorkspaceThatCannotBeUnlockedRaisesWorkspaceSecurityException(bool keyFileLost)
    {
        var first = await OpenAsync();
        await first.SavePreferenceAsync("printer", "bay 1", CancellationToken.None);
        // Closing the first store's pooled connections allows the key file to be deleted and the
        // database to be reopened cleanly.
        SqliteConnection.ClearAllPools();
        if (keyFileLost)
        {
            File.Delete(Path.Combine(folder, "workspace.key"));
        }

        // In the kept-file case the key file survives but a different protector key cannot unlock
        // it. In the lost-file case the right protector key has no key file to unlock. Both must
        // raise LocalWorkspaceSecurityException.
        var other = new LocalSecureStore(folder, new StandInWorkspaceKeyProtector(keyFileLost ? key : RandomNumberGenerator.GetBytes(32)));

        await Assert.ThrowsAsync<LocalWorkspaceSecurityException>(() => other.InitializeAsync(CancellationToken.None));
    }

    // Offline orders: saved, listed, promoted and synced

    [Fact]
    public async Task ShadowOrderIsSavedListedAndRetiredAfterSync()
    {
        var store = await OpenAsync();
        var request = ShadowRequest(serverOrderId: 900);

        var shadow = await store.CreateOfflineShadowOrderAsync(request, CancellationToken.None);
        // Creating from the same request twice returns the existing shadow with the same local key
        // rather than a second order. Local ids are negative.
        var again = await store.CreateOfflineShadowOrderAsync(request, CancellationToken.None);

        Assert.True(shadow.LocalOrderId < 0);
        Assert.Equal(shadow.LocalOrderKey, again.LocalOrderKey);
        var pending = Assert.Single(await store.LoadPendingOfflineOrdersAsync(CancellationToken.None));
        Assert.Equal(900, pending.OriginServerOrderId);
        Assert.Equal(12.5m, Assert.Single(pending.Items).Price);

        Assert.True(await store.MarkOfflineOrderSyncedAsync(pending, 900, CancellationToken.None));
        // Marking an order synced succeeds once and returns false on repeat. The order then leaves
        // the pending list but stays an open shadow until it is retired.
        Assert.False(await store.MarkOfflineOrderSyncedAsync(pending, 900, CancellationToken.None));
        Assert.Empty(await store.LoadPendingOfflineOrdersAsync(CancellationToken.None));
        Assert.Single(await store.LoadOpenShadowOrdersAsync(CancellationToken.None));
        Assert.True(await store.RetireSyncedOpenShadowAsync(pending, CancellationToken.None));
        Assert.Empty(await store.LoadOpenShadowOrdersAsync(CancellationToken.None));
    }

    [Fact]
    public async Task KeyedOrderIsMappedToOneServerOrderThenPromotedWhenImportedOpen()
    {
        var store = await OpenAsync();
        var order = KeyedOrder(localOrderId: -1);
        await SeedOrderAsync(order);

        Assert.True(await store.RegisterAuthoritativeOrderMappingAsync(order, 501, Scope, CancellationToken.None));
        Assert.True(await store.RegisterAuthoritativeOrderMappingAsync(order, 501, Scope, CancellationToken.None));
        // Repeating the same mapping is accepted. Mapping the order to a different server id is
        // refused, so 502 finds nothing.
        Assert.False(await store.RegisterAuthoritativeOrderMappingAsync(order, 502, Scope, CancellationToken.None));
        Assert.Equal(-1, await store.FindAuthoritativeLocalOrderIdAsync(501, Scope, CancellationToken.None));
        Assert.Null(await store.FindAuthoritativeLocalOrderIdAsync(502, Scope, CancellationToken.None));

        Assert.True(await store.MarkOfflineOrderSyncedAsync(order, 501, CancellationToken.None));
        var imported = order with { OriginServerOrderId = 501, ShadowContextTouched = true };
        // A copy whose discount differs is refused. The unchanged imported copy is promoted and
        // keeps OriginServerOrderId 501.
        Assert.False(await store.PromoteSyncedImportedOpenOrderAsync(imported with { Discount = 1m }, CancellationToken.None));
        Assert.True(await store.PromoteSyncedImportedOpenOrderAsync(imported, CancellationToken.None));
        Assert.Equal(501, Assert.Single(await store.LoadOpenShadowOrdersAsync(CancellationToken.None)).OriginServerOrderId);
    }

    [Fact]
    public async Task EditedOilPackageKeepsOneBaseAndOneExtraOilRow()
    {
        var store = await OpenAsync();
        var order = KeyedOrder(localOrderId: -1) with
        {
            Items =
            [
                new OfflineOrderItemPayload(-1, "Synthetic 5W-30", "oil", 5m, 6m, true, false, "base_plus_extra", "", 5m, 30m, 4m, ProductReference: "OIL-5W30"),
                new OfflineOrderItemPayload(-2, "Extra Oil · Synthetic 5W-30", "oil_extra", 1m, 4m, true, false, "extra_quart", "", 5m, 30m, 4m, ProductReference: "OIL-5W30")
            ]
        };
        await SeedOrderAsync(order);

        // A total of 7 against the base quantity of 5 leaves 2 for the extra row. Both rows keep
        // their ids, so none are added.
        await store.UpdateOfflineMetricOilPackageAsync(-1, -1, 7m, 5m, 30m, 4m, true, "", "", "Synthetic", "5W-30", CancellationToken.None);

        var items = Assert.Single(await store.LoadPendingOfflineOrdersAsync(CancellationToken.None)).Items;
        Assert.Equal([(-1, 5m), (-2, 2m)], items.Select(item => (item.LocalItemId, item.Quantity)));
    }

    // Outbox: replay order, failures and conflicts

    [Fact]
    public async Task OutboxReplaysInQueueOrderAndHoldsBackCommandsInConflict()
    {
        var store = await OpenAsync();
        foreach (var name in new[] { "first", "second", "third" })
        {
            // The $$ raw string keeps single braces as literal JSON, and only {{name}} is
            // interpolated.
            await store.EnqueueOutboxCommandAsync("key-" + name, "add_item", "order", "77", $$"""{"orderId":77,"name":"{{name}}"}""", CancellationToken.None);
        }
        var queued = await store.LoadPendingOutboxCommandsAsync(limit: 100, CancellationToken.None);
        Assert.Equal(new[] { "key-first", "key-second", "key-third" }, queued.Select(command => command.IdempotencyKey));
        // A limit of 1 returns the oldest queued command.
        Assert.Equal("key-first", Assert.Single(await store.LoadPendingOutboxCommandsAsync(limit: 1, CancellationToken.None)).IdempotencyKey);

        await store.MarkOutboxCommandSentAsync(queued[0].Id, CancellationToken.None);
        await store.MarkOutboxCommandFailedAsync(queued[1].Id, "Server busy", CancellationToken.None);
        var retry = await store.LoadPendingOutboxCommandsAsync(limit: 100, CancellationToken.None);
        Assert.Equal(new[] { "key-second", "key-third" }, retry.Select(command => command.IdempotencyKey));
        // The sent command is gone. The failed one stays in queue order ahead of third, with a
        // retry count of 1, the error text and its payload.
        Assert.Equal((1, "Server busy", """{"orderId":77,"name":"second"}"""), (retry[0].RetryCount, retry[0].LastError, retry[0].PayloadJson));

        await store.RecordSyncConflictAsync("outbox_command", "key-second", "rejected", "Price changed", retry[0].PayloadJson, 3, CancellationToken.None);
        // An open conflict for key-second holds that command back, so only third is pending.
        Assert.Equal(new[] { "key-third" }, (await store.LoadPendingOutboxCommandsAsync(limit: 100, CancellationToken.None)).Select(command => command.IdempotencyKey));

        var conflict = Assert.Single(await store.LoadSyncConflictsAsync(CancellationToken.None));
        await store.ResolveSyncConflictAsync(conflict.Id, "retry", "Checked", CancellationToken.None);
        // Resolving with retry brings key-second back in its original position. A second resolve
        // of the same conflict throws.
        Assert.Equal(new[] { "key-second", "key-third" }, (await store.LoadPendingOutboxCommandsAsync(limit: 100, CancellationToken.None)).Select(command => command.IdempotencyKey));
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => store.ResolveSyncConflictAsync(conflict.Id, "retry", "", CancellationToken.None));
        Assert.Equal("Sync conflict was not found or was already resolved.", again.Message);
    }

    // Local end of day: cash movements and reversals

    [Fact]
    public async Task CashMovementIsConfirmedOnceAndReversalRetriesReturnTheSavedIntent()
    {
        var store = await OpenAsync();
        // The note " float " is trimmed to "float", as checked below.
        var payIn = await store.SaveLocalCashMovementAsync(Scope, "pay_in", 12.30m, "change", "REF-1", " float ", 5, CancellationToken.None);
        var refund = await store.StageEodReversalAsync(Scope, "refund", 41, null, 8m, "Wrong oil", "refund-41", 5, CancellationToken.None);
        var retried = await store.StageEodReversalAsync(Scope, "refund", 41, null, 8m, "Wrong oil", "refund-41", 5, CancellationToken.None);

        Assert.Equal((refund.LocalKey, refund.OccurredUtc), (retried.LocalKey, retried.OccurredUtc));
        // Staging again with the same key but an amount of 9 instead of 8 is refused, while the
        // identical retry above returned the saved intent.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            store.StageEodReversalAsync(Scope, "refund", 41, null, 9m, "Wrong oil", "refund-41", 5, CancellationToken.None));
        Assert.True(await store.ConfirmLocalCashMovementAsync(Scope, payIn, 900, CancellationToken.None));
        // A movement is confirmed only once, so the second server id 901 is refused and the ledger
        // keeps 900.
        Assert.False(await store.ConfirmLocalCashMovementAsync(Scope, payIn, 901, CancellationToken.None));

        var ledger = await store.LoadEodAdjustmentsAsync(Scope, CancellationToken.None);
        // The staged refund appears as pending_refund with server id 0 and no cash amount. The
        // pay-in carries its 12.30 in both amount columns.
        Assert.Equal(new[] { ("pay_in", 900, 12.30m, 12.30m), ("pending_refund", 0, 8m, 0m) },
            ledger.Select(entry => (entry.Kind, entry.ServerId, entry.Amount, entry.CashAmount)));
        Assert.Equal("float", ledger[0].Note);
        Assert.Empty(await store.LoadEodAdjustmentsAsync(Scope with { LocationId = 23 }, CancellationToken.None));
    }

    /// <summary>
    /// The rows cover a zero amount, three decimal places, just over one million, and a kind that
    /// is not a cash movement. In each case nothing may be saved.
    /// </summary>
    [Theory]
    [InlineData("pay_in", "0")]
    [InlineData("pay_out", "12.345")]
    [InlineData("pay_out", "1000000.01")]
    [InlineData("refund", "10")]
    public async Task CashMovementOutsideTheRulesIsRefused(string kind, string amount)
    {
        var store = await OpenAsync();

        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveLocalCashMovementAsync(
            Scope, kind, decimal.Parse(amount, System.Globalization.CultureInfo.InvariantCulture), "", "", "", 5, CancellationToken.None));
        Assert.Empty(await store.LoadEodAdjustmentsAsync(Scope, CancellationToken.None));
    }

    [Fact]
    public void ClosedCopyWithNoPaymentMethodIsDrawerCashAndItsOpenCopyIsNoLongerOpen()
    {
        var open = KeyedOrder(localOrderId: -1);
        var closed = open with { Status = "closed", UpdatedUtc = open.UpdatedUtc.AddSeconds(1), ClosedAtUtc = open.UpdatedUtc };

        // The closed copy is one second newer, so it replaces the open one. Two wiper blades at
        // 9.5 come to 19.00, plus 6% tax of 1.14, giving 20.14 in the drawer, with no order left
        // open.
        var summary = OfflineReportSummaryReconciler.Reconcile(null, [open, closed], open.UpdatedUtc, businessTimeZone: TimeZoneInfo.Utc);

        Assert.Equal((20.14m, 20.14m, 0), (summary.DrawerCash, summary.ExpectedCashAtClose, summary.OpenOrders));
    }

    [Fact]
    public void RecallCollectionWhosePaymentHasNoTypeStillBuildsTheEndOfDayReport()
    {
        var now = DateTimeOffset.UtcNow;
        // The allocation's type is null, yet the report still builds and puts the 12.5 under a
        // single payment method.
        var collected = new LocalEodAdjustment("recall_collect", 7, 9, 12.5m, 0m, 0m, [new AdjustmentAllocation("Cash", null!, 12.5m)], "", now, "recall-41", "", "41", 5);

        var summary = LocalEodReportPolicy.Build([], now, [collected], businessTimeZone: TimeZoneInfo.Utc);

        Assert.Equal(12.5m, Assert.Single(summary.PaymentMethods!).Total);
    }

    // Offline manager PIN verifiers

    [Theory]
    [InlineData("1234", 4, 7)]
    [InlineData("4321", 4, 0)]
    [InlineData("1234", 3, 0)]
    public async Task OfflineManagerPinMatchesOnlyThisDevicesVerifierOfTheCurrentRegistration(string pin, long snapshotGeneration, int expectedUser)
    {
        var store = await OpenAsync();
        var device = await store.GetOrCreateDeviceIdentityAsync(CancellationToken.None);
        var validUntil = DateTimeOffset.UtcNow.AddDays(7).ToString("O");
        await store.SaveDeviceRegistrationAsync(true, false, 11, 22, "Lakeside Lube", "North", 4, validUntil, CancellationToken.None);
        // The verifier is the Base64 HMAC-SHA256 of the PIN, keyed with this device's secret, so a
        // verifier from another device would not match.
        var verifier = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(device.DeviceSecret), Encoding.UTF8.GetBytes("1234")));
        // The registration above passes 4, so only the snapshot with generation 4 matches. The
        // trailing slash on the snapshot's address still matches the bare BaseUrl used in the
        // lookup.
        await store.ReplaceOfflineManagerPinSnapshotAsync(BaseUrl + "/", "Lakeside Lube", "North",
            new ManagerPinSnapshotResult(true, validUntil, snapshotGeneration, [new OfflineManagerPinVerifier(7, "Mia", verifier)]), CancellationToken.None);

        var manager = await store.TryOfflineSettingsManagerPinAsync("Lakeside Lube", "North", BaseUrl, pin, CancellationToken.None);

        Assert.Equal(expectedUser, manager?.UserId ?? 0);
    }

    // Device registration and lease

    [Theory]
    [InlineData(true, 60, true)]
    [InlineData(true, -1, false)]
    [InlineData(false, 60, false)]
    public async Task DeviceLeaseHoldsOnlyWhileRegisteredAndBeforeItsOfflineValidity(bool registered, int minutesLeft, bool expected)
    {
        var store = await OpenAsync();
        // A fresh store has no lease until a registration is saved.
        Assert.False(await store.HasValidDeviceLeaseAsync(CancellationToken.None));

        // The validity is set minutes from now, and -1 places it just in the past.
        await store.SaveDeviceRegistrationAsync(registered, false, 11, 22, "Lakeside Lube", "North", 1,
            DateTimeOffset.UtcNow.AddMinutes(minutesLeft).ToString("O"), CancellationToken.None);

        Assert.Equal(expected, await store.HasValidDeviceLeaseAsync(CancellationToken.None));
        Assert.False(await store.HasRegistrationExemptionAsync(CancellationToken.None));
    }

    [Fact]
    public async Task NewRegistrationKeepsFirstDeviceSetupPendingUntilCompleted()
    {
        var store = await OpenAsync();
        var validUntil = DateTimeOffset.UtcNow.AddDays(7).ToString("O");
        await store.SaveDeviceRegistrationAsync(true, false, 11, 22, "Lakeside Lube", "North", 1, validUntil, CancellationToken.None);
        Assert.True(await store.IsFirstDeviceSetupPendingAsync(CancellationToken.None));

        await store.CompleteFirstDeviceSetupAsync(CancellationToken.None);
        // A later registration after setup was completed must not reopen the first-device setup.
        await store.SaveDeviceRegistrationAsync(true, false, 11, 22, "Lakeside Lube", "North", 2, validUntil, CancellationToken.None);

        Assert.False(await store.IsFirstDeviceSetupPendingAsync(CancellationToken.None));
    }

    // Saved sign-in

    [Fact]
    public async Task CachedLoginFillsAutomaticSignInForItsAddressAndSignsInOfflineWithTheSameSecret()
    {
        var store = await OpenAsync();
        // The user name " tech1 " is stored trimmed, and the address with a trailing slash matches
        // the bare BaseUrl.
        await store.CacheLoginAsync(BaseUrl + "/", " tech1 ", "pw-123", true, new LoginResult(true, "token", "Tech One", "tech", "Lakeside Lube", "North", "Signed in."), CancellationToken.None);

        Assert.Equal(new SavedLoginCredentials("tech1", "pw-123"), await store.TryGetSavedLoginCredentialsAsync(BaseUrl, CancellationToken.None));
        Assert.Null(await store.TryGetSavedLoginCredentialsAsync("https://other.example.test", CancellationToken.None));
        Assert.Equal("Tech One", (await store.TryLoginOfflineAsync("tech1", "pw-123", CancellationToken.None))?.DisplayName);
        Assert.Null(await store.TryLoginOfflineAsync("tech1", "pw-124", CancellationToken.None));
    }

    // Data gate: a queued wait cancelled while it registers or while the lease is handed off

    [Fact]
    public async Task CancelledGateWaiterResumesOnceAndReleaseDoesNotHang()
    {
        var gate = new LocalDataExecutionGate();
        var resumed = new SemaphoreSlim(0);
        // Each of the 100 rounds holds the gate and queues a second waiter whose token is
        // cancelled on another thread while the gate is released on the pool. This races
        // cancellation against hand-off.
        for (var i = 0; i < 100; i++)
        {
            await gate.WaitAsync(CancellationToken.None);
            using var cancel = new CancellationTokenSource();
            var waiter = gate.WaitAsync(cancel.Token).GetAwaiter();
            var canceller = new Thread(cancel.Cancel);
            canceller.Start();
            waiter.UnsafeOnCompleted(() => resumed.Release());
            // The five-second limit turns a release that hangs into a test failure.
            await Task.Run(gate.Release).WaitAsync(TimeSpan.FromSeconds(5));
            canceller.Join();
            await resumed.WaitAsync();
            // A waiter that won the gate instead of being cancelled must give it back, or the next
            // round's WaitAsync would block.
            try { waiter.GetResult(); gate.Release(); } catch (OperationCanceledException) { }
        }
        // After the pause, a nonzero count would mean some waiter's continuation ran twice.
        await Task.Delay(200);
        Assert.Equal(0, resumed.CurrentCount);
    }

    private static OfflineOrderShadowRequest ShadowRequest(int serverOrderId) => new(
        serverOrderId, "SO-" + serverOrderId, "work_order", 31, 41, 52000, "2019 FORD FOCUS", "DANA REYES", false, "ABC123", "", null, "", "",
        0m, "", "", "after_tax", "", 0m, false, 0.06m,
        [new OfflineOrderShadowLine("line-1", 3001, "Synthetic oil change", "oil", 1m, 12.5m, true, false, false, "", "", null, null, null, null, "", false, "", "", "", "")]);

    private static OfflineOrderPayload KeyedOrder(int localOrderId)
    {
        var now = DateTimeOffset.UtcNow;
        // The random key keeps orders distinct. The single line of two blades at 9.5 with 0.06 tax
        // is the basis of the 20.14 used above.
        return new OfflineOrderPayload(localOrderId, "LOCAL-" + Guid.NewGuid().ToString("N"), "work_order", null, null, null, "L-1", "Quick Sale", "Walk-in", "open", "", "", now, now,
            [new OfflineOrderItemPayload(-1, "Wiper blade", "parts", 2m, 9.5m, true, false)], IsWalkIn: true, TaxRate: 0.06m, MoneyRoundingVersion: 1, RequiresKeyedStart: true);
    }

    /// <summary>Writes an order row as the store keeps it: web JSON sealed with the workspace key.</summary>
    private async Task SeedOrderAsync(OfflineOrderPayload order)
    {
        // The key file only exists after the store has been opened, so callers open it first. It
        // is unwrapped with the same protector key.
        var dataKey = new StandInWorkspaceKeyProtector(key).Unprotect(await File.ReadAllBytesAsync(Path.Combine(folder, "workspace.key")));
        var sealedBytes = LocalSecureStore.Seal(dataKey, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(order, new JsonSerializerOptions(JsonSerializerDefaults.Web))));
        await using var connection = new SqliteConnection("Data Source=" + Path.Combine(folder, "workspace.db"));
        connection.Open();
        await using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO offline_orders (id, local_order_key, status, encrypted_json, created_utc, updated_utc) VALUES ($id, $key, 'open', $json, $now, $now)";
        // Rows keep a positive id, so local order -1 is stored as 1.
        command.Parameters.AddWithValue("$id", -order.LocalOrderId);
        command.Parameters.AddWithValue("$key", order.LocalOrderKey);
        // The sealed bytes are stored as Base64 text.
        command.Parameters.AddWithValue("$json", Convert.ToBase64String(sealedBytes));
        command.Parameters.AddWithValue("$now", order.CreatedUtc.ToString("O"));
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Adds each report inline on the calling thread, unlike Progress&lt;T&gt;, which posts to a
    /// captured context.
    /// </summary>
    private sealed class SynchronousProgress(List<LocalStoreInitializationProgress> steps) : IProgress<LocalStoreInitializationProgress>
    {
        public void Report(LocalStoreInitializationProgress value) => steps.Add(value);
    }
}
