/*
 * Checks how CashDrawerReasonPolicy.TryNormalize cleans a typed drawer reason and when it refuses
 * one.
 */
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class CashDrawerReasonPolicyTests
{
    [Fact]
    public void ReasonIsCleanedToOneLineCutAt160AndAcceptedAsManualEntry()
    {
        // The tab and the CR LF each become a single space and the leading blanks are trimmed, so
        // the label starts "Change for register x". The 200 x's push it past 160, where it is cut.
        string reason = "  Change\tfor\r\nregister " + new string('x', 200);

        bool accepted = CashDrawerReasonPolicy.TryNormalize(reason, out string code, out string label, out string note, out string message);

        Assert.True(accepted);
        Assert.Equal("manual_entry", code);
        Assert.StartsWith("Change for register x", label);
        Assert.Equal(160, label.Length);
        Assert.Equal(label, note);
        Assert.Equal("", message);
    }

    [Fact]
    public void ReasonShorterThanThreeCharactersAfterCleanupIsRefused()
    {
        // Once the control character and surrounding spaces are removed, only "a" is left, one
        // character short of the three required. code comes back empty on refusal.
        bool accepted = CashDrawerReasonPolicy.TryNormalize(" a\u0007 ", out string code, out _, out _, out string message);

        Assert.False(accepted);
        Assert.Equal("", code);
        Assert.Equal("Enter a reason for opening the cash drawer (at least 3 characters).", message);
    }
}
