/*
 * Logs a line holding unsafe characters, builds the support bundle, unpacks its Base64 zip and
 * checks that the line came through in its sanitized form.
 */
using System.IO.Compression;
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class FileLoggerTests
{
    [Fact]
    public async Task LoggedLineComesBackInTheSupportBundle()
    {
        var marker = "bundle-check-" + Guid.NewGuid().ToString("N");
        // As the assertion below shows, SafeIdentifier turns ';' and '=' into '_' and the CR LF
        // into one space. The value therefore cannot start a new log line or add a Forged=1 field.
        FileLogger.Info("Order=" + FileLogger.SafeIdentifier(marker + ";Forged=1\r\nnext"));

        var bundle = await FileLogger.CreateSupportBundleAsync(CancellationToken.None);

        Assert.NotNull(bundle);
        Assert.EndsWith(".zip", bundle.Value.FileName);
        using var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(bundle.Value.ContentBase64)));
        // All entries are concatenated because the line may be in any log file in the bundle.
        var text = string.Concat(zip.Entries.Select(entry => new StreamReader(entry.Open()).ReadToEnd()));
        Assert.Contains("[INFO]", text);
        Assert.Contains("Order=" + marker + "_Forged_1 next", text);
    }
}
