namespace MelreVo;

/// <summary>
/// The Windows key that protects the local workspace could not be reached. Startup turns it into
/// the workspace recovery window and never resets the data on its own. Failure is the short
/// reason shown there.
/// </summary>
public sealed class LocalWorkspaceSecurityException : Exception
{
    public LocalWorkspaceSecurityException(string failure, Exception? innerException = null)
        : base("The protected local workspace key could not be reached: " + failure, innerException)
    {
        Failure = failure;
    }

    public string Failure { get; }
}

/// <summary>
/// The recovery window's choice. Exit is the default, so closing the window exits. Retry is the
/// same choice as RetryOriginal and ResetWithBackup the same as StartFresh, which follows a
/// preserved backup.
/// </summary>
public enum WorkspaceRecoveryDecision
{
    Exit,
    RetryOriginal,
    StartFresh,
    Retry = RetryOriginal,
    ResetWithBackup = StartFresh
}

/// <summary>
/// Where the unreadable workspace was preserved and how much of it was copied and verified.
/// </summary>
public sealed record LocalWorkspaceRecoveryResult(
    string RecoveryDirectory,
    int PreservedFileCount,
    long PreservedByteCount);
