/*
 * Blocks sign-in until the workstation clock and time zone match the server time and location zone
 * returned at login, unless the operator skips. EnsureValidAsync checks the clock through
 * WorkstationClockPolicy and shows WorkstationClockPromptWindow on a mismatch. On Fix Now it runs
 * RepairAsync and then checks again against an estimated server time. Each false return comes
 * after Application.Current.Shutdown, and true lets the caller continue. The skip flag is static,
 * so it lasts for the rest of the process but is not saved anywhere.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;

namespace MelreVo;

public static class WorkstationClockGuard
{
    /// <summary>
    /// Set once the operator skips. Later calls in the same process log the mismatch and return
    /// true without prompting again.
    /// </summary>
    private static bool skippedForCurrentProcess;

    public static async Task<bool> EnsureValidAsync(
        LoginResult login,
        Window owner,
        CancellationToken cancellationToken)
    {
        var checkedAt = DateTime.Now;
        // Started once so the repair duration can be added to the server time afterwards; unlike
        // DateTime.Now, it does not move when the repair corrects the clock.
        var elapsedTimer = Stopwatch.StartNew();
        var check = WorkstationClockPolicy.Evaluate(
            login.ServerLocalTime,
            login.LocationTimezone,
            checkedAt,
            TimeZoneInfo.Local.Id);

        if (check.IsValid)
            return true;

        if (skippedForCurrentProcess)
        {
            FileLogger.Warning(
                "Workstation clock remains incorrect after the operator skipped repair for this startup. " +
                $"DifferenceSeconds={check.Difference.TotalSeconds:0}; CurrentZone={TimeZoneInfo.Local.Id}; " +
                $"ExpectedZone={check.ExpectedTimeZone}");
            return true;
        }

        FileLogger.Warning(
            "Workstation clock warning shown. " +
            $"DifferenceSeconds={check.Difference.TotalSeconds:0}; CurrentZone={TimeZoneInfo.Local.Id}; " +
            $"ExpectedZone={check.ExpectedTimeZone}");

        var decision = WorkstationClockPromptWindow.Show(owner, check);
        if (decision == WorkstationClockDecision.SkipForThisStartup)
        {
            skippedForCurrentProcess = true;
            FileLogger.Warning(
                "Operator skipped workstation clock repair for this startup. " +
                $"DifferenceSeconds={check.Difference.TotalSeconds:0}; CurrentZone={TimeZoneInfo.Local.Id}; " +
                $"ExpectedZone={check.ExpectedTimeZone}");
            return true;
        }

        // Any decision other than Skip or Exit, which from the prompt means Fix Now, falls through
        // to the repair.
        if (decision == WorkstationClockDecision.Exit)
        {
            Application.Current.Shutdown();
            return false;
        }

        try
        {
            await RepairAsync(check.ExpectedTimeZone, cancellationToken);
            // Clearing the cached zone data makes TimeZoneInfo.Local report the zone just set,
            // both in the re-check and in the log lines below.
            TimeZoneInfo.ClearCachedData();
        }
        catch (Exception ex)
        {
            // This catch handles every RepairAsync failure: a refused elevation prompt, a non-zero
            // exit code, or cancellation through the token. Sign-in stays blocked and the app
            // shuts down.
            FileLogger.Error("Automatic workstation clock repair failed.", ex);
            MessageBox.Show(
                owner,
                "Windows could not correct the clock automatically. Sign-in remains blocked. Open Windows Date & time " +
                "settings, enable automatic time and the correct time zone, then restart SyviDex POS.",
                "Date and time still incorrect", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown();
            return false;
        }

        var repairElapsed = elapsedTimer.Elapsed;
        // Example: login reported 09:00:00 and the repair took 40 s, so the re-check compares
        // 09:00:40 with the corrected clock. An unparsable value becomes DateTime.MinValue, whose
        // difference is far beyond the allowance, so the re-check fails.
        var estimatedServerNow = DateTime.TryParse(login.ServerLocalTime, CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces, out var originalServerTime)
                ? originalServerTime.Add(repairElapsed)
                : DateTime.MinValue;
        var repair = WorkstationClockPolicy.Evaluate(
            estimatedServerNow.ToString("O", CultureInfo.InvariantCulture),
            login.LocationTimezone,
            DateTime.Now,
            TimeZoneInfo.Local.Id);

        FileLogger.Info(
            $"Workstation clock repair completed. Valid={repair.IsValid}; DifferenceSeconds={repair.Difference.TotalSeconds:0}; " +
            $"Zone={TimeZoneInfo.Local.Id}");

        if (repair.IsValid)
            return true;

        MessageBox.Show(
            owner,
            "Windows completed the repair request, but the store time still could not be verified. Sign-in remains blocked " +
            "until the workstation date, time, and time zone are corrected.",
            "Date and time still incorrect", MessageBoxButton.OK, MessageBoxImage.Error);
        Application.Current.Shutdown();
        return false;
    }

    private static async Task RepairAsync(string expectedTimeZone, CancellationToken cancellationToken)
    {
        // Doubling single quotes keeps the id intact inside PowerShell's single-quoted string
        // literal.
        var escapedTimeZone = expectedTimeZone.Replace("'", "''", StringComparison.Ordinal);
        // The zone is changed only when the id is non-empty and installed on this machine.
        // Otherwise only the time service and resync steps run.
        var timeZoneCommand = escapedTimeZone.Length > 0
            && TimeZoneInfo.TryFindSystemTimeZoneById(expectedTimeZone, out _)
            ? $"Set-TimeZone -Id '{escapedTimeZone}'; "
            : "";
        var syncCommand =
            $"{timeZoneCommand}Set-Service W32Time -StartupType Automatic; Start-Service W32Time; w32tm.exe /resync /force";

        var process = Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -NonInteractive -WindowStyle Hidden -Command \"{syncCommand.Replace("\"", "`\"")}\"",
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        });

        // With shell execute, Process.Start can return null when no new process is started.
        if (process is null)
            throw new InvalidOperationException("Windows did not start the clock repair.");

        using (process)
        {
            await process.WaitForExitAsync(cancellationToken);
            // A non-zero exit code becomes an exception, and the caller handles it like any other
            // repair failure.
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"Windows clock repair returned exit code {process.ExitCode}.");
        }
    }
}
