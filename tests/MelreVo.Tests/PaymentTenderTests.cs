/*
 * Exercises the payment screen's arithmetic and the terminal flow. PaymentCalculationSnapshot
 * takes the amount due, the amount already applied and the typed entry. PaymentTenderPolicy
 * validates tenders and totals them at close. Take turns a snapshot into a tender line whose base
 * amount is what the policy applies. The terminal case runs TerminalPaymentCoordinator through
 * TechApiClient against an in-memory handler that records each action and request body.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Xunit;

namespace MelreVo.Tests;

/// <summary>
/// Split tender and change on the payment screen: each Complete Payment adds one tender until the
/// tenders cover the amount due, and only cash may go over the balance. A card tender is taken
/// only once the terminal's approval of its protected request is known.
/// </summary>
public sealed class PaymentTenderTests
{
    private sealed class BackOffice(Func<string, string> answer) : HttpMessageHandler
    {
        public List<(string Action, string Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Strips "?action=" and cuts at the first '&', so "?action=login&x=1" gives "login".
            // Every query must begin with "?action=" for the slice to work.
            var action = request.RequestUri!.Query["?action=".Length..].Split('&')[0];
            // The body is kept so the JSON sent for a lookup can be inspected afterwards.
            Requests.Add((action, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer(action), Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// The typed entry becomes the tendered amount, while BaseAmount holds only what applies to the
    /// balance.
    /// </summary>
    private static PaymentTenderLine Take(PaymentCalculationSnapshot snapshot, string method, string type) =>
        new(null, method, type, snapshot.Entry, "", null, false, BaseAmount: PaymentTenderPolicy.AppliedAmount(snapshot));

    [Fact]
    public void TendersAreAddedUntilTheDueIsCoveredAndCashOverTheBalanceIsChange()
    {
        var check = PaymentCalculationSnapshot.Create(80m, 0m, "30");
        Assert.Equal("", PaymentTenderPolicy.Validate(check, "check", "Check"));
        var checkLine = Take(check, "Check", "check");
        // A check for 30 against 80 due leaves 50 open, so the payment is not complete.
        Assert.False(PaymentCalculationSnapshot.Create(80m, checkLine.AppliedBaseAmount, "").IsComplete);

        var cash = PaymentCalculationSnapshot.Create(80m, checkLine.AppliedBaseAmount, "60");
        Assert.Equal("", PaymentTenderPolicy.Validate(cash, "cash", "Cash"));
        var cashLine = Take(cash, "Cash", "cash");

        // 60 in cash against the 50 still due applies only 50.
        Assert.Equal(50m, cashLine.AppliedBaseAmount);
        Assert.True(PaymentCalculationSnapshot.Create(80m, checkLine.AppliedBaseAmount + cashLine.AppliedBaseAmount, "").IsComplete);
        // Tendered is 30 + 60 = 90, and the 10 cash over the balance is change.
        Assert.Equal((90m, 10m), PaymentTenderPolicy.CloseTotals([checkLine, cashLine]));
    }

    [Fact]
    public void ACardSurchargeIsChargedNotGivenBackAsChange()
    {
        // The card tenders 52.50, which is its 50 base plus a 2.50 surcharge. The cash tenders 40
        // against a base of 30.
        PaymentTenderLine[] lines =
        [
            new(null, "Credit Card", "card", 52.50m, "A1", 4, false, 71, "Visa", 50m, 2.50m, "Credit"),
            new(null, "Cash", "cash", 40m, "", null, false, BaseAmount: 30m)
        ];

        // The surcharge stays in the 92.50 tendered, and change comes only from the cash over its
        // base: 40 − 30 = 10.
        Assert.Equal((92.50m, 10m), PaymentTenderPolicy.CloseTotals(lines));
    }

    [Theory]
    [InlineData("card", "Visa", "60", "Visa cannot be more than")]
    [InlineData("fleet", "Fleet Account", "50.01", "Fleet Account cannot be more than")]
    [InlineData("cash", "Cash", "", "Enter the amount received.")]
    [InlineData("cash", "Cash", "1,000", "Enter a valid payment amount.")]
    public void ATenderThatCannotBeTakenIsRefused(string type, string method, string entry, string refusal)
    {
        // 80 due with 30 applied leaves 50. Visa at 60 and the fleet account at 50.01 exceed it,
        // an empty cash entry is refused, and "1,000" is refused as invalid.
        var snapshot = PaymentCalculationSnapshot.Create(80m, 30m, entry);

        Assert.StartsWith(refusal, PaymentTenderPolicy.Validate(snapshot, type, method));
    }

    [Fact]
    public void AnAutoDataTenderKeepsItsDecimalPointUnderACommaCulture()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Switches to a culture that uses a comma decimal. The finally block restores the old
        // culture so later code runs unaffected.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            // "42,50" comes back as 42.50, while "$1,234.50" is still read with the comma as a
            // thousands separator.
            Assert.Equal(42.50m, AutoDataPreviewPolicy.ParseMoney(AutoDataPreviewPolicy.FormatMoneyInput("42,50")));
            Assert.Equal(1234.50m, AutoDataPreviewPolicy.ParseMoney("$1,234.50"));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task ALostTerminalAnswerIsFoundByItsRequestKeyWithoutASecondCharge()
    {
        // Starting the payment fails, while every other action, the status lookup included,
        // reports attempt 71 approved for 50.
        var server = new BackOffice(action => action == "start_terminal_payment"
            ? """{"ok":false,"error":"The gateway did not answer."}"""
            : """{"ok":true,"data":{"ok":true,"attemptId":71,"status":"approved","amount":50,"message":"Approved","reference":"R-71","authCode":"A1","terminalId":4,"terminalName":"Front"}}""");
        var settings = new AppSettings("https://shop.example/", "api/native-tech.php", "", false, "Front", "Shop", "", "", "", "", "", "", "", "");
        // No local store is passed, so the flow runs on the API alone.
        var api = new TechApiClient(new HttpClient(server), settings, null);
        var coordinator = new TerminalPaymentCoordinator(new OrderFinancialCoordinator(() => api, CancellationToken.None), CancellationToken.None);
        var terminal = new ValorTerminalSummary(4, "Front", "T4", "R4", "online", true, true, true, "production");

        // Waits up to three minutes for approval of 50 on terminal 4 under the request key
        // "wpf-terminal-1".
        var wait = await coordinator.AwaitApprovalAsync(42, terminal, 50m, "wpf-terminal-1", [], TimeSpan.FromMinutes(3), CancellationToken.None);

        Assert.Equal(("approved", 71, false), (wait.Payment.Status, wait.Payment.AttemptId, wait.TimedOut));
        // Only one start request was sent, so the approval was found without charging again.
        Assert.Single(server.Requests, request => request.Action == "start_terminal_payment");
        var lookup = JsonDocument.Parse(server.Requests.Single(request => request.Action == "terminal_payment_status_by_request").Body).RootElement;
        Assert.Equal("wpf-terminal-1", lookup.GetProperty("clientRequestKey").GetString());
        // The lookup carries the same request key, and lookupOnly is false.
        Assert.False(lookup.GetProperty("lookupOnly").GetBoolean());
    }
}
