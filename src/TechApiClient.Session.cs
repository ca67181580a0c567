/*
 * Signs the workstation in and keeps the session's credentials, registers the device, changes
 * passwords and PINs, runs the time clock and manages staff. Server calls come first. When
 * IsOfflineReadyFailure accepts the failure and a local store exists, sign-in, manager PIN checks,
 * time clock reads and punches fall back to encrypted local verifiers, the last status held in
 * memory, or the outbox. Credentials are written under sessionGate after a successful sign-in,
 * replaced by a password change and cleared by a PIN staff switch. Offline punches are queued
 * through EnqueueOutboxAsync for a later replay.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace MelreVo;

/// <summary>
/// Sign-in, the session token, device registration, staff credentials, the time clock and the
/// workforce roster.
/// </summary>
public sealed partial class TechApiClient : ITechApiClient
{
    /// <summary>
    /// The last time clock status seen in this process, either from the server or built offline. It
    /// answers status reads while the server is unreachable and carries today's hours into an
    /// offline punch.
    /// </summary>
    private TimeClockStatus? lastTimeClockStatus;

    public Task<LoginResult> LoginAsync(string username, string password, CancellationToken cancellationToken) =>
        LoginAsync(username, password, false, cancellationToken);

    /// <summary>
    /// Signs in on the server. When it cannot be reached, the encrypted local verifier of this
    /// account may sign in offline. A refused sign-in comes back as a result with Success false.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string username, string password, bool rememberMe, CancellationToken cancellationToken)
    {
        // The trimmed name is used for the server, the offline verifier, the session and the cache
        // alike, so " clerk " and "clerk" sign in as the same account.
        var trimmedUsername = username.Trim();
        LoginResult result;
        try
        {
            // Without a local store, the device id and secret go out as empty strings.
            var device = localStore is null ? null : await localStore.GetOrCreateDeviceIdentityAsync(cancellationToken);
            result = await PostAsync<LoginResult>("login", new
            {
                username = trimmedUsername,
                password,
                deviceId = device?.DeviceId ?? "",
                deviceSecret = device?.DeviceSecret ?? "",
                stationName = settings.StationName,
                machineName = Environment.MachineName
            }, cancellationToken);
        }
        catch (Exception ex) when (localStore is not null && !cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            // This path runs only for failures IsOfflineReadyFailure accepts, with a local store
            // present and no cancellation requested; other failures fall to the next catch or
            // propagate.
            FileLogger.Warning("Server login unavailable. Attempting encrypted local login. Reason=" + ex.Message);
            var offline = await localStore.TryLoginOfflineAsync(trimmedUsername, password, cancellationToken);
            if (offline is not { Success: true })
            {
                // Rethrows the original server failure. An exception rethrown here is not caught
                // by the catch below, so a missing or wrong offline verifier ends the call with
                // that exception rather than with a failed result.
                throw;
            }

            // The offline result becomes the session, marked offline, before the credentials are
            // stored.
            ApplySession(offline, offline: true);
            lock (sessionGate)
            {
                sessionUsername = trimmedUsername;
                sessionPassword = password;
            }

            // Called only after the credentials are set; offline, it only clears the feature flags
            // and logs.
            await AfterSuccessfulLoginAsync(cancellationToken);
            return offline;
        }
        catch (Exception ex) when (ex is InvalidOperationException || IsNativeAuthFailure(ex) ||
                                   ex is HttpRequestException { StatusCode: HttpStatusCode.Forbidden })
        {
            // An InvalidOperationException, a native auth failure or an HTTP 403 becomes a result
            // with Success false and the exception's message. Any other exception propagates.
            return new LoginResult(false, ex.Message);
        }

        if (!result.Success)
        {
            return result;
        }

        // The server can report success without a token. The session is then dropped with Logout
        // and the same result object is turned into a failure, so no credentials or cache are
        // saved for it.
        if (string.IsNullOrWhiteSpace(result.Token))
        {
            Logout();
            result.Success = false;
            result.Message = $"Sign-in completed but {AppBranding.ShopName} did not return an active session.";
            return result;
        }

        // The password is kept in memory under sessionGate only after a usable token has arrived.
        lock (sessionGate)
        {
            sessionUsername = trimmedUsername;
            sessionPassword = password;
        }

        if (localStore is not null)
        {
            // The cache write ignores the caller's token, so a cancellation after the server
            // accepted the sign-in does not skip it. A cache failure is only logged, and the
            // sign-in still succeeds.
            try
            {
                // The cached answer lets this user name and password sign in offline later; only
                // rememberMe keeps the account itself for automatic sign-in on this workstation.
                await localStore.CacheLoginAsync(settings.BaseUrl, trimmedUsername, password, rememberMe, result, CancellationToken.None);
            }
            catch (Exception cacheEx)
            {
                FileLogger.Error("Signed in, but the local sign-in cache could not be updated.", cacheEx);
            }
        }

        await AfterSuccessfulLoginAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// Runs after every successful sign-in. Online, it refreshes the offline manager PIN verifiers
    /// and the verified store tax rate; a failure there never fails the sign-in.
    /// </summary>
    private async Task AfterSuccessfulLoginAsync(CancellationToken cancellationToken)
    {
        // The feature flags are reset to an empty case-insensitive set on every sign-in, online or
        // offline, so flags from a previous session do not carry over.
        featureFlags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (offlineSession)
        {
            FileLogger.Info("Signed in with the encrypted local verifier. Working offline.");
            return;
        }

        // Reached only online: connection health is reset to online. Without a store or an applied
        // session, nothing else is refreshed.
        connectionHealth.ResetOnline();
        var session = currentSessionResult;
        if (localStore is null || session is null)
        {
            return;
        }

        try
        {
            // The snapshot is saved under the base URL and the session's business and location
            // names. A snapshot with Ok false leaves the stored verifiers as they were.
            var snapshot = await FetchUncachedPayloadAsync<ManagerPinSnapshotResult>("manager_pin_snapshot", cancellationToken);
            if (snapshot.Ok)
            {
                await localStore.ReplaceOfflineManagerPinSnapshotAsync(settings.BaseUrl, session.BusinessName, session.LocationName, snapshot, cancellationToken);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter lets a cancellation the caller requested propagate. Every other failure,
            // including an OperationCanceledException with no requested cancellation, is only
            // logged.
            FileLogger.Warning("Offline manager PIN verifiers were not refreshed. Reason=" + ex.Message);
        }

        try
        {
            // The tax rate is refreshed only when the sign-in answer carries one; a null rate
            // leaves the stored rate untouched.
            if (session.TaxRate is { } taxRate)
            {
                await localStore.RefreshAuthenticatedStoreTaxRateAsync(settings.BaseUrl, session, taxRate, cancellationToken);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            FileLogger.Warning("The verified store tax rate was not refreshed. Reason=" + ex.Message);
        }
    }

    public async Task<DeviceRegistrationStatus> GetDeviceRegistrationStatusAsync(CancellationToken cancellationToken)
    {
        var device = localStore is null ? null : await localStore.GetOrCreateDeviceIdentityAsync(cancellationToken);
        var status = await PostAsync<DeviceRegistrationStatus>("device_status", new
        {
            deviceId = device?.DeviceId ?? "",
            deviceSecret = device?.DeviceSecret ?? "",
            machineName = Environment.MachineName,
            stationName = settings.StationName
        }, cancellationToken);
        // Unlike RegisterDeviceAsync, the business and location ids come from the server's answer,
        // and the exemption flag is kept from the local store rather than taken from the answer.
        if (localStore is not null)
        {
            // The server's answer, registered or not, replaces the local lease.
            await localStore.SaveDeviceRegistrationAsync(
                status.Registered,
                await localStore.HasRegistrationExemptionAsync(cancellationToken),
                status.BusinessId,
                status.LocationId,
                status.BusinessName,
                status.LocationName,
                status.RegistrationGeneration,
                status.OfflineValidUntil,
                cancellationToken);
        }

        return status;
    }

    /// <summary>
    /// A workstation the server bound, or exempted from registration, keeps that answer locally.
    /// </summary>
    public async Task<DeviceRegistrationResult> RegisterDeviceAsync(string username, string password, int locationId, CancellationToken cancellationToken)
    {
        var device = localStore is null ? null : await localStore.GetOrCreateDeviceIdentityAsync(cancellationToken);
        var result = await PostAsync<DeviceRegistrationResult>("register_device", new
        {
            username = username.Trim(),
            password,
            locationId,
            deviceId = device?.DeviceId ?? "",
            deviceSecret = device?.DeviceSecret ?? "",
            machineName = Environment.MachineName,
            stationName = settings.StationName
        }, cancellationToken);
        // Only a bound or exempt answer is saved; a refused registration leaves the local lease as
        // it was. Business and location ids are stored as 0 here, whereas
        // GetDeviceRegistrationStatusAsync stores the server's ids.
        if (localStore is not null && (result.Registered || result.RegistrationNotRequired))
        {
            await localStore.SaveDeviceRegistrationAsync(
                result.Registered,
                result.RegistrationNotRequired,
                0,
                0,
                result.BusinessName,
                result.LocationName,
                result.RegistrationGeneration,
                result.OfflineValidUntil,
                cancellationToken);
        }

        return result;
    }

    public Task<CarfaxConsentState> GetCarfaxConsentAsync(CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<CarfaxConsentState>("carfax_consent", cancellationToken);

    public Task<CarfaxConsentResult> AcceptCarfaxTermsAsync(CarfaxConsentState consent, CancellationToken cancellationToken) =>
        PostAsync<CarfaxConsentResult>("accept_carfax_terms", consent, cancellationToken);

    /// <summary>
    /// The subscription state always comes from the server; there is no local stand-in for it.
    /// </summary>
    public Task<SubscriptionStateResult> GetSubscriptionStateAsync(CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<SubscriptionStateResult>("subscription_state", cancellationToken);

    /// <summary>
    /// Branding goes through the cached fetch, unlike the consent and subscription reads beside it.
    /// </summary>
    public Task<BusinessBrandingState> GetBusinessBrandingAsync(CancellationToken cancellationToken) =>
        FetchPayloadAsync<BusinessBrandingState>("business_branding", cancellationToken);

    public async Task<LoginResult> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken)
    {
        var result = await PostAsync<LoginResult>("change_password", new { currentPassword, newPassword }, cancellationToken);
        // Only a confirmed change replaces the in-memory password, which keeps the session
        // credentials matching the account.
        if (result.Success)
        {
            lock (sessionGate)
            {
                sessionPassword = newPassword;
            }
        }

        return result;
    }

    /// <summary>
    /// A staff switch replaces the session with the answer's user; the saved account credentials
    /// are dropped, so a refused token later asks for a new sign-in.
    /// </summary>
    public async Task<LoginResult> SwitchUserByPinAsync(string pin, CancellationToken cancellationToken)
    {
        // After a successful switch, the user name and password are blanked under sessionGate; a
        // failed switch keeps the previous credentials.
        var result = await PostAsync<LoginResult>("switch_user_pin", new { pin }, cancellationToken);
        if (result.Success)
        {
            lock (sessionGate)
            {
                sessionUsername = "";
                sessionPassword = "";
            }
        }

        return result;
    }

    public Task<StaffPinChangeResult> ChangeStaffPinAsync(string currentPin, string newPin, CancellationToken cancellationToken) =>
        PostAsync<StaffPinChangeResult>("change_staff_pin", new { currentPin, newPin }, cancellationToken);

    /// <summary>
    /// Verified on the server; when it cannot be reached, the encrypted manager verifiers that
    /// the last online sign-in stored answer instead.
    /// </summary>
    public async Task<ManagerPinVerificationResult> VerifyManagerPinAsync(string pin, string purpose, CancellationToken cancellationToken, string drawerReasonCode = "", string drawerReasonNote = "")
    {
        try
        {
            // The drawer reason code and note go to the server only. The offline check below takes
            // neither them nor the purpose.
            return await PostAsync<ManagerPinVerificationResult>("verify_manager_pin", new
            {
                pin,
                purpose,
                drawerReasonCode,
                drawerReasonNote
            }, cancellationToken);
        }
        catch (Exception ex) when (localStore is not null && !cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            // Offline, the PIN is matched against verifiers stored for the base URL and the
            // current session's business and location; with no session, both names are empty
            // strings. A match yields the manager's id and name, and no match yields a failed
            // result rather than an exception.
            var session = currentSessionResult;
            var manager = await localStore.TryOfflineSettingsManagerPinAsync(
                session?.BusinessName ?? "",
                session?.LocationName ?? "",
                settings.BaseUrl,
                pin,
                cancellationToken);
            return manager is null
                ? new ManagerPinVerificationResult(false, "The manager PIN could not be verified offline.")
                : new ManagerPinVerificationResult(true, "Manager PIN verified offline.", manager.UserId, manager.UserName);
        }
    }

    public async Task<TimeClockStatus> GetTimeClockStatusAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Each successful read replaces the remembered status.
            var status = await FetchUncachedPayloadAsync<TimeClockStatus>("time_clock_status", cancellationToken);
            lastTimeClockStatus = status;
            return status;
        }
        catch (Exception ex) when (lastTimeClockStatus is not null && !cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            // Falls back only when a status was seen earlier in this process; on a first read, the
            // failure propagates.
            return lastTimeClockStatus;
        }
    }

    public Task<TimeClockStatus> ClockInAsync(CancellationToken cancellationToken) =>
        PunchTimeClockAsync("clock_in", cancellationToken);

    public Task<TimeClockStatus> ClockOutAsync(CancellationToken cancellationToken) =>
        PunchTimeClockAsync("clock_out", cancellationToken);

    /// <summary>
    /// A punch that cannot reach the server is queued as an offline time clock event of the
    /// signed-in user, with the time it was made; the replay sends it for that user only.
    /// </summary>
    private async Task<TimeClockStatus> PunchTimeClockAsync(string action, CancellationToken cancellationToken)
    {
        // The time is taken before the request, so a queued punch carries the moment of the punch
        // rather than the moment the server call failed.
        var punchedAt = DateTimeOffset.Now;
        try
        {
            var status = await PostAsync<TimeClockStatus>(action, new { }, cancellationToken);
            lastTimeClockStatus = status;
            return status;
        }
        catch (Exception ex) when (localStore is not null && !cancellationToken.IsCancellationRequested &&
                                   IsOfflineReadyFailure(ex) && currentSessionResult is { UserId: > 0 } session)
        {
            // The offline path also needs a signed-in user with a positive id; otherwise the
            // server failure propagates and nothing is queued.
            var clockingIn = action == "clock_in";
            // Queued under aggregate type "user" with the user id as invariant text, and the punch
            // time in the round-trip "O" format, which includes its offset.
            await EnqueueOutboxAsync(
                "offline_time_clock_event",
                "user",
                session.UserId.ToString(CultureInfo.InvariantCulture),
                new
                {
                    eventType = action,
                    userId = session.UserId,
                    occurredAt = punchedAt.ToString("O", CultureInfo.InvariantCulture),
                    stationName = settings.StationName
                },
                cancellationToken);
            // The built status shows the user clocked in at the punch time, or clocked out with an
            // empty time. Today's hours are copied from the last known status, or 0 when there is
            // none.
            var previous = lastTimeClockStatus;
            var status = new TimeClockStatus(
                clockingIn,
                clockingIn ? punchedAt.ToString("O", CultureInfo.InvariantCulture) : "",
                previous?.TodayHours ?? 0m,
                0m,
                clockingIn
                    ? "Clocked in offline. The punch syncs when the server is back."
                    : "Clocked out offline. The punch syncs when the server is back.");
            // Remembered so that the next offline read and punch build on it.
            lastTimeClockStatus = status;
            return status;
        }
    }

    public Task<IReadOnlyList<WorkforceUserSummary>> GetOwnerWorkforceAsync(CancellationToken cancellationToken) =>
        GetUncachedListAsync<WorkforceUserSummary>("owner_workforce", cancellationToken);

    public Task<WorkforceMutationResult> ManageEmployeeTimeClockAsync(EmployeeTimeClockManagementRequest request, CancellationToken cancellationToken) =>
        PostAsync<WorkforceMutationResult>("manage_employee_time_clock", request, cancellationToken);

    /// <summary>
    /// The temporary password and PIN go to the server as given; nothing is stored locally.
    /// </summary>
    public Task<WorkforceMutationResult> CreateWorkforceUserAsync(string name, string role, string username, string temporaryPassword, string pin, CancellationToken cancellationToken) =>
        PostAsync<WorkforceMutationResult>("create_workforce_user", new { name, role, username, temporaryPassword, pin }, cancellationToken);

    public Task<WorkforceMutationResult> SetWorkforceUserPinAsync(int userId, string pin, CancellationToken cancellationToken) =>
        PostAsync<WorkforceMutationResult>("set_workforce_user_pin", new { userId, pin }, cancellationToken);

    public Task<WorkforceMutationResult> SetWorkforceUserStatusAsync(int userId, bool enabled, CancellationToken cancellationToken) =>
        PostAsync<WorkforceMutationResult>("set_workforce_user_status", new { userId, enabled }, cancellationToken);

    public Task<FirstSetupTechResult> CreateFirstSetupTechAsync(string name, string pin, CancellationToken cancellationToken) =>
        PostAsync<FirstSetupTechResult>("create_first_setup_tech", new { name, pin }, cancellationToken);

    /// <summary>
    /// Queues one command in the local outbox for a later replay; the replay posts the payload to
    /// the action named by the command type.
    /// </summary>
    private async Task EnqueueOutboxAsync(string commandType, string aggregateType, string aggregateId, object payload, CancellationToken cancellationToken)
    {
        // Throws when there is no store; PunchTimeClockAsync calls this only after checking for
        // one.
        if (localStore is null)
        {
            throw new InvalidOperationException("No local store is available to keep this change until the server is back.");
        }

        // The request key comes from the command type with underscores turned into hyphens, so
        // "offline_time_clock_event" passes "offline-time-clock-event" to NewRequestKey. The
        // payload is serialized by its runtime type with the client's jsonOptions, so an anonymous
        // object keeps its properties.
        await localStore.EnqueueOutboxCommandAsync(
            NewRequestKey(commandType.Replace('_', '-')),
            commandType,
            aggregateType,
            aggregateId,
            JsonSerializer.Serialize(payload, payload.GetType(), jsonOptions),
            cancellationToken);
    }
}
