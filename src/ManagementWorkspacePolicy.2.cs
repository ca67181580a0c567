/*
 * Builds the ordered list of action cards for the management tools overlay from the current store
 * shift and three permission flags. BuildCards always starts with the clock, shift and pay-in
 * cards, then appends cards gated by shift state and permissions, and always ends with End Of Day.
 * ShiftCard chooses the wording of the shift card. Every card is built through Card, which copies
 * its six arguments into a new ActionCard.
 */
using System.Windows.Media;

namespace MelreVo;

/// <summary>
/// Owner of the management tools overlay catalogue.
/// </summary>
public sealed class ManagementWorkspacePolicy
{
    public IReadOnlyList<ActionCard> BuildCards(
        StoreShiftStatus? shift,
        bool canViewReports,
        bool canManagePricing,
        bool canManageWorkforce,
        Brush green,
        Brush blue,
        Brush purple,
        Brush orange,
        Brush red)
    {
        // These three cards come first in every build, in this order, whatever the shift state or
        // permissions are.
        var cards = new List<ActionCard>
        {
            Card("clock", "Clock In / Out", "Shift status will sync to server.", "Shift", green, "\uE916"),
            ShiftCard(shift, green, orange, red),
            Card("pay-in", "Pay In", "Add cash to drawer.", "Cash", green, "\uE825")
        };
        // The close-shift report card appears only when a shift status exists and reports closed.
        // A null shift makes this comparison false, so the card is skipped.
        if (shift?.IsClosed == true)
        {
            cards.Add(Card("print-close-shift", "Print Close Shift Report", "Daily sales, new / returning customers, cash and non-cash totals.", "Today's report", blue, "\uE749"));
        }

        cards.Add(Card("pay-out", "Pay Out", "Record money removed.", "Cash", orange, "\uEAFD"));
        // Each permission flag adds its own group of cards, and the groups are independent. For
        // example, pricing without workforce adds three cards and no manager tools.
        if (canViewReports)
        {
            cards.Add(Card("reports", "Daily Statistics", "Sales, tickets, tenders, employee productivity, service mix, and cost performance.", "Admin report", blue, "\uE9D2"));
        }

        if (canManagePricing)
        {
            cards.Add(Card("preferred-brands", "Preferred Brands", "Choose any number of brands shown in this store's product flow.", "Store setup", green, "\uE8D4"));
            cards.Add(Card("oil-preferred-brands", "Oil Preferred Brands", "Choose the branded oils shown after a viscosity is selected. Select none to show all oils.", "Oil visibility", blue, "\uE8D4"));
            cards.Add(Card("pricing-admin", "Pricing & Stock", "One workspace for no-brand and branded oil pricing, parts pricing, tax, locks, and stock.", "Store price book", purple, "\uE8C7"));
        }

        if (canManageWorkforce)
        {
            cards.Add(Card("management-shifts", "Shifts", "Review employee clock-in, clock-out, active status, and duration.", "Manager tools", blue, "\uE916"));
            cards.Add(Card("owner-workforce", "Team Access", "Create store users, manage access, reset POS PINs, and review clock status.", "Manager tools", purple, "\uE716"));
        }

        // End Of Day is appended after every gated group, so it is always the last card.
        cards.Add(Card("eod", "End Of Day", "Portrait report and closeout.", "Report", red, "\uE749"));
        return cards;
    }

    /// <summary>
    /// Picks one of four variants, all with the id store-shift, checked in order. An open shift
    /// wins over a closed one. A closed shift that CanOpen offers reopening. A closed shift that
    /// cannot reopen shows its variance.
    /// </summary>
    private static ActionCard ShiftCard(StoreShiftStatus? shift, Brush green, Brush orange, Brush red)
    {
        if (shift?.IsOpen == true)
        {
            // ExpectedCash is formatted with the current culture's currency format.
            return Card("store-shift", "Close Shift", $"Count and reconcile the drawer. Expected {shift.ExpectedCash:C}.", "Store open", red, "\uE8C7");
        }

        if (shift?.IsClosed == true && shift.CanOpen)
        {
            return Card("store-shift", "Open Shift", "Previous shift is closed. Open another shift if work resumes.", "Reopen", orange, "\uE8C7");
        }

        if (shift?.IsClosed == true)
        {
            return Card("store-shift", "Shift Closed", $"Drawer variance {shift.OverShort:C}.", "Complete", green, "\uE73E");
        }

        // Reached when the shift is null or reports neither open nor closed.
        return Card("store-shift", "Open Shift", "Enter starting drawer cash for this business day.", "Store shift", orange, "\uE8C7");
    }

    private static ActionCard Card(string id, string title, string subtitle, string meta, Brush accent, string icon) =>
        new()
        {
            Id = id,
            Title = title,
            Subtitle = subtitle,
            Meta = meta,
            Accent = accent,
            Icon = icon
        };
}
