/*
 * Covers three startup pieces. The first is how the runtime profile is picked from the executable
 * name, server address, preview build id, UI test run id and channel. The second is how the VIN
 * box tells a scanner burst from typing. The third is recovery when the local workspace key can no
 * longer be opened. Only production uses the default data folder, allows native updates and has no
 * suffix.
 */
using System.Security.Cryptography;
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class StartupTests
{
    /// <summary>
    /// In these cases an explicit channel overrides the ".Demo" executable name, and a preview
    /// build id selects preview with the id in the suffix. A UI test run id wins over both and puts
    /// the run id in the suffix. The staging address selects staging, while another custom address
    /// stays production but turns off the public config refresh.
    /// </summary>
    [Theory]
    [InlineData("Shop.exe", "", "", "", "", "production", "", true, true)]
    [InlineData("Shop.exe", "https://shop.example.test", "", "", "", "production", "", true, false)]
    [InlineData("Shop.exe", "", "", "", "beta", "beta", ".Beta", false, false)]
    [InlineData("Shop.Demo.exe", "", "", "", "", "demo", ".Demo", false, false)]
    [InlineData("Shop.exe", "https://staging.example.test", "", "", "", "staging", ".Staging", false, false)]
    [InlineData("Shop.Demo.exe", "", "", "", "staging", "staging", ".Staging", false, false)]
    [InlineData("Shop.Demo.exe", "", "b42", "", "", "preview", ".Preview.b42", false, false)]
    [InlineData("Shop.exe", "", "b42", "run-7", "demo", "ui-test", ".UiTest.run-7", false, false)]
    public void ResolvePicksTheChannelAndIsolatesEveryChannelButProduction(
        string processPath, string baseUrl, string previewBuildId, string uiTestRunId, string channel,
        string environment, string suffix, bool updates, bool publicConfig)
    {
        var profile = NativeRuntimeProfile.Resolve(processPath, baseUrl, previewBuildId, uiTestRunId, channel);

        Assert.Equal(environment, profile.EnvironmentName);
        Assert.Equal(suffix, profile.InstanceSuffix);
        Assert.Equal(updates, profile.AllowsNativeUpdates);
        Assert.Equal(publicConfig, profile.AllowsPublicConfigRefresh);
        // The profile has no isolated folder exactly when it is production.
        Assert.Equal(environment == "production", profile.IsolatedDataDirectory is null);
    }

    /// <summary>
    /// Keys arrive one at a time, gapMs apart, against a 120 ms window. At 10 ms gaps the keys form
    /// one burst, while at 200 ms every gap breaks the run, so seventeen characters never build up.
    /// Lower case is committed in upper case, and a run that holds the letter O is not committed.
    /// </summary>
    [Theory]
    [InlineData("1HGCM82633A004352", 10, "1HGCM82633A004352")]
    [InlineData("1hgcm82633a004352", 10, "1HGCM82633A004352")]
    [InlineData("1HGCM82633A004352", 200, null)]
    [InlineData("1HGCM8263OA004352", 10, null)]
    public void VinBoxTakesOnlyAFastRunOfSeventeenVinCharactersAsAScan(string keys, int gapMs, string? expected)
    {
        var buffer = new VinScannerInputBuffer(interKeyWindowMs: 120);
        string? committed = null;
        for (var i = 0; i < keys.Length; i++)
        {
            // A non-null return means the buffer committed a scan, and the last commit is kept for
            // the assertion.
            committed = buffer.PushText(keys[i].ToString(), 1000 + i * gapMs) ?? committed;
        }

        Assert.Equal(expected, committed);
    }

    [Fact]
    public async Task LockedWorkspaceIsPreservedAndTheNextStartOpensAFreshOne()
    {
        // A UI test run id gives an isolated data folder, so the test works in its own workspace
        // and can delete it afterward.
        var profile = NativeRuntimeProfile.Resolve("Shop.exe", "", "", "recovery-" + Guid.NewGuid().ToString("N"), "");
        var storeDirectory = Path.Combine(profile.IsolatedDataDirectory!, "local-store");
        try
        {
            // The first start creates the workspace and protects its key under id 1.
            await new LocalSecureStore(storeDirectory, new TestProtector(1)).InitializeAsync(CancellationToken.None);
            // Pools are cleared so that the next store opens the database anew.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // Id 2 cannot unprotect a key written under id 1, so opening fails with the security
            // exception that recovery takes as input.
            var failure = await Assert.ThrowsAsync<LocalWorkspaceSecurityException>(
                () => new LocalSecureStore(storeDirectory, new TestProtector(2)).InitializeAsync(CancellationToken.None));

            // Recovery moves the old files aside and reports the folder they went to and how many
            // were preserved.
            var result = await LocalWorkspaceRecovery.PreserveAndCreateFreshAsync(failure, profile);

            // The protected key file is kept among the moved files.
            Assert.True(File.Exists(Path.Combine(result.RecoveryDirectory, "workspace.key")));
            // The count is expected to be one less than the number of files in the recovery
            // folder.
            Assert.Equal(Directory.GetFiles(result.RecoveryDirectory).Length - 1, result.PreservedFileCount);
            // With the old files gone, id 2 opens a fresh workspace in the same place without
            // error.
            await new LocalSecureStore(storeDirectory, new TestProtector(2)).InitializeAsync(CancellationToken.None);
        }
        finally
        {
            Directory.Delete(profile.IsolatedDataDirectory!, recursive: true);
        }
    }

    /// <summary>
    /// Stands in for the Windows key of one user: bytes protected under one id fail under another.
    /// </summary>
    private sealed class TestProtector(byte id) : ILocalWorkspaceKeyProtector
    {
        /// <summary>
        /// Protect puts the id byte in front, and Unprotect checks it and strips it; for example,
        /// id 1 turns {7, 8} into {1, 7, 8} and back.
        /// </summary>
        public byte[] Protect(byte[] data) => [id, .. data];

        public byte[] Unprotect(byte[] protectedData) =>
            protectedData[0] == id ? protectedData[1..] : throw new CryptographicException("Key of another user.");
    }
}
