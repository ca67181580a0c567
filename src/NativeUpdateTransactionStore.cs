namespace MelreVo;

/// <summary>
/// Remembers, per channel, what happened to each update release: staging failures, installs
/// started, and whether the relaunched build reached a stable main window. It lets the updater
/// stop a release that keeps failing instead of restarting the workstation in a loop.
/// </summary>
public static class NativeUpdateTransactionStore
{
    /// <summary>
    /// A release is paused after this many failed stagings, or this many installs that never
    /// confirmed a stable start, within SuppressionWindow.
    /// </summary>
    internal const int MaxPreparationFailures = 3;
    internal const int MaxUnconfirmedInstalls = 2;
    internal static readonly TimeSpan SuppressionWindow = TimeSpan.FromHours(24);

    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static void RecordPreparationFailure(NativeRuntimeProfile profile, UpdateManifest manifest, string error)
    {
        Update(profile, records =>
        {
            var record = RecordFor(records, manifest);
            record.PreparationFailures++;
            record.LastError = Trim(error);
            record.LastAttemptUtc = DateTimeOffset.UtcNow;
        });
    }

    /// <summary>
    /// Called just before the updater replaces the executable; the transaction id travels to the
    /// relaunched build as --update-transaction=.
    /// </summary>
    internal static void RecordInstallStarted(NativeRuntimeProfile profile, UpdateManifest manifest, string transactionId, string stagedSha256)
    {
        Update(profile, records =>
        {
            var record = RecordFor(records, manifest);
            record.InstallAttempts++;
            record.TransactionId = transactionId;
            record.InstalledSha256 = stagedSha256;
            record.Phase = "installing";
            record.LastAttemptUtc = DateTimeOffset.UtcNow;
        });
    }

    public static void RecordWindowVisible(NativeRuntimeProfile profile, string transactionId, string? executablePath)
    {
        SetPhase(profile, transactionId, executablePath, "window_visible");
    }

    /// <summary>
    /// Confirms the install only when the running executable is the build that was staged;
    /// any other file counts as a failed install.
    /// </summary>
    public static void CompleteStartup(NativeRuntimeProfile profile, string transactionId, string? executablePath)
    {
        SetPhase(profile, transactionId, executablePath, "confirmed");
    }

    /// <summary>
    /// True, with the reason to show, while the release has failed too often within the window. A
    /// release with a different SHA-256 is a new build and starts from zero.
    /// </summary>
    public static bool ShouldSuppress(NativeRuntimeProfile profile, UpdateManifest manifest, out string reason)
    {
        reason = "";
        UpdateTransactionRecord? record;
        lock (Gate)
        {
            record = Load(profile).FirstOrDefault(candidate => Matches(candidate, manifest));
        }

        if (record is null || record.LastAttemptUtc < DateTimeOffset.UtcNow - SuppressionWindow)
        {
            return false;
        }

        var unconfirmedInstalls = record.InstallAttempts - record.ConfirmedInstalls;
        if (record.PreparationFailures >= MaxPreparationFailures)
        {
            reason = $"Update {manifest.Version} could not be downloaded and verified after {record.PreparationFailures} attempts. Automatic retries are paused until {(record.LastAttemptUtc + SuppressionWindow).ToLocalTime():g}. Last error: {record.LastError}";
            return true;
        }

        if (unconfirmedInstalls >= MaxUnconfirmedInstalls)
        {
            reason = $"Update {manifest.Version} was installed {unconfirmedInstalls} times without a stable restart. Automatic installs are paused until {(record.LastAttemptUtc + SuppressionWindow).ToLocalTime():g} to prevent a restart loop.";
            return true;
        }

        return false;
    }

    private static void SetPhase(NativeRuntimeProfile profile, string transactionId, string? executablePath, string phase)
    {
        if (string.IsNullOrWhiteSpace(transactionId))
        {
            return;
        }

        Update(profile, records =>
        {
            var record = records.FirstOrDefault(candidate => candidate.TransactionId == transactionId);
            if (record is null)
            {
                FileLogger.Warning("Native update transaction was not found. Transaction=" + transactionId);
                return;
            }

            if (record.Phase == "confirmed")
            {
                return;
            }

            var runningSha256 = string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath)
                ? ""
                : Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(executablePath)));
            if (!string.Equals(runningSha256, record.InstalledSha256, StringComparison.OrdinalIgnoreCase))
            {
                record.Phase = "executable_mismatch";
                record.LastError = "The restarted executable is not the staged update. Path=" + executablePath;
                FileLogger.Warning("Native update restart ran a different executable. Transaction=" + transactionId + "; Path=" + executablePath);
                return;
            }

            record.Phase = phase;
            if (phase == "confirmed")
            {
                record.ConfirmedInstalls++;
                FileLogger.Info("Native update startup confirmed. Version=" + record.Version + "; Transaction=" + transactionId);
            }
        });
    }

    private static UpdateTransactionRecord RecordFor(List<UpdateTransactionRecord> records, UpdateManifest manifest)
    {
        var record = records.FirstOrDefault(candidate => Matches(candidate, manifest));
        if (record is null)
        {
            record = new UpdateTransactionRecord { Version = manifest.Version, Sha256 = manifest.Sha256 };
            records.Add(record);
        }

        return record;
    }

    private static bool Matches(UpdateTransactionRecord record, UpdateManifest manifest) =>
        string.Equals(record.Version, manifest.Version, StringComparison.OrdinalIgnoreCase)
        && string.Equals(record.Sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase);

    private static void Update(NativeRuntimeProfile profile, Action<List<UpdateTransactionRecord>> change)
    {
        lock (Gate)
        {
            var records = Load(profile);
            change(records);
            var path = StorePath(profile);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written beside and moved into place, so a crash never leaves half a file.
            File.WriteAllText(path + ".new", JsonSerializer.Serialize(records, JsonOptions));
            File.Move(path + ".new", path, overwrite: true);
        }
    }

    private static List<UpdateTransactionRecord> Load(NativeRuntimeProfile profile)
    {
        var path = StorePath(profile);
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<List<UpdateTransactionRecord>>(File.ReadAllText(path), JsonOptions) ?? []
                : [];
        }
        catch (JsonException exception)
        {
            // An unreadable history only forgets earlier failures; it never blocks an update.
            FileLogger.Warning("Native update transaction history was unreadable and was reset: " + exception.Message);
            return [];
        }
    }

    private static string StorePath(NativeRuntimeProfile profile) =>
        Path.Combine(profile.DataDirectory, "native-updates", "transactions.json");

    private static string Trim(string value) =>
        value.Length > 600 ? value[..600] : value;

    private sealed class UpdateTransactionRecord
    {
        public string Version { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public int PreparationFailures { get; set; }
        public int InstallAttempts { get; set; }
        public int ConfirmedInstalls { get; set; }
        public string TransactionId { get; set; } = "";
        public string InstalledSha256 { get; set; } = "";
        public string Phase { get; set; } = "";
        public string LastError { get; set; } = "";
        public DateTimeOffset LastAttemptUtc { get; set; }
    }
}
