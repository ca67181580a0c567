/*
 * Covers the rule that decides whether a payment opens the cash drawer, then runs the drawer
 * worker in-process through job files to see how it reports a settings error.
 */
using System.Text.Json;
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class CashDrawerTests
{
    /// <summary>
    /// Each row changes one condition from the first, which opens: a card line, a failed result, a
    /// declined status and a zero cash amount each keep the drawer shut. The last row has no lines
    /// at all and falls back to the payment's own method, cash.
    /// </summary>
    [Theory]
    [InlineData(true, "approved", "cash", 20, "", true)]
    [InlineData(true, "approved", "card", 20, "", false)]
    [InlineData(false, "approved", "cash", 20, "", false)]
    [InlineData(true, "declined", "cash", 20, "", false)]
    [InlineData(true, "approved", "cash", 0, "", false)]
    [InlineData(true, "approved", "", 0, "cash", true)]
    public void OnlyAnApprovedPaymentThatTookCashOpensTheDrawer(bool ok, string status, string lineType, int lineAmount, string paymentMethod, bool opens)
    {
        var payment = new PaymentResult(ok, "", 20m, PaymentMethod: paymentMethod, PaymentStatus: status);
        // An empty lineType stands for a payment with no lines.
        var lines = lineType == "" ? Array.Empty<PaymentLineRequest>() : new[] { new PaymentLineRequest(null, lineType, lineType, lineAmount, "") };

        Assert.Equal(opens, CashDrawerPolicy.ShouldOpen(payment, lines));
    }

    [Fact]
    public void DrawerWorkerReportsAMissingPrinterWithoutSendingAnything()
    {
        Directory.CreateDirectory(CashDrawerHelper.JobDirectory);
        // The settings and result files share a random base name in the helper's job directory, so
        // parallel runs do not collide.
        var job = Path.Combine(CashDrawerHelper.JobDirectory, Guid.NewGuid().ToString("N"));
        var settings = new CashDrawerSettings(true, true, "epson-escpos-pin2", "", "", "", 9600, 8, "None", "One", "None", "", 100, 500, 3000);
        // The settings are written and the result is read back with the same web JSON options.
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        File.WriteAllText(job + ".settings.json", JsonSerializer.Serialize(settings, json));

        // TryRun returning true means the arguments were taken as a worker run. Its exit code of 1
        // pairs with the Failed status and with no command sent.
        Assert.True(CashDrawerHelper.TryRun([CashDrawerHelper.WorkerSwitch, "--drawer-settings", job + ".settings.json", "--drawer-result", job + ".result.json"], out var exitCode));

        var result = JsonSerializer.Deserialize<CashDrawerResult>(File.ReadAllText(job + ".result.json"), json)!;
        Assert.Equal(1, exitCode);
        Assert.Equal(CashDrawerStatus.Failed, result.Status);
        Assert.False(result.CommandSent);
        Assert.Equal("No printer is chosen for the cash drawer.", result.Message);
        File.Delete(job + ".settings.json");
        File.Delete(job + ".result.json");
    }
}
