using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace MelreVo;

/// <summary>
/// Lets the local launcher move this station to another environment (channel). The launcher
/// leaves a switch request in the shared data folder; once no payment or other work is in flight
/// the window shows the switch overlay, answers with an acknowledgement that echoes the request's
/// command id, nonce and target, and closes so the launcher can start the target environment. A
/// request that expires first is answered as not safe to restart.
/// </summary>
internal static class EnvironmentSwitchCoordinator
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private static string SwitchDirectory => Path.Combine(NativeRuntimeProfile.DataRoot(), "environment-switch");
    private static string RequestPath => Path.Combine(SwitchDirectory, "request.json");
    private static string AcknowledgementPath => Path.Combine(SwitchDirectory, "acknowledgement.json");

    internal static void Attach(MainWindow __mainWindow)
    {
        long answeredCommandId = 0;
        var timer = new DispatcherTimer(DispatcherPriority.Background, __mainWindow.Dispatcher) { Interval = PollInterval };
        timer.Tick += (_, _) =>
        {
            if (ReadRequest() is not { } request || request.CommandId == answeredCommandId)
            {
                return;
            }

            if (!DateTimeOffset.TryParse(request.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expiresAt) ||
                expiresAt <= DateTimeOffset.UtcNow)
            {
                answeredCommandId = request.CommandId;
                Acknowledge(request, safeToRestart: false);
                return;
            }

            // The same waits as the store-midnight logout: an action, the payment screen or any
            // open prompt defers the switch to a later tick.
            if (__mainWindow.isBusy ||
                __mainWindow.currentScreen == "payment-pos" ||
                __mainWindow.IsModalOverlayActiveExcludingEnvironmentSwitch())
            {
                return;
            }

            answeredCommandId = request.CommandId;
            __mainWindow.EnvironmentSwitchScreen.IsVisible = true;
            if (!Acknowledge(request, safeToRestart: true))
            {
                __mainWindow.EnvironmentSwitchScreen.IsVisible = false;
                return;
            }

            timer.Stop();
            FileLogger.Info($"Environment switch acknowledged. Command={request.CommandId}; Target={FileLogger.SafeIdentifier(request.TargetEnvironment)}; Version={FileLogger.SafeIdentifier(request.TargetVersion)}");
            Application.Current.Shutdown();
        };
        __mainWindow.Closed += (_, _) => timer.Stop();
        timer.Start();
    }

    /// <summary>
    /// Null when there is no request, or while it is still being written.
    /// </summary>
    private static LocalEnvironmentSwitchRequest? ReadRequest()
    {
        try
        {
            return File.Exists(RequestPath)
                ? JsonSerializer.Deserialize<LocalEnvironmentSwitchRequest>(File.ReadAllText(RequestPath), JsonOptions)
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static bool Acknowledge(LocalEnvironmentSwitchRequest request, bool safeToRestart)
    {
        var acknowledgement = new LocalEnvironmentSwitchAcknowledgement(
            request.CommandId,
            request.Nonce,
            request.TargetEnvironment,
            safeToRestart,
            DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        try
        {
            // Written beside and then moved, so the launcher never reads half an answer.
            var temporary = AcknowledgementPath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(acknowledgement, JsonOptions));
            File.Move(temporary, AcknowledgementPath, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            FileLogger.Warning($"Environment switch command {request.CommandId} could not be answered: {exception.Message}");
            return false;
        }
    }
}
