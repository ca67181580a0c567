/*
 * Turns a business and session context plus a device id into four display strings for the release
 * panel, and joins those four strings into the plain-text block copied for support. Every value
 * passes through Clean, which flattens line breaks, collapses spaces and caps the length, and most
 * also pass through Value, which substitutes the placeholder for anything empty. Address pieces
 * that come out empty are dropped rather than shown as placeholders.
 */
namespace MelreVo;

/// <summary>Transient business/session facts shown in Release details and copied into a support request.</summary>
public sealed record ReleaseSupportContext(
    string BusinessName,
    string LocationName,
    string AddressLine1,
    string AddressLine2,
    string City,
    string State,
    string PostalCode,
    string Phone,
    string UserName,
    int UserId,
    string UserRole,
    string WorkstationName,
    string EnvironmentName,
    string ConnectionStatus);

/// <summary>
/// The four formatted strings the panel shows; StoreContact and SessionDetails can span several
/// lines.
/// </summary>
public sealed record ReleaseSupportDetails(
    string LicensedTo,
    string StoreContact,
    string DeviceId,
    string SessionDetails);

public static class ReleaseSupportPresentation
{
    /// <summary>
    /// Shared placeholder, also used by the workflow's initial field values before any data is
    /// built.
    /// </summary>
    public const string Unavailable = "Not available";

    public static ReleaseSupportDetails Build(ReleaseSupportContext? context, string? deviceId)
    {
        // Without a context only the device id can be shown; the other three fields get the
        // placeholder.
        if (context is null)
            return new ReleaseSupportDetails(Unavailable, Unavailable, Value(deviceId), Unavailable);

        var storeName = Value(context.LocationName);
        var addressLines = new[]
        {
            Clean(context.AddressLine1),
            Clean(context.AddressLine2),
            JoinCityLine(context.City, context.State, context.PostalCode),
            PhoneLine(context.Phone)
        }.Where(value => value.Length > 0).ToArray();
        // The store name always leads the block, as the placeholder if it is missing, with any
        // address lines below it.
        var storeAndContact = addressLines.Length == 0
            ? storeName
            : string.Join(Environment.NewLine, new[] { storeName }.Concat(addressLines));

        var user = Value(context.UserName);
        // The user id is appended only for a positive id and a non-empty name, so a name with id 7
        // becomes the name followed by "  ·  User ID 7".
        if (context.UserId > 0 && user != Unavailable) user += $"  ·  User ID {context.UserId}";
        // The role is capitalized with the first letter upper and the rest lower, so MANAGER and
        // manager both show as Manager.
        var role = Clean(context.UserRole) is { Length: > 0 } roleText
            ? char.ToUpperInvariant(roleText[0]) + roleText[1..].ToLowerInvariant()
            : Unavailable;
        var sessionAndSupport = string.Join(Environment.NewLine, new[]
        {
            "Logged in user: " + user,
            "Role: " + role,
            "Workstation: " + Value(context.WorkstationName),
            "Release channel: " + Value(context.EnvironmentName),
            "Connection: " + Value(context.ConnectionStatus)
        });

        return new ReleaseSupportDetails(
            Value(context.BusinessName),
            storeAndContact,
            Value(deviceId),
            sessionAndSupport);
    }

    public static string ToClipboardText(ReleaseSupportDetails details)
    {
        ArgumentNullException.ThrowIfNull(details);
        // Sections are separated by empty lines, and multi-line fields are inserted as they are.
        return string.Join(Environment.NewLine, new[]
        {
            "SyviDex POS support information",
            "Licensed to: " + details.LicensedTo,
            "",
            "Store & contact:",
            details.StoreContact,
            "",
            "Device ID: " + details.DeviceId,
            "",
            "Session & support:",
            details.SessionDetails
        });
    }

    private static string JoinCityLine(string city, string state, string postalCode)
    {
        var cleanCity = Clean(city);
        // Joins state and postal code with a space, then adds the city with a comma, skipping
        // empty parts: all three give "City, ST 12345"-style text, and with no city only "ST
        // 12345" remains.
        var stateAndPostal = string.Join(" ", new[] { Clean(state), Clean(postalCode) }
            .Where(value => value.Length > 0));
        return string.Join(", ", new[] { cleanCity, stateAndPostal }.Where(value => value.Length > 0));
    }

    private static string PhoneLine(string? phone)
    {
        var clean = Clean(phone);
        if (clean.Length == 0) return "";
        var formatted = PhoneNumberInputPolicy.Format(clean);
        // The formatted number is used only when the policy reports the cleaned input complete and
        // formatting produced text; otherwise the cleaned raw input is shown.
        return "Phone: " + (PhoneNumberInputPolicy.IsCompleteOrEmpty(clean) && formatted.Length > 0
            ? formatted
            : clean);
    }
    private static string Value(string? value)
    {
        var clean = Clean(value);
        return clean.Length == 0 ? Unavailable : clean;
    }
    private static string Clean(string? value)
    {
        // Only spaces, carriage returns and line feeds count as separators, so tabs survive; runs
        // of them collapse to one space, with none at either end.
        var clean = string.Join(" ", (value ?? "").Replace('\r', ' ').Replace('\n', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // The cut to 180 characters happens after collapsing, so the limit applies to the cleaned
        // text.
        return clean.Length <= 180 ? clean : clean[..180];
    }
}
