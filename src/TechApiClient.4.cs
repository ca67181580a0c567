/*
 * Returns vehicle lists and handles PIN login, using a remote client and caching its results in a
 * local database. Vehicle lookups try local storage first when no positive fleet account is given
 * or saved-only is requested. Login tries the remote call first, stores the user on success, and
 * can fall back to a local login.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace MelreVo;

public sealed partial class TechApiClient : ITechApiClient
{
    private enum ApiTimingKind
    {
        Default = 0,
        Payment = 1,
        History = 2,
        TerminalProvider = 3
    }

    public async Task<IReadOnlyList<VehicleSummary>> GetVehiclesAsync(
        string? lookup,
        int? fleetAccountId,
        bool requireFresh,
        bool resolvePlate,
        bool savedOnly,
        string? state,
        CancellationToken cancellationToken)
    {
        // A null, zero or negative account id reads local storage first, and savedOnly returns the
        // local list even when it is empty.
        if (fleetAccountId is null || fleetAccountId <= 0 || savedOnly)
        {
            var localSummaries = (await LocalDatabase.GetVehiclesAsync(lookup).ConfigureAwait(false)).ToList();
            if (localSummaries.Count > 0 || savedOnly)
            {
                return localSummaries;
            }
        }

        List<VehicleSummary> summaries = await VerifyFirstApiClient
            .SearchVehiclesAsync(lookup, fleetAccountId, state)
            .ConfigureAwait(false);

        // Remote results are cached locally before they are returned.
        await LocalDatabase.SaveVehiclesAsync(summaries).ConfigureAwait(false);
        return summaries;
    }

    public async Task<LoginResult> LoginAsync(string pin, CancellationToken cancellationToken)
    {
        LoginResult? apiResult = null;
        try
        {
            // An exception reaches the local fallback below only when ShouldFallbackToLocalLogin
            // returns true; otherwise it becomes a failed result carrying the exception message.
            apiResult = await VerifyFirstApiClient.LoginAsync(pin).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ShouldFallbackToLocalLogin())
        {
            return new LoginResult
            {
                Success = false,
                Message = ex.Message
            };
        }

        // After a remote success saves the user and PIN, execution still falls through to the
        // local login, and that result wins if it is non-null.
        if (apiResult is { Success: true })
        {
            await LocalDatabase.SaveUserAsync(
                    apiResult.Email,
                    apiResult.Name,
                    apiResult.Role,
                    AppConfig.ApiBaseUrl,
                    pin)
                .ConfigureAwait(false);
        }
        else if (apiResult is not null && !ShouldFallbackToLocalLogin())
        {
            return apiResult;
        }

        LoginResult? localResult = await TryLocalLoginAsync(pin).ConfigureAwait(false);
        // Precedence is local result, then remote result, then a generic failure when the remote
        // call threw and the local login found nothing.
        return localResult ?? apiResult ?? new LoginResult
        {
            Success = false,
            Message = "The login request failed. Check the terminal URL and credentials."
        };
    }
}
