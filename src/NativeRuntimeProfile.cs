namespace MelreVo;

/// <summary>
/// The channel this process runs in, resolved from the executable name and the start arguments.
/// Production keeps the legacy storage (IsolatedDataDirectory null) and the unsuffixed
/// single-instance names; every other channel gets its own data folder and suffix and never
/// replaces itself or takes its host from the public config.
/// </summary>
public sealed record NativeRuntimeProfile(
    string EnvironmentName,
    string InstanceSuffix,
    string? IsolatedDataDirectory,
    bool AllowsNativeUpdates,
    bool AllowsPublicConfigRefresh)
{
    public const string Production = "production";

    public bool IsProduction => EnvironmentName == Production;
    public bool IsDemo => EnvironmentName == "demo";
    public bool IsStaging => EnvironmentName == "staging";
    public bool IsBeta => EnvironmentName == "beta";

    /// <summary>
    /// The first rule that applies wins: a UI automation run, then a deployment preview, then the
    /// --runtime-channel argument, then a "demo", "staging" or "beta" word in the executable name
    /// (e.g. "Shop.Demo.exe"), then the first label of the --runtime-url host (e.g.
    /// "https://beta.example.com"). Anything else is production. Production allows public config
    /// refresh only without a --runtime-url, which pins the host for the run.
    /// </summary>
    public static NativeRuntimeProfile Resolve(
        string? processPath,
        string baseUrl,
        string previewBuildId,
        string uiTestRunId,
        string channel)
    {
        if (!string.IsNullOrWhiteSpace(uiTestRunId))
        {
            var runId = SafeSegment(uiTestRunId);
            // Automation runs are throwaway, so their data lives under the temporary folder.
            return new NativeRuntimeProfile(
                "ui-test",
                ".UiTest." + runId,
                Path.Combine(Path.GetTempPath(), DataFolderName + "-ui-tests", runId),
                false,
                false);
        }

        if (!string.IsNullOrWhiteSpace(previewBuildId))
        {
            var buildId = SafeSegment(previewBuildId);
            return new NativeRuntimeProfile(
                "preview",
                ".Preview." + buildId,
                Path.Combine(DataRoot(), "previews", buildId),
                false,
                false);
        }

        var environment = KnownChannel(channel)
            ?? ChannelFromExecutable(processPath)
            ?? ChannelFromHost(baseUrl);
        if (environment is null)
        {
            return new NativeRuntimeProfile(Production, "", null, true, string.IsNullOrWhiteSpace(baseUrl));
        }

        return new NativeRuntimeProfile(
            environment,
            "." + char.ToUpperInvariant(environment[0]) + environment[1..],
            Path.Combine(DataRoot(), "channels", environment),
            false,
            false);
    }

    /// <summary>
    /// The folder under LocalApplicationData that production keeps its data in; isolated channels
    /// live below it.
    /// </summary>
    internal const string DataFolderName = "IxraRen";

    internal static string DataRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataFolderName);

    /// <summary>
    /// The data folder of this profile: its isolated folder, or the legacy production folder.
    /// </summary>
    internal string DataDirectory => IsolatedDataDirectory is { Length: > 0 } isolated ? isolated : DataRoot();

    private static string? KnownChannel(string? value)
    {
        var channel = (value ?? "").Trim().ToLowerInvariant();
        return channel is "demo" or "staging" or "beta" ? channel : null;
    }

    private static string? ChannelFromExecutable(string? processPath)
    {
        if (string.IsNullOrWhiteSpace(processPath))
        {
            return null;
        }

        return Path.GetFileNameWithoutExtension(processPath)
            .Split(['.', '-', '_', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(KnownChannel)
            .FirstOrDefault(channel => channel is not null);
    }

    private static string? ChannelFromHost(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        return KnownChannel(uri.Host.Split('.')[0]);
    }

    private static string SafeSegment(string value) =>
        new(value.Where(character => char.IsLetterOrDigit(character) || character is '-' or '_').Take(80).ToArray());
}
