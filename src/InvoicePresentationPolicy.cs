namespace MelreVo;

/// <summary>
/// Keeps invoice rail copy deterministic by applying the UI's normalization and
/// empty-value omission rules independently of WPF controls.
/// </summary>
public static class InvoicePresentationPolicy
{
    /// <summary>
    /// Builds the header line shown above an invoice's service lines.
    /// Whitespace-only values are omitted; no unknown or placeholder value is
    /// invented. Vehicle and customer name are separated only when both exist.
    /// </summary>
    public static string InvoiceProfileSummary(string vehicle, string customer)
    {
        // Null and whitespace-only parts are dropped. Example: (" Civic ", "") gives "Civic", and
        // ("Civic", "Lee") gives "Civic / Lee".
        var components = new[] { vehicle, customer }
            .Select((value) => (value ?? "").Trim())
            .Where((value) => value.Length > 0);
        return string.Join(" / ", components);
    }
}
