/*
 * Runs one sign-in attempt and turns success, cancellation and failures into a LoginAttemptOutcome
 * instead of throwing. AttemptAsync refreshes public configuration, resolves the API client, logs
 * in, then checks the workstation clock. Cancellation by the owner's token becomes a silent
 * cancelled outcome. Timeouts, connection failures and other errors are logged and turned into
 * feedback text whose wording, notice flag and password clearing depend on whether the attempt was
 * automatic.
 */
using System.Net.Http;

namespace MelreVo;

/// <summary>Immutable result of one login attempt, including user-facing feedback for the login shell.</summary>
public sealed record LoginAttemptOutcome(LoginResult? Result, string FeedbackMessage, bool FeedbackIsNotice, bool ClearPassword, bool Cancelled)
{
    /// <summary>
    /// Empty feedback, password kept and not cancelled; callers can recognise success by the
    /// non-null Result.
    /// </summary>
    public static LoginAttemptOutcome Success(LoginResult result) => new(result, "", false, false, false);
}

/// <summary>
/// Owns one login request boundary: public API configuration refresh, login call,
/// workstation clock validation and exception-to-message translation.
/// </summary>
public sealed class LoginAttemptCoordinator
{
    /// <summary>
    /// Invoked on every attempt rather than once, so each attempt uses whichever client the factory
    /// returns at that moment.
    /// </summary>
    readonly Func<ITechApiClient> api;
    readonly CancellationToken cancellationToken;

    public LoginAttemptCoordinator(Func<ITechApiClient> api, CancellationToken cancellationToken)
    {
        this.api = api;
        this.cancellationToken = cancellationToken;
    }

    public async Task<LoginAttemptOutcome> AttemptAsync(string username, string password, bool automatic, Func<Task> refreshPublicConfig, Func<LoginResult, Task<bool>> validateWorkstationClock)
    {
        try
        {
            if (!App.IsUiAutomationTest) await refreshPublicConfig();
            // The client is resolved only after the configuration refresh has finished.
            var currentApi = api();
            var result = await currentApi.LoginAsync(username, password, cancellationToken);
            // Clock validation is skipped offline and in UI automation tests; a false answer
            // yields a cancelled outcome with no message, not a failure.
            if (!currentApi.IsOfflineMode && !App.IsUiAutomationTest && !await validateWorkstationClock(result))
                return new LoginAttemptOutcome(null, "", false, false, true);
            return LoginAttemptOutcome.Success(result);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new LoginAttemptOutcome(null, "", false, false, true);
        }
        catch (TaskCanceledException ex)
        {
            // Reached when a TaskCanceledException occurs while the token is not cancelled, as an
            // HTTP timeout does, because the filtered catch above only takes token cancellation.
            // For automatic attempts the message is flagged as a notice and the password is
            // cleared.
            FileLogger.Error("Login timed out. User=" + FileLogger.SafeIdentifier(username), ex);
            return new LoginAttemptOutcome(null, automatic ? "Automatic sign-in could not reach PitPro POS. Sign in manually when the connection is ready." : "PitPro POS could not reach the server in time. Check the internet connection and try again.", automatic, automatic, false);
        }
        catch (HttpRequestException ex)
        {
            FileLogger.Error("Login connection failed. User=" + FileLogger.SafeIdentifier(username), ex);
            return new LoginAttemptOutcome(null, automatic ? "Automatic sign-in could not connect. Your saved account is still available for the next launch." : "PitPro POS could not connect. Check the internet connection and try again.", automatic, automatic, false);
        }
        catch (Exception ex)
        {
            FileLogger.Error("Login could not complete. User=" + FileLogger.SafeIdentifier(username), ex);
            string lockedProfileMessage = App.IsProductionLivePreview ? "Production backend" : "Staging backend";
            // In a deployment preview, an error whose message starts with the active backend
            // prefix ("Staging backend" when not in production live preview) is shown verbatim;
            // every other error gets a generic message.
            string messageToShow = App.IsDeploymentPreview && ex.Message.StartsWith(lockedProfileMessage, StringComparison.OrdinalIgnoreCase) ? ex.Message : automatic ? "Automatic sign-in was unavailable. Please sign in manually." : "Sign-in could not be completed. Please try again or contact support.";
            return new LoginAttemptOutcome(null, messageToShow, automatic, automatic, false);
        }
    }
}
