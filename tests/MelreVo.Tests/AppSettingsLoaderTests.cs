/*
 * Checks that the graphics rendering mode belongs to a runtime profile's own folder. Reading
 * before any file exists gives "automatic", and writing creates settings.json with the connection
 * defaults alongside.
 */
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class AppSettingsLoaderTests
{
    [Fact]
    public void RenderingModeIsStoredInTheChannelsOwnSettingsFile()
    {
        var folder = Path.Combine(Path.GetTempPath(), "settings-test-" + Guid.NewGuid().ToString("N"));
        var profile = new NativeRuntimeProfile("beta", ".Beta", folder, false, false);
        try
        {
            // The folder is new and empty, so this is the default mode.
            Assert.Equal("automatic", AppSettingsLoader.ReadGraphicsRenderingMode(profile));

            AppSettingsLoader.UpdateGraphicsRenderingMode(profile, "software");

            Assert.Equal("software", AppSettingsLoader.ReadGraphicsRenderingMode(profile));
            var json = File.ReadAllText(Path.Combine(folder, "settings.json"));
            // Writing one setting also writes the other fields: an empty baseUrl and the default
            // apiPath.
            Assert.Contains("\"baseUrl\": \"\"", json);
            Assert.Contains("\"apiPath\": \"/api/native-tech.php\"", json);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
