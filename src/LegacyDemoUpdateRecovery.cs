namespace MelreVo;

/// <summary>
/// Demo builds made before demo workstations were isolated took updates through the production
/// updater, which left the newer build beside the executable as "name.update.exe". Demo builds no
/// longer replace themselves, so such a file would never be applied: when it is a newer build,
/// this hands it to the same replace-and-restart script the updater uses and tells the caller to
/// exit; an older or equal leftover is removed.
/// </summary>
public static class LegacyDemoUpdateRecovery
{
    /// <summary>
    /// A null startProcess starts the script with Process.Start.
    /// </summary>
    public static bool TryRecoverAndRestart(
        string? processPath,
        string[] arguments,
        Func<ProcessStartInfo, Process?>? startProcess)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(processPath)
                || !File.Exists(processPath)
                || !NativeRuntimeProfile.Resolve(processPath, "", "", "", "").IsDemo)
            {
                return false;
            }

            var stagedPath = Path.Combine(
                Path.GetDirectoryName(processPath)!,
                Path.GetFileNameWithoutExtension(processPath) + ".update.exe");
            if (!File.Exists(stagedPath))
            {
                return false;
            }

            if (!UpdateService.TryParseVersion(FileVersionInfo.GetVersionInfo(stagedPath).FileVersion, out var stagedVersion)
                || !UpdateService.TryParseVersion(FileVersionInfo.GetVersionInfo(processPath).FileVersion, out var currentVersion)
                || stagedVersion <= currentVersion)
            {
                FileLogger.Info("Legacy demo update file is not newer than the running build and was removed. File=" + stagedPath);
                File.Delete(stagedPath);
                return false;
            }

            var scriptPath = Path.Combine(Path.GetTempPath(), "LegacyDemoUpdate-" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + ".ps1");
            File.WriteAllText(scriptPath, UpdateService.ReplaceScript);
            var startInfo = UpdateService.ReplaceScriptStartInfo(scriptPath, stagedPath, processPath, string.Join(" ", arguments));
            if ((startProcess ?? Process.Start)(startInfo) is null)
            {
                return false;
            }

            FileLogger.Warning($"Legacy demo update recovered. Staged={stagedVersion}; Running={currentVersion}; Executable={processPath}");
            return true;
        }
        catch (Exception exception)
        {
            FileLogger.Error("Legacy demo update recovery failed; the running build continues.", exception);
            return false;
        }
    }
}
