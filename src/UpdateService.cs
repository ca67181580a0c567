namespace MelreVo;

/// <summary>
/// Reads the update manifest named by the settings, stages a newer build after checking its
/// SHA-256 (and signer, when the manifest says it is signed), and hands the staged build to a
/// script that swaps it in once this process has exited. Hosts come only from the settings.
/// </summary>
public sealed class UpdateService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;
    private readonly AppSettings settings;
    private readonly NativeRuntimeProfile? profile;

    /// <summary>
    /// A null profile means the profile the application resolved at startup.
    /// </summary>
    public UpdateService(HttpClient http, AppSettings settings, NativeRuntimeProfile? profile = null)
    {
        this.http = http;
        this.settings = settings;
        this.profile = profile;
    }

    /// <summary>
    /// Set when the last check found a newer release that the transaction store has paused;
    /// empty otherwise.
    /// </summary>
    public string LastUpdateSuppressionReason { get; private set; } = "";

    /// <summary>
    /// Returns the manifest only when it names a version newer than this build; an equal or older
    /// version, or a paused release, returns null. A manifest that cannot be read, or whose
    /// download URL or SHA-256 is not usable, throws, so the caller reports a failed check.
    /// </summary>
    public async Task<UpdateManifest?> CheckAsync(CancellationToken cancellationToken)
    {
        LastUpdateSuppressionReason = "";
        var manifest = await ReadManifestAsync(cancellationToken)
            ?? throw new InvalidDataException("The update manifest was empty.");
        if (!TryParseVersion(manifest.Version, out var offered))
        {
            throw new InvalidDataException("The update manifest version '" + manifest.Version + "' is not a version number.");
        }

        if (offered <= CurrentVersion())
        {
            return null;
        }

        if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var download)
            || (download.Scheme != Uri.UriSchemeHttps && download.Scheme != Uri.UriSchemeHttp))
        {
            throw new InvalidDataException("The update manifest has no usable download URL.");
        }

        if (!IsSha256(manifest.Sha256))
        {
            throw new InvalidDataException("The update manifest has no valid SHA-256 for the download.");
        }

        if (NativeUpdateTransactionStore.ShouldSuppress(Profile(), manifest, out var reason))
        {
            LastUpdateSuppressionReason = reason;
            FileLogger.Warning("Native update suppressed. Version=" + manifest.Version + "; Reason=" + reason);
            return null;
        }

        return manifest;
    }

    /// <summary>
    /// Downloads the build into the channel's staging folder (a matching file already there is
    /// reused) and checks its SHA-256, then its signer when the manifest is signed. A file that
    /// fails a check is deleted and the method throws.
    /// </summary>
    public async Task<PreparedUpdate> PrepareUpdateAsync(UpdateManifest manifest, CancellationToken cancellationToken)
    {
        if (!TryParseVersion(manifest.Version, out var version))
        {
            throw new InvalidDataException("The update manifest version '" + manifest.Version + "' is not a version number.");
        }

        var stagingDirectory = Path.Combine(Profile().DataDirectory, "native-updates", version.ToString());
        Directory.CreateDirectory(stagingDirectory);
        var stagedPath = Path.Combine(stagingDirectory, ExecutableName());
        if (!File.Exists(stagedPath) || !string.Equals(await HashFileAsync(stagedPath, cancellationToken), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            var downloadPath = stagedPath + ".download";
            using (var response = await http.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var target = File.Create(downloadPath);
                await source.CopyToAsync(target, cancellationToken);
            }

            File.Move(downloadPath, stagedPath, overwrite: true);
        }

        var sha256 = await HashFileAsync(stagedPath, cancellationToken);
        if (!string.Equals(sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(stagedPath);
            throw new InvalidDataException($"The downloaded update {manifest.Version} does not match the SHA-256 in the manifest.");
        }

        if (string.Equals(manifest.SigningStatus, "signed", StringComparison.OrdinalIgnoreCase))
        {
            await VerifySignerAsync(manifest, stagedPath, cancellationToken);
        }

        FileLogger.Info("Native update staged. Version=" + manifest.Version + "; Path=" + stagedPath + "; Signing=" + manifest.SigningStatus);
        return new PreparedUpdate(manifest, stagingDirectory, stagedPath, sha256, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Checks the staged file again, records the install, copies it beside the running executable
    /// under the "name.update.exe" name and starts a PowerShell script that waits for this process
    /// to exit, replaces the executable and starts it with --update-transaction=. The caller shuts
    /// down right after.
    /// </summary>
    public async Task ApplyPreparedUpdateAndRestartAsync(PreparedUpdate prepared, CancellationToken cancellationToken)
    {
        var currentPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentPath) || !File.Exists(currentPath))
        {
            throw new InvalidOperationException("The running executable could not be found, so the update cannot replace it.");
        }

        if (!string.Equals(await HashFileAsync(prepared.DownloadedExePath, cancellationToken), prepared.VerifiedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The staged update changed after it was verified. Check for updates again.");
        }

        var directory = Path.GetDirectoryName(currentPath)!;
        var updatePath = Path.Combine(directory, Path.GetFileNameWithoutExtension(currentPath) + ".update.exe");
        File.Copy(prepared.DownloadedExePath, updatePath, overwrite: true);

        var transactionId = Guid.NewGuid().ToString("N");
        NativeUpdateTransactionStore.RecordInstallStarted(Profile(), prepared.Manifest, transactionId, prepared.VerifiedSha256);
        var scriptPath = Path.Combine(Path.GetTempPath(), "NativeUpdate-" + transactionId + ".ps1");
        await File.WriteAllTextAsync(scriptPath, ReplaceScript, cancellationToken);

        _ = Process.Start(ReplaceScriptStartInfo(scriptPath, updatePath, currentPath, RelaunchArguments(transactionId))) ?? throw new InvalidOperationException("Windows could not start the update installer.");
        FileLogger.Info("Native update installer started. Version=" + prepared.Manifest.Version + "; Transaction=" + transactionId);
    }

    /// <summary>
    /// Reads "public-config.json" beside the update manifest. A missing file gives null so the
    /// caller can fall back to the manifest's copy.
    /// </summary>
    public async Task<NativePublicConfig?> FetchPublicConfigAsync(CancellationToken cancellationToken)
    {
        if (ManifestUri() is not { } manifestUri)
        {
            return null;
        }

        using var response = await http.GetAsync(new Uri(manifestUri, "public-config.json"), cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        return JsonSerializer.Deserialize<NativePublicConfig>(await response.Content.ReadAsStringAsync(cancellationToken), JsonOptions);
    }

    /// <summary>
    /// The "publicConfig" object of the update manifest, or null when the manifest has none.
    /// </summary>
    public async Task<NativePublicConfig?> FetchManifestPublicConfigAsync(CancellationToken cancellationToken)
    {
        if (ManifestUri() is not { } manifestUri)
        {
            return null;
        }

        using var document = JsonDocument.Parse(await http.GetStringAsync(manifestUri, cancellationToken));
        return document.RootElement.ValueKind == JsonValueKind.Object
               && document.RootElement.TryGetProperty("publicConfig", out var config)
               && config.ValueKind == JsonValueKind.Object
            ? config.Deserialize<NativePublicConfig>(JsonOptions)
            : null;
    }

    /// <summary>
    /// "1.2" equals "1.2.0.0", a leading "v" is ignored, and parts compare as numbers, so 1.10
    /// is newer than 1.9.
    /// </summary>
    internal static bool TryParseVersion(string? value, out Version version)
    {
        var text = (value ?? "").Trim().TrimStart('v', 'V');
        if (!Version.TryParse(text, out var parsed))
        {
            version = new Version(0, 0);
            return false;
        }

        version = Normalize(parsed);
        return true;
    }

    private static Version CurrentVersion() =>
        Normalize(typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0));

    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    private async Task<UpdateManifest?> ReadManifestAsync(CancellationToken cancellationToken)
    {
        var manifestUri = ManifestUri() ?? throw new InvalidOperationException("No update manifest URL or app URL is configured.");
        return JsonSerializer.Deserialize<UpdateManifest>(await http.GetStringAsync(manifestUri, cancellationToken), JsonOptions);
    }

    /// <summary>
    /// The signer certificate embedded in the file must carry the manifest's thumbprint; when the
    /// manifest also names a certificate file, that file must match its SHA-256 and the same
    /// thumbprint.
    /// </summary>
    private async Task VerifySignerAsync(UpdateManifest manifest, string stagedPath, CancellationToken cancellationToken)
    {
        var expected = NormalizeThumbprint(manifest.SigningThumbprint);
        if (expected.Length == 0)
        {
            throw new InvalidDataException("The signed update manifest has no signing thumbprint.");
        }

#pragma warning disable SYSLIB0057
        using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(stagedPath));
#pragma warning restore SYSLIB0057
        if (!string.Equals(NormalizeThumbprint(signer.Thumbprint), expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The update is not signed by the certificate named in the manifest.");
        }

        if (!string.IsNullOrWhiteSpace(manifest.SigningCertificateUrl))
        {
            var certificateBytes = await http.GetByteArrayAsync(manifest.SigningCertificateUrl, cancellationToken);
            using var published = X509CertificateLoader.LoadCertificate(certificateBytes);
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(certificateBytes)), manifest.SigningCertificateSha256.Trim(), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(NormalizeThumbprint(published.Thumbprint), expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The published signing certificate does not match the update manifest.");
            }
        }
    }

    /// <summary>
    /// The manifest URL from the settings; when it is blank, the app URL's
    /// "/storage/native-tech/update-manifest.json", as the public config refresh derives it.
    /// </summary>
    private Uri? ManifestUri()
    {
        var text = string.IsNullOrWhiteSpace(settings.UpdateManifestUrl)
            ? settings.BaseUrl.TrimEnd('/') + "/storage/native-tech/update-manifest.json"
            : settings.UpdateManifestUrl.Trim();
        return Uri.TryCreate(text, UriKind.Absolute, out var manifestUri)
               && (manifestUri.Scheme == Uri.UriSchemeHttps || manifestUri.Scheme == Uri.UriSchemeHttp)
            ? manifestUri
            : null;
    }

    private NativeRuntimeProfile Profile() => profile ?? StartupProfile();

    private static NativeRuntimeProfile StartupProfile() => App.RuntimeProfile;

    /// <summary>
    /// The runtime arguments of this launch are carried over, so the relaunched build stays on the
    /// same channel and host.
    /// </summary>
    private static string RelaunchArguments(string transactionId)
    {
        var kept = Environment.GetCommandLineArgs().Skip(1)
            .Where(argument => argument.StartsWith("--runtime-url=", StringComparison.OrdinalIgnoreCase)
                || argument.StartsWith("--runtime-channel=", StringComparison.OrdinalIgnoreCase));
        return string.Join(" ", kept.Append("--update-transaction=" + transactionId));
    }

    private static string ExecutableName() =>
        Path.GetFileName(Environment.ProcessPath) is { Length: > 0 } name ? name : "update.exe";

    private static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);

    private static string NormalizeThumbprint(string? value) =>
        new((value ?? "").Where(Uri.IsHexDigit).ToArray());

    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
    }

    internal static string PowerShellPath()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell",
            "v1.0",
            "powershell.exe");
        return File.Exists(path) ? path : "powershell.exe";
    }

    /// <summary>
    /// Starts ReplaceScript (written to scriptPath) hidden, to put source in place of target once
    /// this process has exited and start it with the given arguments.
    /// </summary>
    internal static ProcessStartInfo ReplaceScriptStartInfo(string scriptPath, string source, string target, string arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = PowerShellPath(),
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        foreach (var argument in new[]
        {
            "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", scriptPath,
            "-Source", source,
            "-Target", target,
            "-ProcessId", Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
            "-Arguments", arguments
        })
        {
            startInfo.ArgumentList.Add(argument);
        }

        return startInfo;
    }

    /// <summary>
    /// Waits up to 60 seconds for the old process, then tries the copy for about 20 seconds while
    /// the file may still be locked. On success the copy beside the target is removed; on failure
    /// it stays, so launching it completes the replacement.
    /// </summary>
    internal const string ReplaceScript = "param(\n    [Parameter(Mandatory=$true)][string]$Source,\n    [Parameter(Mandatory=$true)][string]$Target,\n    [Parameter(Mandatory=$true)][int]$ProcessId,\n    [string]$Arguments = \"\"\n)\n\n$ErrorActionPreference = \"SilentlyContinue\"\nWait-Process -Id $ProcessId -Timeout 60\nfor ($attempt = 0; $attempt -lt 80; $attempt++) {\n    try {\n        Copy-Item -LiteralPath $Source -Destination $Target -Force -ErrorAction Stop\n        Remove-Item -LiteralPath $Source -Force\n        if ($Arguments) { Start-Process -FilePath $Target -ArgumentList $Arguments } else { Start-Process -FilePath $Target }\n        break\n    } catch {\n        Start-Sleep -Milliseconds 250\n    }\n}\nRemove-Item -LiteralPath $MyInvocation.MyCommand.Path -Force";
}
