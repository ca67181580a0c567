/*
 * Sets the WPF stylus and pointer AppContext switches at startup. If startup fails inside the
 * legacy WISP stylus stack, it relaunches the executable once with a safe-input argument that
 * disables stylus and touch support. A JSON marker under local application data, kept per
 * environment, records each relaunch, and a marker under ten minutes old blocks another one. The
 * expected order is: ConfigureBeforeWpfWindow first, then TryStartSafeMode after
 * IsLegacyStylusStartupFailure matches an exception, and MarkWindowShown once a window has
 * appeared, which deletes the marker.
 */
using System.IO;
using System.Diagnostics;
using System.Text.Json;

namespace MelreVo;

public static class WpfInputStartupGuard
{
    /// <summary>
    /// This argument is stripped and re-added exactly once on relaunch, so it never appears twice
    /// on the command line.
    /// </summary>
    public const string SafeModeArgument = "--safe-input-recovery";
    private const string PointerSupportSwitch = "Switch.System.Windows.Input.Stylus.EnablePointerSupport";
    private const string DisableStylusSwitch = "Switch.System.Windows.Input.Stylus.DisableStylusAndTouchSupport";
    /// <summary>
    /// A marker older than this is deleted and no longer blocks a restart; for example, one written
    /// at 12:00 blocks until 12:10.
    /// </summary>
    private static readonly TimeSpan RecoveryWindow = TimeSpan.FromMinutes(10);

    public static bool SafeModeRequested(IReadOnlyList<string> arguments)
    {
        // The match ignores case, so "--SAFE-INPUT-RECOVERY" also counts; an empty argument list
        // gives false.
        return arguments.Any(argument => argument.Equals(SafeModeArgument, StringComparison.OrdinalIgnoreCase));
    }

    public static void ConfigureBeforeWpfWindow(IReadOnlyList<string> arguments)
    {
        var recoveryMode = SafeModeRequested(arguments);

        // Keep the pointer/WISP stack enabled normally so pen/pointer input works, but allow one bounded
        // same-process restart with stylus support disabled if a PC cannot initialize it.
        AppContext.SetSwitch(PointerSupportSwitch, !recoveryMode);
        // The two switches always take opposite values: a normal launch sets pointer support to
        // true and disabling to false, and recovery mode does the reverse.
        AppContext.SetSwitch(DisableStylusSwitch, recoveryMode);
    }

    public static bool IsLegacyStylusStartupFailure(Exception exception)
    {
        // Walks the InnerException chain. Each ToString includes the stack trace, so a match can
        // come from a frame name, not only from the message.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (IsLegacyStylusFailureText(current.ToString()))
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsLegacyStylusFailureText(string value)
    {
        // Ordinal, case-sensitive substring checks; any one of the three type names is enough.
        return value.Contains("System.Windows.Input.Tracing.StylusTraceLogger", StringComparison.Ordinal)
            || value.Contains("System.Windows.Input.WispTabletDevice", StringComparison.Ordinal)
            || value.Contains("System.Windows.Input.StylusWisp", StringComparison.Ordinal);
    }

    public static bool TryStartSafeMode(
        NativeRuntimeProfile profile,
        IReadOnlyList<string> currentArguments,
        string executablePath)
    {
        // Refusing when already in safe mode prevents a restart loop; a missing executable also
        // returns false before any marker is written.
        if (SafeModeRequested(currentArguments)
            || string.IsNullOrWhiteSpace(executablePath)
            || !File.Exists(executablePath))
        {
            return false;
        }

        var markerPath = MarkerPath(profile);
        if (RecentRecoveryExists(markerPath))
        {
            FileLogger.Warning(
                "Legacy WPF input recovery was not repeated because a bounded safe-input restart was already attempted.");
            return false;
        }

        try
        {
            // The null-forgiving operator holds because MarkerPath always combines a folder with a
            // file name.
            Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
            var marker = new InputRecoveryMarker(DateTimeOffset.UtcNow, Environment.ProcessId);
            // The marker is written to a side file and then moved over the real path, so a reader
            // finds either the old marker or a complete new one.
            var temporaryPath = markerPath + ".new";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(marker));
            File.Move(temporaryPath, markerPath, overwrite: true);

            var startInfo = new ProcessStartInfo(executablePath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory,
            };
            // Copies every argument except safe-mode ones, then appends a single safe-mode
            // argument at the end.
            foreach (var argument in currentArguments.Where(argument =>
                         !argument.Equals(SafeModeArgument, StringComparison.OrdinalIgnoreCase)))
            {
                startInfo.ArgumentList.Add(argument);
            }
            startInfo.ArgumentList.Add(SafeModeArgument);
            // The new process is not awaited; returning true only means Process.Start did not
            // throw.
            _ = Process.Start(startInfo);

            FileLogger.Warning(
                "PitPro POS restarted once with legacy WPF stylus support disabled after a WISP startup failure.");
            return true;
        }
        catch (Exception exception)
        {
            FileLogger.Error("PitPro POS could not start its bounded safe-input recovery.", exception);
            return false;
        }
    }

    public static void MarkWindowShown(NativeRuntimeProfile profile)
    {
        try
        {
            var markerPath = MarkerPath(profile);
            if (File.Exists(markerPath))
            {
                File.Delete(markerPath);
            }
        }
        catch (Exception exception)
        {
            FileLogger.Warning($"Safe-input recovery marker cleanup failed: {exception.Message}");
        }
    }

    private static bool RecentRecoveryExists(string markerPath)
    {
        try
        {
            if (!File.Exists(markerPath))
            {
                return false;
            }

            var marker = JsonSerializer.Deserialize<InputRecoveryMarker>(File.ReadAllText(markerPath));
            // A marker that deserializes to null, or one older than RecoveryWindow, falls through
            // and is deleted.
            if (marker is not null && marker.StartedUtc >= DateTimeOffset.UtcNow.Subtract(RecoveryWindow))
            {
                return true;
            }

            File.Delete(markerPath);
        }
        catch (Exception exception)
        {
            FileLogger.Warning($"Safe-input recovery marker could not be read: {exception.Message}");
            // An unreadable marker counts as recent, so read errors block a restart instead of
            // allowing one.
            return true;
        }

        return false;
    }

    private static string MarkerPath(NativeRuntimeProfile profile)
    {
        // Keeps only letters, digits, '-' and '_'; for example "QA Env/1" becomes "QAEnv1". A null
        // name, or one with nothing left after filtering, becomes "production".
        var environment = new string((profile.EnvironmentName ?? "production")
            .Where(character => char.IsLetterOrDigit(character) || character is '-' or '_')
            .ToArray());
        if (environment.Length == 0)
        {
            environment = "production";
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PitProPOS",
            "InputRecovery",
            environment,
            "wpf-input-recovery.json");
    }

    /// <summary>
    /// Serialized with the property names StartedUtc and ProcessId; RecentRecoveryExists reads only
    /// StartedUtc.
    /// </summary>
    private sealed record InputRecoveryMarker(DateTimeOffset StartedUtc, int ProcessId);
}
