/*
 * Runs one synchronization pass that pushes locally queued work to the backend and reports how
 * much was attempted, applied and left pending. A full pass (no checkout id) first replays shift,
 * cash and sale evidence, releases held invoice snapshots and re-queues retryable conflicts. It
 * then replays outbox commands under invoiceOutboxReplayGate with a shared four-second budget, and
 * replays offline or shadow orders one at a time behind a per-order semaphore. Inventory movements
 * are drained last. Outcomes of the outbox loop (blocked order ids, rejected snapshots, unsettled
 * fleet and customer keys, a stop flag) decide which offline orders are skipped afterwards. A
 * negative checkout id limits the pass to that one open local order and the commands relevant to
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelreVo;

public sealed partial class TechApiClient : ITechApiClient
{
	/// <summary>
	/// Replays pending local outbox commands and offline orders to the backend in their stored order.
	/// Returns the attempted, applied and still pending counts with a summary message.
	/// </summary>
	public async Task<SyncReplayResult> SyncPendingOutboxAsync(
		int? checkoutOrderId = null,
		CancellationToken cancellationToken = default)
	{
		// The checkout order is looked up only for a negative id with a store present; a null or
		// non-negative id leaves it null. A positive id therefore ends with no orders and no
		// commands to replay.
		var checkoutOrder = checkoutOrderId is < 0 && localStore is not null
			? (await localStore.LoadPendingOfflineOrdersAsync(cancellationToken)).FirstOrDefault(
				row => row.LocalOrderId == checkoutOrderId.Value)
			: null;
		// Housekeeping runs only on a full pass; a checkout-scoped pass skips straight to the
		// replay below.
		if (localStore is not null && !checkoutOrderId.HasValue)
		{
			// Shift events go before cash movements; if the first throws, the second is skipped
			// until the next pass. The filter swallows every failure except cancellation by the
			// caller's own token.
			try
			{
				await ReplayLocalShiftEventsAsync(cancellationToken);
				await ReplayLocalCashMovementsAsync(cancellationToken);
			}
			catch (Exception exception) when (exception is not OperationCanceledException ||
				                                  !cancellationToken.IsCancellationRequested)
			{
				FileLogger.Warning($"Local shift or cash evidence remains pending: {exception.Message}");
			}
			try
			{
				await RecoverEodSaleEvidenceAsync(cancellationToken);
			}
			catch (Exception exception) when (exception is not OperationCanceledException ||
				                                  !cancellationToken.IsCancellationRequested)
			{
				FileLogger.Warning($"Local sale proof could not be loaded: {exception.Message}");
			}
			// Held snapshots are released only online, only when the scope string is exactly 64
			// characters and only when the store reports held snapshots.
			var verifiedHoldScope = VerifiedSnapshotHoldScope();
			if (!IsOfflineMode && verifiedHoldScope.Length == 64 &&
			    await localStore.HasHeldInvoiceSnapshotsAsync(cancellationToken))
			{
				try
				{
					// A linked three-second limit bounds the version probe; when it fires, the
					// caller's token is still live, so the filter catches it and the check is
					// logged and retried on a later pass.
					using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
					timeout.CancelAfter(TimeSpan.FromSeconds(3));
					var version = await FetchUncachedPayloadAsync<BackendVersionResult>("version", timeout.Token);
					// Release happens only when the computed generation string is 64 characters
					// long; any other result silently leaves the snapshots held.
					var generation = BackendReconciliationGeneration.Compute(version);
					if (generation.Length == 64)
					{
						await localStore.ReleaseHeldInvoiceSnapshotsForBackendAsync(
							verifiedHoldScope,
							generation,
							cancellationToken);
					}
				}
				catch (Exception exception) when (exception is not OperationCanceledException ||
					                                  !cancellationToken.IsCancellationRequested)
				{
					FileLogger.Warning($"Held invoice backend check will retry later: {exception.Message}");
				}
			}
			try
			{
				// Closed-shadow conflicts are re-queued only when the backend version advertises
				// closed-shadow reconciliation. Unlike the other catches, this one lets every
				// OperationCanceledException escape, even one not caused by the caller's token.
				var readyShadowScopes = await localStore.LoadClosedShadowProofRetryIdsAsync(cancellationToken);
				if (readyShadowScopes.Count > 0)
				{
					var version = await GetBackendVersionAsync(cancellationToken);
					if (version.ClosedShadowReconciliation)
					{
						foreach (var scopeIdentifier in readyShadowScopes)
						{
							try
							{
								// Marks the conflict for retry; the exact "not found or already
								// resolved" message is treated as success so a concurrent replay
								// does not abort the loop.
								await localStore.ResolveSyncConflictAsync(
									scopeIdentifier,
									"retry",
									"Automatic closed-shadow proof attempted.",
									cancellationToken);
							}
							catch (InvalidOperationException exception)
							when (exception.Message == "Sync conflict was not found or was already resolved.")
							{
								// Another local replay completed first.
							}
						}
					}
				}
			}
			catch (Exception exception) when (exception is not OperationCanceledException)
			{
				FileLogger.Warning($"Closed-shadow proof check will retry later: {exception.Message}");
			}
			// These retries have no catch beyond the exact already-resolved message, so any other
			// store failure ends the whole call.
			var resolvedOrderConflictIds =
				await localStore.LoadRetryableOfflineOrderConflictIdsAsync(cancellationToken);
			foreach (var conflictIdentifier in resolvedOrderConflictIds)
			{
				try
				{
					await localStore.ResolveSyncConflictAsync(
						conflictIdentifier,
						"retry",
						"Automatically retrying a temporary synchronization dependency.",
						cancellationToken);
				}
				catch (InvalidOperationException exception)
				when (exception.Message == "Sync conflict was not found or was already resolved.")
				{
					// Another replay recovered this shadow first.
				}
			}
		}

		// A full pass loads every pending offline order; a checkout pass replays only the
		// looked-up order, and only while its status is exactly "open".
		var offlineOrders = localStore is null
			? Array.Empty<OfflineOrderPayload>()
			: checkoutOrderId is null
				? await localStore.LoadPendingOfflineOrdersAsync(cancellationToken)
				: checkoutOrder?.Status == "open"
					? new[] { checkoutOrder }
					: Array.Empty<OfflineOrderPayload>();

		// Keep the complete pending set together so one long-running order never
		// lets a later discount or closeout replay from an older shadow snapshot.
		var outboxAttempted = 0;
		// databaseApplied and databaseFailed together with outboxAttempted feed the summary; a
		// command or order that is skipped after being counted as attempted adds to neither.
		var databaseApplied = 0;
		var databaseFailed = 0;
		// Once set, this flag makes the offline-order loop skip every order, because a
		// connectivity, auth or definitive rejection failure stopped the outbox replay.
		var fleetCreatesHadTransientFailure = false;
		// Client keys of fleet account and customer creates that failed without stopping the pass;
		// offline orders referring to these keys wait for a later pass.
		var settledFleetAccountKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var settledCustomerKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// Despite its name, this set holds order aggregate ids whose remaining commands must not
		// be sent in this pass; the check at the top of the loop skips them.
		var protectedItemActionsSettledByReason = new HashSet<string>(StringComparer.Ordinal);
		// Origin order ids whose invoice snapshot was rejected and held; the offline-order loop
		// leaves their shadows local.
		var protectedItemActionsRejectedByReason = new HashSet<string>(StringComparer.Ordinal);
		// Backend capability flags are cached per call: null means not yet asked, and each is
		// fetched from the version endpoint the first time a command or order needs it.
		bool? discountOperationsAreIdempotent = null;
		var discountOperationsHaveDurableRejection = false;
		bool? invoiceSnapshotsAreIdempotent = null;
		bool? itemOperationsAreIdempotent = null;
		bool? orderContextSnapshotsAreAvailable = null;
		bool? keyedStartsAreAvailable = null;
		// Only the outbox loop runs under this gate, so two passes never send queued commands at
		// the same time; offline orders are replayed after the release in the finally block.
		await invoiceOutboxReplayGate.WaitAsync(cancellationToken);
		try
		{
		// Repair pre-0.5.81 cached commands in their stored replay order. The
		// correction is local-only and must complete before a partial replay can
		// stop at a later open-order command that no longer carries its identity.
		if (localStore is not null)
		{
			await localStore.ReindexLegacyOrderContextCommandsAsync(cancellationToken);
		}
		// Local report orders and open shadows are combined to find backend orders that a local
		// copy continues; their item and discount edits are replayed with the shadow instead of on
		// their own.
		var localOrdersByBackendId = localStore is null
			? Array.Empty<OfflineOrderPayload>()
			: await localStore.LoadLocalReportOrdersAsync(cancellationToken);
		var openShadows = localStore is null
			? Array.Empty<OfflineOrderPayload>()
			: await localStore.LoadOpenShadowOrdersAsync(cancellationToken);
		var originOrderIds = localOrdersByBackendId
			.Concat(openShadows)
			.Where(order => order.OriginServerOrderId is > 0)
			.Select(order => order.OriginServerOrderId!.Value)
			.ToHashSet();
		// A full pass takes at most 100 pending commands; a checkout pass takes only the commands
		// the store considers relevant to the checkout order.
		var outbox = localStore is null
			? Array.Empty<LocalOutboxCommand>()
			: checkoutOrderId is null
				? await localStore.LoadPendingOutboxCommandsAsync(limit: 100, cancellationToken)
				: checkoutOrder is null
					? Array.Empty<LocalOutboxCommand>()
					: await localStore.LoadCheckoutRelevantCommandsAsync(checkoutOrder, cancellationToken);

		// The four seconds cover the whole loop, not each command. A post that runs past the
		// budget fails with the caller's token still live, so it takes the normal failure path in
		// the catch below rather than being rethrown.
		using var outboxTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		outboxTimeout.CancelAfter(TimeSpan.FromSeconds(4));
		foreach (var item in outbox)
		{
			if (outboxTimeout.IsCancellationRequested)
			{
				break;
			}

			// Later commands of an order wait behind an earlier command of that
			// order that did not settle in this pass.
			if ((item.AggregateType.Equals("order", StringComparison.OrdinalIgnoreCase) &&
			     protectedItemActionsSettledByReason.Contains(item.AggregateId)) ||
			    TechApiClient.HasAmbiguousContextOrder(item))
			{
				continue;
			}

			// Edits against an order that a local copy continues are replayed
			// together with that local copy instead of on their own.
			if (item.AggregateType.Equals("order", StringComparison.OrdinalIgnoreCase) &&
			    int.TryParse(item.AggregateId, NumberStyles.None, CultureInfo.InvariantCulture, out var originOrderId) &&
			    originOrderIds.Contains(originOrderId) &&
			    item.CommandType is "add_item" or "update_item" or "delete_item"
				    or "apply_discount" or "remove_discount"
				    or "update_metric_oil_package" or "delete_metric_oil_package")
			{
				protectedItemActionsSettledByReason.Add(item.AggregateId);
				continue;
			}

			// Never let this desktop replay another user's time clock events;
			// they stay queued for the signed-in worker who recorded them.
			if (item.CommandType.Equals("offline_time_clock_event", StringComparison.OrdinalIgnoreCase))
			{
				// A time clock event is replayed only when its AggregateId parses to a positive
				// user id equal to the signed-in session's user; no session means it always stays
				// queued.
				if (!int.TryParse(item.AggregateId, NumberStyles.None,
					    CultureInfo.InvariantCulture, out var eventUserId) ||
				    eventUserId <= 0 || eventUserId != currentSessionResult?.UserId)
				{
					continue;
				}
			}
			// Only commands that passed the filters above are counted; a command later held back
			// for an unsupported capability still counts as attempted.
			outboxAttempted++;

			try
			{
				if (item.CommandType is "apply_discount_idempotent" or "remove_discount_idempotent")
				{
					// The version is fetched with the loop's budget token; if that fetch throws,
					// the flag stays null and the next discount command asks again.
					if (!discountOperationsAreIdempotent.HasValue)
					{
						var version = await FetchUncachedPayloadAsync<BackendVersionResult>(
							"version",
							outboxTimeout.Token);
						discountOperationsAreIdempotent = version.IdempotentDiscountOperations;
						discountOperationsHaveDurableRejection = version.DurableDiscountRejection;
					}
					if (!discountOperationsAreIdempotent.Value)
					{
						// A pre-upgrade discount may already have landed before its
						// transport failed. Replaying it with a new request could
						// mutate the sale twice, so retain the original for review.
						protectedItemActionsSettledByReason.Add(item.AggregateId);
						continue;
					}
				}
				// Snapshot commands and item actions use separate capability flags, each fetched
				// once and only when a command of that kind first appears.
				if (IsProtectedItemAction(item.CommandType) ||
				    item.CommandType == "sync_open_invoice_snapshot_idempotent")
				{
					if (item.CommandType == "sync_open_invoice_snapshot_idempotent")
					{
						if (!invoiceSnapshotsAreIdempotent.HasValue)
						{
							var version = await FetchUncachedPayloadAsync<BackendVersionResult>(
								"version",
								outboxTimeout.Token);
							invoiceSnapshotsAreIdempotent = version.IdempotentInvoiceSnapshots;
						}
					}
					else if (!itemOperationsAreIdempotent.HasValue)
					{
						var version = await FetchUncachedPayloadAsync<BackendVersionResult>(
							"version",
							outboxTimeout.Token);
						itemOperationsAreIdempotent = version.IdempotentItemOperations;
					}
					var supportsProtectedItemAction = item.CommandType == "sync_open_invoice_snapshot_idempotent"
						? invoiceSnapshotsAreIdempotent == true
						: itemOperationsAreIdempotent == true;
					if (!supportsProtectedItemAction)
					{
						// An ambiguous failure may be a response timeout after the
						// backend already applied the action. Upgrading must exclude
						// the command for review, never send a second identical add.
						protectedItemActionsSettledByReason.Add(item.AggregateId);
						continue;
					}
				}

				using var response = JsonDocument.Parse(item.PayloadJson);
				// Clone gives an element that outlives the JsonDocument disposed at the end of
				// this try block.
				var request = response.RootElement.Clone();

				// The command type is used directly as the backend action name and the stored
				// payload is sent unchanged.
				var postedResponse = await PostAsync<JsonElement>(
					item.CommandType,
					request,
					outboxTimeout.Token);

				if (item.CommandType == "sync_open_invoice_snapshot_idempotent" &&
				    !IsValidSnapshotAcknowledgement(postedResponse))
				{
					throw new HttpRequestException(
						"The invoice snapshot acknowledgement was incomplete.");
				}
				if (IsProtectedItemAction(item.CommandType) ||
				    item.CommandType is "apply_discount_idempotent"
					    or "remove_discount_idempotent")
				{
					// Never infer an order's identity from its replay
					// sequence. A malformed response could otherwise mark the
					// wrong aggregate settled or redeliver a completed action.
					if (!postedResponse.TryGetProperty("orderId", out var postedOrderId) ||
					    !postedOrderId.TryGetInt32(out var acknowledgedOrderId) ||
					    !int.TryParse(item.AggregateId, NumberStyles.None, CultureInfo.InvariantCulture,
						    out var requestedOrderId) || acknowledgedOrderId != requestedOrderId)
					{
						throw new HttpRequestException(
							"The invoice acknowledgement did not match its order.");
					}
				}
				if (item.CommandType.Equals("create_fleet_account", StringComparison.OrdinalIgnoreCase))
				{
					// A null deserialization throws before anything is marked, so the command
					// stays queued and goes through the failure path.
					var account = JsonSerializer.Deserialize<FleetAccountSummary>(postedResponse, jsonOptions) ??
					              throw new InvalidOperationException(
						              "Fleet account synchronization returned no account.");
					await localStore!.MarkLocalFleetAccountSyncedAsync(
						item.AggregateId,
						account,
						cancellationToken);
				}
				if (item.CommandType.Equals("update_fleet_account", StringComparison.OrdinalIgnoreCase))
				{
					// Persist the backend's authoritative version before the
					// next queued account command is replayed.
					var account = JsonSerializer.Deserialize<FleetAccountSummary>(
						postedResponse,
						jsonOptions) ??
					    throw new InvalidOperationException(
					        "Fleet account update synchronization returned no account.");
					// Uses the returned account rather than the queued payload, so the next
					// command for the same account starts from the backend's version.
					await localStore!.UpsertFleetAccountsAsync([account], cancellationToken);
				}
				if (item.CommandType.Equals("create_customer", StringComparison.OrdinalIgnoreCase))
				{
					var customer = JsonSerializer.Deserialize<CustomerSummary>(postedResponse, jsonOptions) ??
					               throw new InvalidOperationException(
						               "Customer synchronization returned no customer.");
					// The backend customer is stored in uppercase form against the local client
					// key carried in AggregateId.
					await localStore!.MarkLocalCustomerSyncedAsync(
						item.AggregateId,
						UppercaseCustomer(customer),
						cancellationToken);
				}
				if (item.CommandType.Equals("save_oil_pricing_rule", StringComparison.OrdinalIgnoreCase))
				{
					// Merge with the latest offline snapshot before replacing the
					// local bundle so another unsynced catalog or discount cannot
					// be overwritten by this command response.
					var saved = JsonSerializer.Deserialize<OilPricingAdminSettings>(
						                     postedResponse,
						                     jsonOptions) ??
					                     throw new InvalidOperationException(
						                     "Oil pricing synchronization returned no price book.");
					await RememberRemoteOilPricingAsync(saved, cancellationToken);
					// The merged bundle also becomes the in-memory price book, and cached oil
					// responses are invalidated so later reads use the merged prices.
					var remembered = await MergeLocalOilPricingAsync(saved, cancellationToken);
					lastOilPricingAdminSettings = remembered;
					await InvalidateLocalOilResponsesAsync(cancellationToken);
					FileLogger.Info(
						$"Queued oil pricing synchronized. Outbox={item.Id}; Aggregate={item.AggregateId}");
				}
				// Every successful command reaches this step, including the ones handled above;
				// plate updates are marked through a separate store call that also receives the
				// current snapshot scope key.
				if (item.CommandType.Equals("update_vehicle_plate", StringComparison.OrdinalIgnoreCase))
				{
					await localStore!.MarkVehiclePlateCommandSentAsync(
						item.Id,
						SnapshotScopeKey(),
						cancellationToken);
				}
				else
				{
					await localStore!.MarkOutboxCommandSentAsync(item.Id, cancellationToken);
				}
				databaseApplied++;
			}
			catch (Exception exception)
			{
				// Only cancellation of the caller's token is rethrown; the finally block still
				// releases the replay gate.
				if (cancellationToken.IsCancellationRequested)
				{
					throw;
				}

				// A protected policy rejection is verified app state, not an
				// ambiguous transport failure. Release that one durable
				// operation from the conservative upgraded-backend hold so an
				// invalid price cannot permanently wedge the entire queue.
				if (exception is ItemOperationRejectedException &&
				    item.CommandType == "sync_open_invoice_snapshot_idempotent" &&
				    invoiceSnapshotsAreIdempotent == true &&
				    await localStore!.HoldRejectedInvoiceSnapshotAsync(
					    item.IdempotencyKey,
					    exception.Message,
					    CancellationToken.None))
				{
					protectedItemActionsRejectedByReason.Add(item.AggregateId);
					continue;
				}
				// A durable discount rejection on an order continued by a local copy removes the
				// command from the queue by marking it sent, without counting it as applied.
				if (exception is DiscountOperationRejectedException &&
				    discountOperationsHaveDurableRejection &&
				    int.TryParse(item.AggregateId, NumberStyles.None, CultureInfo.InvariantCulture,
					    out var rejectedOperationOrderId) &&
				    originOrderIds.Contains(rejectedOperationOrderId))
				{
					await localStore!.MarkOutboxCommandSentAsync(item.Id, CancellationToken.None);
					continue;
				}
				// Item rejections are dropped the same way, but only after the backend has
				// confirmed idempotent item operations in this call.
				if (exception is ItemOperationRejectedException &&
				    itemOperationsAreIdempotent == true &&
				    int.TryParse(item.AggregateId, NumberStyles.None, CultureInfo.InvariantCulture,
					    out var rejectedItemOrderId) &&
				    originOrderIds.Contains(rejectedItemOrderId))
				{
					await localStore!.MarkOutboxCommandSentAsync(item.Id, CancellationToken.None);
					continue;
				}

				// From here the command counts as failed, and all later commands of the same order
				// are held for this pass.
				databaseFailed++;
				await localStore!.MarkOutboxCommandFailedAsync(
					item.Id,
					exception.Message,
					CancellationToken.None);
				if (item.AggregateType.Equals("order", StringComparison.OrdinalIgnoreCase))
				{
					protectedItemActionsSettledByReason.Add(item.AggregateId);
				}
				// A failed protected action stops the remaining replay only when
				// the backend could not be reached or refused the session.
				if (IsProtectedItemAction(item.CommandType) ||
				    item.CommandType is "apply_discount_idempotent"
					    or "remove_discount_idempotent" or "sync_open_invoice_snapshot_idempotent")
				{
					if (IsConnectivityFailure(exception) || IsNativeAuthFailure(exception))
					{
						fleetCreatesHadTransientFailure = true;
						break;
					}
					continue;
				}
				// An unreachable backend or a rejected order operation stops the
				// remaining replay for this pass.
				var definitiveAccountOrCustomerFailure =
					IsConnectivityFailure(exception) || IsNativeAuthFailure(exception) ||
					exception is DiscountOperationRejectedException or ItemOperationRejectedException ||
					((item.CommandType is "apply_discount_idempotent" or "remove_discount_idempotent" ||
					  IsProtectedItemAction(item.CommandType) ||
					  item.CommandType == "sync_open_invoice_snapshot_idempotent") &&
					 exception is JsonException);
				if (definitiveAccountOrCustomerFailure)
				{
					fleetCreatesHadTransientFailure = true;
					break;
				}
				// A failed create that did not stop the pass keeps its client key, so orders that
				// reference the new account or customer are not replayed before it exists.
				if (item.CommandType.Equals("create_fleet_account", StringComparison.OrdinalIgnoreCase))
				{
					settledFleetAccountKeys.Add(item.AggregateId);
				}
				if (item.CommandType.Equals("create_customer", StringComparison.OrdinalIgnoreCase))
				{
					settledCustomerKeys.Add(item.AggregateId);
				}
				// A failure counts as transient when its message is retryable or, if not
				// permanent, while fewer than three attempts exist. Example: RetryCount 0 or 1
				// gives 1 or 2, below 3, so it stays transient; RetryCount 2 gives 3 and records a
				// conflict unless the message is retryable.
				var transient = IsRetryableSyncMessage(exception.Message);
				if (!transient && item.RetryCount + 1 < 3 && !IsPermanentSyncFailure(exception))
				{
					transient = true;
				}
				if (!transient)
				{
					// The conflict is keyed by the command's idempotency key and keeps the
					// original payload and attempt count; CancellationToken.None keeps the record
					// from being lost to a late cancellation.
					await localStore.RecordSyncConflictAsync(
						"outbox_command",
						item.IdempotencyKey,
						SyncConflictCode(exception),
						exception.Message,
						item.PayloadJson,
						item.RetryCount + 1,
						CancellationToken.None);
					// A refused oil price leaves the local price book, unless a later save replaced
					// it, so the counter stops selling at it.
					if (item.CommandType.Equals("save_oil_pricing_rule", StringComparison.OrdinalIgnoreCase) &&
					    OilPricingBook() is { } book)
					{
						// The refused rule is found in the local price book by the payload's
						// syncEventId; the cached oil responses are invalidated only when the
						// rollback reports that it changed something.
						using var refused = JsonDocument.Parse(item.PayloadJson);
						var eventId = refused.RootElement.GetProperty("syncEventId").GetString();
						var rule = (await book.LoadAsync(SnapshotScopeKey(), CancellationToken.None))
							.FirstOrDefault(saved => saved.EventId == eventId);
						if (rule is not null &&
						    await book.RollbackRejectedAsync(SnapshotScopeKey(), rule, null, CancellationToken.None))
						{
							await InvalidateLocalOilResponsesAsync(CancellationToken.None);
						}
					}
				}
			}
		}
		}
		finally
		{
			invoiceOutboxReplayGate.Release();
		}

		// Offline orders run after the outbox so that they can use the blocked, rejected and
		// unsettled-key results gathered above.
		foreach (var offlineOrder in offlineOrders)
		{
			// An order whose invoice snapshot was rejected and held stays
			// local for review.
			if (offlineOrder.OriginServerOrderId is > 0 &&
			    protectedItemActionsRejectedByReason.Contains(
				    offlineOrder.OriginServerOrderId.Value.ToString(CultureInfo.InvariantCulture)))
			{
				continue;
			}
			// The stop flag holds every order; otherwise only orders tied to a fleet account or
			// customer whose create failed in this pass are held.
			if (fleetCreatesHadTransientFailure ||
			    (!string.IsNullOrWhiteSpace(offlineOrder.FleetAccountClientKey) &&
			     settledFleetAccountKeys.Contains(offlineOrder.FleetAccountClientKey)) ||
			    (offlineOrder.CustomerProfile is not null &&
			     !string.IsNullOrWhiteSpace(offlineOrder.CustomerProfile.ClientKey) &&
			     settledCustomerKeys.Contains(offlineOrder.CustomerProfile.ClientKey)))
			{
				continue;
			}

			// Work serially per shadowed order so a concurrent background
			// replay cannot both post the suffix and then both check it off.
			var gate = offlineOrder.OriginServerOrderId is > 0
				? discountOperationGates.GetOrAdd(
					offlineOrder.OriginServerOrderId.Value,
					_ => new SemaphoreSlim(1, 1))
				: null;
			if (gate is not null)
			{
				// The wait sits outside the try, so a cancelled wait never releases a gate it did
				// not take.
				await gate.WaitAsync(cancellationToken);
			}
			try
			{
				// Queued commands of this order must settle before the order
				// itself is replayed.
				if (await ShadowHasUnsettledOrderCommandsAsync(localStore, offlineOrder, cancellationToken))
				{
					continue;
				}

				outboxAttempted++;
				// Stays true only if vehicle resolution throws, so the catch can tell that failure
				// apart from later replay errors.
				var resolvingOfflineVehicle = offlineOrder.VehicleId is < 0;
				try
				{
					// A vehicle created while offline is resolved to its backend
					// record before the order is replayed.
					OfflineOrderPayload originOrder;
					if (resolvingOfflineVehicle)
					{
						originOrder = await ResolveOfflineVehicleForReplayAsync(offlineOrder, cancellationToken);
					}
					else
					{
						originOrder = offlineOrder;
					}
					resolvingOfflineVehicle = false;
					var closedShadowMatched = false;
					int backendOrderId;
					if (offlineOrder.OriginServerOrderId is > 0)
					{
						backendOrderId = offlineOrder.OriginServerOrderId.Value;
						if (originOrder.ShadowContextTouched)
						{
							// If the backend lacks context-snapshot replay, this exact message is
							// matched in the catch so the order is marked waiting and the loop
							// stops.
							orderContextSnapshotsAreAvailable ??=
								(await GetBackendVersionAsync(cancellationToken)).OrderContextSnapshotReplay;
							if (!orderContextSnapshotsAreAvailable.Value)
							{
								throw new InvalidOperationException(
									"The backend does not yet support saved-order context replay.");
							}
						}
						if (string.Equals(originOrder.Status, "deleted", StringComparison.OrdinalIgnoreCase))
						{
							// A deleted shadow only asks the backend to delete the original open
							// order; no snapshots are sent.
							await PostAsync<OrderCreateResult>(
								"delete_open_order",
								new
								{
									orderId = backendOrderId,
									shadowDelete = true
								},
								cancellationToken);
						}
						else
						{
							// A shadow without a saved tax rate first takes the
							// backend totals into its local metadata.
							if (!originOrder.TaxRate.HasValue)
							{
								// The order is replaced by the store's confirmed copy, so the
								// snapshots captured next reflect the backend totals.
								var totals = await GetOrderTotalsAsync(backendOrderId, cancellationToken);
								originOrder = await localStore!.ConfirmOfflineShadowMetadataAsync(
									originOrder.LocalOrderId,
									backendOrderId,
									totals,
									cancellationToken);
							}
							var capturedReceipts = OfflineShadowReplayPolicy.Capture(originOrder);
							var discountSnapshot = OfflineShadowReplayPolicy.DiscountSnapshot(originOrder);
							var contextSnapshot = OfflineShadowReplayPolicy.ContextSnapshot(originOrder);
							if (string.Equals(originOrder.Status, "closed", StringComparison.OrdinalIgnoreCase))
							{
								// Without stored payment lines, one cash line is built for the
								// full locally calculated total, using the saved method and
								// reference.
								var paymentLines = originOrder.PaymentLines?.ToArray();
								if (paymentLines is null)
								{
									paymentLines =
									[
										new PaymentLineRequest(
											PaymentMethodId: null,
											PaymentMethod: originOrder.PaymentMethod,
											MethodType: "cash",
											Amount: OfflineOrderAccounting.Calculate(originOrder).Total,
											Reference: originOrder.PaymentReference)
									];
								}
								if (OfflineShadowReplayPolicy.HasIntegratedTerminalTender(paymentLines))
								{
									throw new InvalidOperationException(
										"An integrated terminal payment cannot be replayed from a local shadow.");
								}
								// Close sends the technician's payments together with the invoice,
								// discount and context snapshots captured above.
								var paymentResult = await PostAsync<PaymentResult>(
									"close_order",
									new
									{
										orderId = backendOrderId,
										reference = originOrder.PaymentReference,
										payments = paymentLines,
										allowPendingValorContinuation = true,
										cashierUserId = originOrder.CashierUserId,
										pitUserId = originOrder.PitUserId,
										invoiceSnapshot = capturedReceipts,
										discountSnapshot,
										orderContextSnapshot = contextSnapshot
									},
									cancellationToken);
								if (!paymentResult.Ok)
								{
									throw new InvalidOperationException(paymentResult.Message);
								}
								// Totals are compared after rounding to two decimals: 45.004 and
								// 45.001 both round to 45.00 and match, while 45.01 against 45.00
								// throws and keeps the local sale.
								var expectedTotal = OfflineOrderAccounting.Calculate(originOrder).Total;
								if (Math.Round(paymentResult.Total, 2) != Math.Round(expectedTotal, 2))
								{
									throw new InvalidOperationException(
										"The backend closed total does not match the technician's saved sale. The local sale was retained.");
								}
							}
							else if (string.Equals(
								         originOrder.Status,
								         "open",
								         StringComparison.OrdinalIgnoreCase))
							{
								// closedShadowMatched is set only when the policy allowed
								// acknowledging a matching closed order and the backend reports
								// the match.
								var acknowledgeClosedShadow =
									OfflineShadowReplayPolicy.CanAcknowledgeMatchingClosedOrder(originOrder);
								var snapshotResult = await DispatchProtectedInvoiceSnapshotAsync(
									backendOrderId,
									originOrder,
									new
									{
										orderId = backendOrderId,
										invoiceSnapshot = capturedReceipts,
										discountSnapshot,
										orderContextSnapshot = contextSnapshot,
										allowClosedSnapshotAcknowledgement = acknowledgeClosedShadow,
										closedShadowContextSnapshot = acknowledgeClosedShadow
											? OfflineShadowReplayPolicy.ClosedContextSnapshot(originOrder)
											: null,
										closedShadowVisibleTotal = acknowledgeClosedShadow
											? OfflineOrderAccounting.Calculate(originOrder).Total
											: (decimal?)null
									},
									cancellationToken);
								closedShadowMatched = acknowledgeClosedShadow && snapshotResult.ClosedShadowMatched;
							}
							else
							{
								throw new InvalidOperationException(
									"Only an open, closed, or deleted local continuation can sync to its original order.");
							}
						}
					}
					else
					{
						// Keyed starts are checked once per call; an unsupported backend leaves
						// the order waiting and counted as attempted, but neither applied nor
						// failed.
						if (originOrder.RequiresKeyedStart)
						{
							// A backend without keyed order starts leaves the order
							// waiting until it is upgraded.
							keyedStartsAreAvailable ??= (await FetchUncachedPayloadAsync<BackendVersionResult>(
								"version", cancellationToken)).KeyedOrderStart;
							if (!keyedStartsAreAvailable.Value)
							{
								await localStore!.MarkOfflineOrderSyncWaitingAsync(
									originOrder.LocalOrderKey, CancellationToken.None);
								continue;
							}
						}
						// A new local order is posted whole, and the backend's returned id becomes
						// the id it is marked synced under.
						var postedOrder = await PostAsync<OrderCreateResult>(
							"offline_order_import",
							originOrder,
							cancellationToken);
						backendOrderId = postedOrder.OrderId;
					}
					// Verification is done only for shadows of existing backend orders whose
					// context changed locally; a mismatch throws so the local copy stays.
					if (originOrder.OriginServerOrderId is > 0 && originOrder.ShadowContextTouched)
					{
						// Confirm that the backend order carries the technician's
						// saved context before clearing the local protected copy.
						var identity = await GetOrderIdentityAsync(backendOrderId, cancellationToken);
						var verificationContext =
							await ResolveShadowContextForVerificationAsync(originOrder, cancellationToken);
						if (!OnlineShadowHandoffPolicy.ContextMatches(verificationContext, identity))
						{
							throw new InvalidOperationException(
								"The saved order identity does not match the technician's local customer, vehicle, mileage, or fleet selection. Retry sync after the backend update.");
						}
					}
					// For closed shadows, the store must retire the related queued commands first;
					// a false result throws and keeps the local sale.
					if (originOrder.OriginServerOrderId is > 0 &&
					    string.Equals(originOrder.Status, "closed", StringComparison.OrdinalIgnoreCase) &&
					    !await localStore!.RetireConfirmedClosedShadowCommandsAsync(originOrder, cancellationToken))
					{
						throw new InvalidOperationException(
							"The saved closed invoice has a newer or unverified queued change. Its local sale was retained for review.");
					}
					// Applied is counted only when the store confirms that it marked the order
					// synced.
					if (await localStore!.MarkOfflineOrderSyncedAsync(
						    originOrder,
						    backendOrderId,
						    cancellationToken,
						    closedShadowMatched))
					{
						databaseApplied++;
					}
				}
				catch (Exception exception)
				{
					if (cancellationToken.IsCancellationRequested)
					{
						throw;
					}
					// A durable policy rejection is not an ambiguous transport
					// failure. The backend validated the snapshot and did not
					// record it, so release only this shadow's private
					// dependency gate. A broad reconciliation marker would
					// freeze unrelated open checkouts on the same device.
					if (exception is InvoiceSnapshotRejectedException)
					{
						continue;
					}
					databaseFailed++;
					// In a checkout pass every failure is only recorded on the order; no conflict
					// is created and no loop stops.
					if (checkoutOrderId is not null)
					{
						await localStore!.MarkOfflineOrderSyncFailedAsync(
							offlineOrder.LocalOrderKey, exception.Message, CancellationToken.None);
					}
					else if (IsConnectivityFailure(exception) || IsNativeAuthFailure(exception) ||
					         (exception is InvalidOperationException && exception.Message ==
						         "The backend does not yet support saved-order context replay."))
					{
						await localStore!.MarkOfflineOrderSyncWaitingAsync(
							offlineOrder.LocalOrderKey, CancellationToken.None);
						break;
					}
					else
					{
						// A vehicle resolution failure is marked on the order without creating a
						// conflict.
						if (resolvingOfflineVehicle)
						{
							await localStore!.MarkOfflineOrderSyncFailedAsync(
								offlineOrder.LocalOrderKey,
								exception.Message,
								CancellationToken.None);
							continue;
						}
						if (IsRetryableSyncMessage(exception.Message))
						{
							await localStore!.MarkOfflineOrderSyncFailedAsync(
								offlineOrder.LocalOrderKey,
								exception.Message,
								CancellationToken.None);
						}
						else
						{
							await localStore!.MarkOfflineOrderSyncFailedAsync(
								offlineOrder.LocalOrderKey,
								exception.Message,
								CancellationToken.None);
							// Non-retryable failures also record a conflict containing the order
							// as loaded, before any vehicle or metadata resolution, with one
							// attempt.
							await localStore.RecordSyncConflictAsync(
								"offline_order",
								offlineOrder.LocalOrderKey,
								SyncConflictCode(exception),
								exception.Message,
								JsonSerializer.Serialize(offlineOrder, jsonOptions),
								attempts: 1,
								CancellationToken.None);
						}
					}
				}
			}
			finally
			{
				gate?.Release();
			}
		}

		// Inventory movements drain after the orders they belong to have
		// been delivered.
		if (checkoutOrderId is null)
		{
			try
			{
				// The backend drains up to 40 inventory movements, and its counts are added to
				// this pass's totals. Only connectivity and auth failures are swallowed; any other
				// error propagates to the caller.
				var inventoryResult = await PostAsync<InventorySyncResult>(
					"process_inventory_outbox",
					new
					{
						limit = 40
					},
					cancellationToken);
				outboxAttempted += inventoryResult.Attempted;
				databaseApplied += inventoryResult.Applied;
				databaseFailed += inventoryResult.Failed;
			}
			catch (Exception exception)
			when (IsConnectivityFailure(exception) || IsNativeAuthFailure(exception))
			{
				// Offline edits remain pending; a later sync retries them.
			}
		}

		// Example: 5 attempted, 3 applied, 1 failed gives "Synced 3; 1 still pending."; counts can
		// differ because held or dropped items are attempted without being applied or failed.
		var message = outboxAttempted == 0
			? "Nothing pending."
			: databaseFailed == 0
				? $"Synced {databaseApplied} pending change(s)."
				: $"Synced {databaseApplied}; {databaseFailed} still pending.";

		return new SyncReplayResult(outboxAttempted, databaseApplied, databaseFailed, message);
	}
}
