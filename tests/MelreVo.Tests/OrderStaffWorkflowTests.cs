/*
 * Checks how OrderStaffWorkflow picks a cashier and a pit technician from its roster. It covers
 * automatic attribution to the signed-in user, a prompted choice with the cashier preselected, and
 * a one-person roster that fills both roles.
 */
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class OrderStaffWorkflowTests
{
    [Fact]
    public void AutomaticStaffAttributionNeedsTheSignedInUserOnTheRoster()
    {
        var staff = new OrderStaffWorkflow();
        staff.SetRoster([new OrderStaffSummary(1, "Ana", "Tech"), new OrderStaffSummary(2, "Ben", "Tech")]);

        staff.PrepareAutomaticSelection(2);
        // Signed-in user 2 is on the roster, so Ben fills both roles.
        Assert.Equal(new OrderStaffAssignment(2, "Ben", 2, "Ben"), staff.Selection);

        // User 9 is not on the roster, so the earlier selection is dropped and nothing is
        // assigned.
        staff.PrepareAutomaticSelection(9);
        Assert.False(staff.IsComplete);
        Assert.Null(staff.Selection);
    }

    [Fact]
    public void PromptedStaffChoicePreselectsTheCashierAndTakesOnlyRosterMembers()
    {
        var staff = new OrderStaffWorkflow();
        staff.SetRoster([new OrderStaffSummary(1, "Ana", "Tech"), new OrderStaffSummary(2, "Ben", "Tech")]);

        staff.PrepareSelection(1);
        Assert.True(staff.ShouldPromptForSelection(true));
        Assert.Equal("Select a pit technician.", staff.StatusMessage);
        // Zed is not on the roster, so he is refused even though the role is open.
        Assert.False(staff.Select(new OrderStaffSummary(9, "Zed", "Tech"), cashierRole: false));
        Assert.True(staff.Select(new OrderStaffSummary(2, "Ben", "Tech"), cashierRole: false));
        Assert.Equal("Cashier: Ana · Pit: Ben", staff.StatusMessage);

        // The new roster no longer holds Ana, the preselected cashier, so the workflow asks for a
        // cashier again.
        staff.SetRoster([new OrderStaffSummary(2, "Ben", "Tech")]);
        Assert.Equal("Select a cashier.", staff.StatusMessage);
    }

    [Fact]
    public void OnePersonRosterFillsBothRolesWithoutAPrompt()
    {
        var staff = new OrderStaffWorkflow();
        staff.SetRoster([new OrderStaffSummary(5, "Cy", "Owner")]);

        staff.PrepareSelection(1);

        // Even with prompting allowed, the sole roster member fills both roles without a prompt.
        Assert.False(staff.ShouldPromptForSelection(true));
        Assert.Equal(new OrderStaffAssignment(5, "Cy", 5, "Cy"), staff.Selection);
    }
}
