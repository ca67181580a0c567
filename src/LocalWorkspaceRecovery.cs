namespace MelreVo;

/// <summary>
/// The operator's way out when Windows can no longer unlock the protected local workspace: every
/// file of the store's folder (database, journals and the protected key) is copied into a dated
/// recovery folder beside it and verified byte for byte, and only then removed, so the next start
/// creates a fresh, empty workspace with a new key. Nothing is removed unless the whole copy
/// verified.
/// </summary>
public static class LocalWorkspaceRecovery
{
    public static async Task<LocalWorkspaceRecoveryResult> PreserveAndCreateFreshAsync(
        LocalWorkspaceSecurityException failure,
        NativeRuntimeProfile profile)
    {
        return await Task.Run(() =>
        {
            var workspaceDirectory = Path.GetDirectoryName(StoreDatabasePath(profile))!;
            var recoveryDirectory = Path.Combine(
                profile.DataDirectory,
                "workspace-recovery",
                DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(recoveryDirectory);

            var fileCount = 0;
            long byteCount = 0;
            var sources = Directory.EnumerateFiles(workspaceDirectory, "*", SearchOption.AllDirectories).ToArray();
            foreach (var source in sources)
            {
                var target = Path.Combine(recoveryDirectory, Path.GetRelativePath(workspaceDirectory, source));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target, overwrite: false);
                if (!SHA256.HashData(File.ReadAllBytes(source)).AsSpan().SequenceEqual(SHA256.HashData(File.ReadAllBytes(target))))
                {
                    throw new IOException("The preserved copy of " + source + " does not match the original. Nothing was removed.");
                }

                fileCount++;
                byteCount += new FileInfo(target).Length;
            }

            File.WriteAllText(
                Path.Combine(recoveryDirectory, "recovery.txt"),
                $"Preserved {DateTimeOffset.Now:O} after a Windows key-access failure.\nEnvironment: {profile.EnvironmentName}\nWorkspace: {workspaceDirectory}\nFailure: {failure.Failure}\n{failure}\n");

            foreach (var source in sources)
            {
                File.Delete(source);
            }

            return new LocalWorkspaceRecoveryResult(recoveryDirectory, fileCount, byteCount);
        });
    }

    /// <summary>
    /// The same store location App opens for this profile.
    /// </summary>
    private static string StoreDatabasePath(NativeRuntimeProfile profile)
    {
        var isolatedDirectory = profile.IsolatedDataDirectory;
        return new LocalSecureStore(
            !string.IsNullOrEmpty(isolatedDirectory) ? Path.Combine(isolatedDirectory, "local-store") : null,
            null).DatabasePath;
    }
}
