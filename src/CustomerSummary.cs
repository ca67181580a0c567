namespace MelreVo;

/// <summary>
/// One customer as lists and the order context show it. Contact is the one-line phone/email text
/// and Meta the small caption under it. ClientKey and PendingSync mark a customer saved on this
/// workstation that the server has not confirmed yet; both default to empty/false, as does
/// AutoEmailReceipt.
/// </summary>
public sealed record CustomerSummary(
    int Id,
    string DisplayName,
    string Contact,
    string Meta,
    string FirstName = "",
    string LastName = "",
    string Phone = "",
    string Email = "",
    string Address = "",
    string City = "",
    string State = "",
    string PostalCode = "",
    string ClientKey = "",
    bool PendingSync = false,
    bool AutoEmailReceipt = false);
