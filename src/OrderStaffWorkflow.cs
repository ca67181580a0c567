using System.Windows.Media;

namespace MelreVo;

/// <summary>
/// Holds the store team for checkout and the cashier and pit technician chosen for the order.
/// Only members of the current roster can be chosen.
/// </summary>
public sealed class OrderStaffWorkflow
{
    private OrderStaffSummary? cashier;
    private OrderStaffSummary? pit;

    public IReadOnlyList<OrderStaffSummary> Roster { get; private set; } = Array.Empty<OrderStaffSummary>();
    public bool HasRoster => Roster.Count > 0;
    public bool IsComplete => cashier is not null && pit is not null;

    /// <summary>
    /// The assignment sent with the closed order, or null until both roles are chosen.
    /// </summary>
    public OrderStaffAssignment? Selection => cashier is { } c && pit is { } p
        ? new OrderStaffAssignment(c.UserId, c.Name, p.UserId, p.Name)
        : null;

    public string StatusMessage => (cashier, pit) switch
    {
        (null, null) => "Select a cashier and a pit technician.",
        (null, _) => "Select a cashier.",
        (_, null) => "Select a pit technician.",
        ({ } c, { } p) => $"Cashier: {c.Name} · Pit: {p.Name}"
    };

    /// <summary>
    /// Replaces the roster. A chosen cashier or pit technician who is no longer on it is dropped.
    /// </summary>
    public void SetRoster(IReadOnlyList<OrderStaffSummary> roster)
    {
        Roster = (roster ?? Array.Empty<OrderStaffSummary>()).ToArray();
        cashier = Find(cashier?.UserId);
        pit = Find(pit?.UserId);
    }

    /// <summary>
    /// Starts a prompted choice: the signed-in user is preselected as cashier, and a one-person
    /// roster fills both roles.
    /// </summary>
    public void PrepareSelection(int currentUserId)
    {
        ClearSelection();
        if (Roster.Count == 1)
        {
            cashier = pit = Roster[0];
            return;
        }

        cashier = Find(currentUserId);
    }

    /// <summary>
    /// Attributes both roles to the signed-in user, or to nobody when that user is not on the
    /// roster.
    /// </summary>
    public void PrepareAutomaticSelection(int currentUserId)
    {
        cashier = pit = Find(currentUserId);
    }

    /// <summary>
    /// With the team prompt on, the choice is shown whenever the roster offers one; otherwise
    /// only while a role is still open.
    /// </summary>
    public bool ShouldPromptForSelection(bool askForTeam) => !IsComplete || askForTeam && Roster.Count > 1;

    /// <summary>
    /// Returns false when the person is not on the roster.
    /// </summary>
    public bool Select(OrderStaffSummary staff, bool cashierRole)
    {
        var member = Find(staff.UserId);
        if (member is null)
        {
            return false;
        }

        if (cashierRole)
        {
            cashier = member;
        }
        else
        {
            pit = member;
        }

        return true;
    }

    public void ClearSelection()
    {
        cashier = null;
        pit = null;
    }

    public void Reset()
    {
        Roster = Array.Empty<OrderStaffSummary>();
        ClearSelection();
    }

    public IReadOnlyList<ActionCard> BuildCashierCards(Brush selectedAccent, Brush accent) =>
        Roster.Select(staff => Card("order-cashier-" + staff.UserId, staff, cashier?.UserId == staff.UserId, "CASHIER", "\uE77B", selectedAccent, accent)).ToArray();

    public IReadOnlyList<ActionCard> BuildPitCards(Brush selectedAccent, Brush accent) =>
        Roster.Select(staff => Card("order-pit-" + staff.UserId, staff, pit?.UserId == staff.UserId, "PIT", "\uE90F", selectedAccent, accent)).ToArray();

    private OrderStaffSummary? Find(int? userId) => Roster.FirstOrDefault(staff => staff.UserId == userId);

    private static ActionCard Card(string id, OrderStaffSummary staff, bool selected, string role, string icon, Brush selectedAccent, Brush accent) =>
        new()
        {
            Id = id,
            Title = staff.Name,
            Subtitle = staff.Role,
            Meta = selected ? "SELECTED" : role,
            Icon = icon,
            Accent = selected ? selectedAccent : accent,
            IsSelected = selected,
            Payload = staff
        };
}
