/*
 * Checks the self-update flow against an in-memory HTTP handler: which manifest versions are
 * offered, which manifests are rejected, when a release is paused after failed staging or after
 * installs that never restart into the staged build, and whether a staged download is kept only
 * when its hash matches. Every service is built by Service, which serves a serialized manifest at
 * ManifestUrl and the fixed Build bytes for any other request. The pause tests record failures and
 * installs in a fresh profile first and only then build or query the service, so each test starts
 * from its own history.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class UpdateServiceTests
{
    /// <summary>
    /// The fake handler tells a manifest request from a build download only by an exact match on
    /// this absolute URI.
    /// </summary>
    private const string ManifestUrl = "https://updates.example.test/storage/native-tech/update-manifest.json";
    private static readonly byte[] Build = Encoding.ASCII.GetBytes("new build");
    /// <summary>
    /// Convert.ToHexString gives uppercase hex, so manifests that use this value carry the exact
    /// digest of the bytes the handler serves.
    /// </summary>
    private static readonly string BuildSha256 = Convert.ToHexString(SHA256.HashData(Build));

    [Fact]
    public void TheProgramBuildsUnderTheNameThatItsUpdateCompletionLooksFor()
    {
        // UpdateService stages "<running exe>.update.exe"; App completes only IxraRen.update.exe.
        Assert.Equal("IxraRen", typeof(UpdateService).Assembly.GetName().Name);
    }

    [Theory]
    [InlineData("older", false)]
    [InlineData("same", false)]
    [InlineData("newer", true)]
    public async Task CheckOffersOnlyAVersionNewerThanThisBuild(string kind, bool offered)
    {
        // Version.Build is -1 when the assembly version has only two parts, hence the Math.Max
        // below.
        var current = typeof(UpdateService).Assembly.GetName().Version!;
        // For a build at 1.4 (Build -1) this yields "0.99.99", "1.4" and "v1.4.1"; the newer case
        // also carries a leading "v".
        var version = kind switch
        {
            "older" => $"{current.Major - 1}.99.99",
            "same" => $"{current.Major}.{current.Minor}",
            _ => $"v{current.Major}.{current.Minor}.{Math.Max(current.Build, 0) + 1}"
        };

        var manifest = await Service(Manifest(version)).CheckAsync(CancellationToken.None);

        Assert.Equal(offered, manifest is not null);
    }

    [Theory]
    [InlineData("9999.0", "ftp://updates.example.test/new.exe", "sha")]
    [InlineData("9999.0", "https://updates.example.test/new.exe", "abc")]
    [InlineData("latest", "https://updates.example.test/new.exe", "sha")]
    public async Task CheckRejectsAManifestItCannotVerify(string version, string downloadUrl, string sha256)
    {
        // Each row breaks one thing: a non-https download scheme, a hash that is not a
        // 64-character hex digest, or a version that is not a number.
        var manifest = new UpdateManifest(version, false, downloadUrl, sha256 == "sha" ? BuildSha256 : sha256, []);

        await Assert.ThrowsAsync<InvalidDataException>(() => Service(manifest).CheckAsync(CancellationToken.None));
    }

    [Fact]
    public async Task ReleaseThatFailsToStageThreeTimesIsPausedWithAReason()
    {
        var profile = TestProfile();
        var manifest = Manifest("9999.1");
        // Three recorded failures for one version come before the service is built, so the check
        // sees them on its first call.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            NativeUpdateTransactionStore.RecordPreparationFailure(profile, manifest, "download failed");
        }

        var service = Service(manifest, profile);

        Assert.Null(await service.CheckAsync(CancellationToken.None));
        // The pause must give a reason that names the paused version.
        Assert.Contains("9999.1", service.LastUpdateSuppressionReason);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void InstallsThatNeverRestartIntoTheStagedBuildArePaused(bool restartedIntoStagedBuild, bool paused)
    {
        var profile = TestProfile();
        var manifest = Manifest("9999.2");
        var running = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
        // The running file holds either the staged bytes, whose hash is BuildSha256, or different
        // bytes that match nothing recorded.
        File.WriteAllBytes(running, restartedIntoStagedBuild ? Build : Encoding.ASCII.GetBytes("old build"));
        // Two installs of the same release each start and then complete startup on the same
        // running file; only when that file never matches the staged hash is the release paused.
        foreach (var transaction in new[] { "first", "second" })
        {
            NativeUpdateTransactionStore.RecordInstallStarted(profile, manifest, transaction, BuildSha256);
            NativeUpdateTransactionStore.CompleteStartup(profile, transaction, running);
        }

        Assert.Equal(paused, NativeUpdateTransactionStore.ShouldSuppress(profile, manifest, out _));
        File.Delete(running);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task StagingKeepsOnlyADownloadMatchingTheManifestHash(bool matches)
    {
        // The non-matching case keeps a well-formed 64-character hash that differs from the served
        // build's digest.
        var manifest = Manifest("9999.3") with { Sha256 = matches ? BuildSha256 : new string('0', 64) };
        var service = Service(manifest, TestProfile());

        if (matches)
        {
            var prepared = await service.PrepareUpdateAsync(manifest, CancellationToken.None);
            // A kept download must hold the served bytes exactly.
            Assert.Equal(Build, File.ReadAllBytes(prepared.DownloadedExePath));
        }
        else
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => service.PrepareUpdateAsync(manifest, CancellationToken.None));
        }
    }

    private static UpdateManifest Manifest(string version) =>
        new(version, false, "https://updates.example.test/builds/new.exe", BuildSha256, ["Faster checkout"]);

    /// <summary>
    /// Each call makes a fresh GUID-suffixed value, so every test gets its own profile and no
    /// earlier test's recorded state.
    /// </summary>
    private static NativeRuntimeProfile TestProfile() =>
        NativeRuntimeProfile.Resolve("Shop.exe", "", "", "updates-" + Guid.NewGuid().ToString("N"), "");

    /// <summary>
    /// Serves the manifest at the settings' manifest URL and the build at its download URL; no
    /// request leaves the process.
    /// </summary>
    private static UpdateService Service(UpdateManifest manifest, NativeRuntimeProfile? profile = null)
    {
        // Only the manifest URL is set; the other settings are left blank.
        var settings = new AppSettings("https://updates.example.test", "/api/native-tech.php", ManifestUrl, false, "", "", "", "", "", "", "", "", "", "");
        // Web defaults serialize the manifest with camelCase names.
        var http = new HttpClient(new Responder(request => request.RequestUri!.AbsoluteUri == ManifestUrl
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web))) }
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Build) }));
        return new UpdateService(http, settings, profile ?? TestProfile());
    }

    /// <summary>
    /// Answers every request synchronously with the supplied function.
    /// </summary>
    private sealed class Responder(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(respond(request));
    }
}
