/*
 * Builds the ordered set of cards for the Actions page from the current store shift and three
 * permission flags. BuildCards always emits the clock, shift, pay-in, pay-out and end-of-day
 * cards. It adds the close-shift report card only for a closed shift and adds report, pricing and
 * workforce cards only when the matching flag is true. ShiftCard picks the shift card's wording
 * from the shift state, and the caller supplies every accent brush.
 */
using System.Windows.Media;

namespace MelreVo;

/// <summary>
/// Keeps the Actions page present for everyone while hiding administrative tools from
/// employees. The full workspace remains available only to managers and owners.
/// </summary>
public sealed class ManagementWorkspacePolicy
{
    /// <summary>
    /// Card order is fixed: clock, shift, pay-in, optional close-shift report, pay-out, the gated
    /// admin cards, then End Of Day. With no flags set and no closed shift the list holds five
    /// cards, and with everything enabled it holds twelve.
    /// </summary>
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
        var cards = new List<ActionCard>
        {
            Card("clock", "Clock In / Out", "Shift status will sync to server.", "Shift", green, "\uE916"),
            ShiftCard(shift, green, orange, red),
            Card("pay-in", "Pay In", "Add cash to drawer.", "Cash", green, "\uE825")
        };

        // A null shift counts as not closed, so the report card is left out until a closed status
        // is known.
        if (shift?.IsClosed == true)
        {
            cards.Add(Card(
                "print-close-shift",
                "Print Close Shift Report",
                "Daily sales, new / returning customers, cash and non-cash totals.",
                "Today's report",
                blue,
                "\uE749"));
        }

        cards.Add(Card("pay-out", "Pay Out", "Record money removed.", "Cash", orange, "\uEAFD"));

        if (canViewReports)
            cards.Add(Card("reports", "Daily Statistics", "Sales, tickets, tenders, employee productivity, service mix, and cost performance.", "Admin report", blue, "\uE9D2"));
        // Pricing permission adds three setup cards at once; the two brand cards share an icon and
        // differ only by id and text.
        if (canManagePricing)
        {
            cards.Add(Card(
                "preferred-brands",
                "Preferred Brands",
                "Choose any number of brands shown in this store's product flow.",
                "Store setup",
                green,
                "\uE8D4"));
            cards.Add(Card(
                "oil-preferred-brands",
                "Oil Preferred Brands",
                "Choose the branded oils shown after a viscosity is selected. Select none to show all oils.",
                "Oil visibility",
                blue,
                "\uE8D4"));
            cards.Add(Card("pricing-admin", "Pricing & Stock", "One workspace for no-brand and branded oil pricing, parts pricing, tax, locks, and stock.", "Store price book", purple, "\uE8C7"));
        }

        if (canManageWorkforce)
        {
            cards.Add(Card("management-shifts", "Shifts", "Review employee clock-in, clock-out, active status, and duration.", "Manager tools", blue, "\uE916"));
            cards.Add(Card("owner-workforce", "Team Access", "Create store users, manage access, reset POS PINs, and review clock status.", "Manager tools", purple, "\uE716"));
        }

        // Added after every gated card, so it stays last whatever permissions are granted.
        cards.Add(Card("eod", "End Of Day", "Portrait report and closeout.", "Report", red, "\uE749"));
        return cards;
    }

    /// <summary>
    /// The checks run in order, so open wins over closed. An open shift shows Close Shift with the
    /// expected cash. A closed shift that CanOpen offers a reopen, and a closed one that cannot
    /// shows its over/short variance. A null shift, or one neither open nor closed, gets the first
    /// Open Shift prompt; every variant uses the id "store-shift".
    /// </summary>
    private static ActionCard ShiftCard(StoreShiftStatus? shift, Brush green, Brush orange, Brush red)
    {
        if (shift?.IsOpen == true)
            return Card("store-shift", "Close Shift", $"Count and reconcile the drawer. Expected {shift.ExpectedCash:C}.", "Store open", red, "\uE8C7");
        if (shift?.IsClosed == true && shift.CanOpen)
            return Card("store-shift", "Open Shift", "Previous shift is closed. Open another shift if work resumes.", "Reopen", orange, "\uE8C7");
        if (shift?.IsClosed == true)
            return Card("store-shift", "Shift Closed", $"Drawer variance {shift.OverShort:C}.", "Complete", green, "\uE73E");
        return Card("store-shift", "Open Shift", "Enter starting drawer cash for this business day.", "Store shift", orange, "\uE8C7");
    }

    private static ActionCard Card(string id, string title, string subtitle, string meta, Brush accent, string icon) =>
        new() { Id = id, Title = title, Subtitle = subtitle, Meta = meta, Accent = accent, Icon = icon };
}
