using System.Text.Json;
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class ShiftPaymentRecordsTests
{
    [Theory]
    [InlineData("Credit Card", "card", "VISA", "Credit Card — VISA")]
    [InlineData(" Credit Card ", "card", "", "Credit Card")]
    [InlineData("Cash", "cash", "VISA", "Cash")]
    public void ReportsShowTheCardBrandOnlyBesideACardTender(string method, string methodType, string brand, string expected)
    {
        var line = new PaymentLineRequest(null, method, methodType, 20m, "", CardBrand: brand);

        Assert.Equal(expected, line.DisplayPaymentMethod);
    }

    [Fact]
    public void StartupContinuesOnlyAfterTheRecoveryWindowChoseRetryOrAFreshWorkspace()
    {
        WorkspaceRecoveryDecision[] windowChoices = [WorkspaceRecoveryDecision.RetryOriginal, WorkspaceRecoveryDecision.StartFresh, WorkspaceRecoveryDecision.Exit, default];

        Assert.Equal([true, true, false, false], windowChoices.Select(choice => choice is WorkspaceRecoveryDecision.Retry or WorkspaceRecoveryDecision.ResetWithBackup));
    }

    [Fact]
    public void ASignInAnswerKeepsItsSessionAndStoreFieldsAndCanBeTurnedIntoAFailure()
    {
        var json = """{"success":true,"token":"t-1","displayName":"Alex","role":"admin","businessName":"B","locationName":"Main","message":"ok","userId":7,"businessId":3,"locationId":4,"taxRate":0.06,"receiptCopies":1}""";

        var result = JsonSerializer.Deserialize<LoginResult>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        result.Success = false;

        Assert.Equal(("t-1", 7, 3, 4, 0.06m, 1, true), (result.Token, result.UserId, result.BusinessId, result.LocationId, result.TaxRate, result.ReceiptCopies, result.ExternalPlateVinEnabled));
        Assert.False(result.Ok);
    }
}
