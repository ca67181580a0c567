namespace MelreVo;

/// <summary>
/// A single-file build started from anywhere else (a download folder, a USB stick) is copied
/// into the per-user managed install folder of its channel and started from there, so updates,
/// shortcuts and the single-instance names always refer to one executable.
/// </summary>
public static class ManagedNativeInstall
{
    /// <summary>
    /// False for builds that run from their build output (their assemblies sit beside the
    /// executable and cannot be moved as one file) and for a process already in the managed folder.
    /// </summary>
    public static bool RequiresManagedLaunch(NativeRuntimeProfile profile)
    {
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath)
            || !File.Exists(processPath)
            || !string.IsNullOrEmpty(typeof(ManagedNativeInstall).Assembly.Location))
        {
            return false;
        }

        return !string.Equals(
            Path.GetFullPath(processPath),
            Path.GetFullPath(ManagedExecutablePath(profile, processPath)),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies this executable over the managed one unless both are already identical, starts the
    /// managed copy with the same arguments and returns true; any failure is logged and returns
    /// false so startup continues in place.
    /// </summary>
    public static bool EnsureManagedLaunch(NativeRuntimeProfile profile, string[] arguments)
    {
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath))
        {
            return false;
        }

        var managedPath = ManagedExecutablePath(profile, processPath);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(managedPath)!);
            if (!File.Exists(managedPath)
                || !SHA256.HashData(File.ReadAllBytes(managedPath)).AsSpan().SequenceEqual(SHA256.HashData(File.ReadAllBytes(processPath))))
            {
                File.Copy(processPath, managedPath, overwrite: true);
            }

            var startInfo = new ProcessStartInfo(managedPath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(managedPath)!
            };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            if (Process.Start(startInfo) is null)
            {
                return false;
            }

            FileLogger.Info("Managed native install launched. Source=" + processPath + "; Managed=" + managedPath);
            return true;
        }
        catch (Exception exception)
        {
            FileLogger.Error("Managed native install could not be prepared; continuing from " + processPath + ".", exception);
            return false;
        }
    }

    /// <summary>
    /// %LOCALAPPDATA%\Programs\(name) for production and ...\(name)\(channel) for the others, with
    /// the executable's own file name.
    /// </summary>
    private static string ManagedExecutablePath(NativeRuntimeProfile profile, string processPath)
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            NativeRuntimeProfile.DataFolderName);
        if (!profile.IsProduction)
        {
            directory = Path.Combine(directory, profile.EnvironmentName);
        }

        return Path.Combine(directory, Path.GetFileName(processPath));
    }
}
