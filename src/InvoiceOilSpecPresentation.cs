/*
 * Turns invoice lines and the current oil selections into the viscosity and quart text for
 * display, via OilServicePolicy.InferInvoiceOilSpec.
 */
namespace MelreVo;

public sealed record InvoiceOilSpecDisplay(string ViscosityText, string QuartsText);

public static class InvoiceOilSpecPresentation
{
    public static InvoiceOilSpecDisplay Build(
        IEnumerable<InvoiceLine> lines,
        string? selectedViscosity,
        IEnumerable<string> matchedViscosities,
        decimal selectedQuarts,
        bool isFetching,
        string? normalWeatherViscosity = null)
    {
        // The lines are read into an array once, because both StickerOilLine and
        // InferInvoiceOilSpec need them.
        var lineArray = lines.ToArray();
        // While fetching, only the lines themselves feed the inference, with no selection, matches
        // or quarts; "Fetching..." fills any part it cannot resolve.
        if (isFetching)
        {
            var result = OilServicePolicy.InferInvoiceOilSpec(lineArray, "", [], 0m);
            return new InvoiceOilSpecDisplay(
                string.IsNullOrWhiteSpace(result.Viscosity) ? "Fetching..." : result.Viscosity!,
                result.Quarts is { } quarts ? $"{quarts:0.##} qt" : "Fetching...");
        }

        var effectiveViscosity = selectedViscosity;
        var effectiveMatches = matchedViscosities;
        // With no selected viscosity and no sticker oil line, the normal-weather viscosity is used
        // instead.
        if (string.IsNullOrWhiteSpace(effectiveViscosity) && OilServicePolicy.StickerOilLine(lineArray) is null)
        {
            effectiveViscosity = normalWeatherViscosity;
        }
        else if (string.IsNullOrWhiteSpace(effectiveViscosity))
        {
            // With no selected viscosity but a sticker oil line present, matched viscosities are
            // dropped.
            effectiveMatches = [];
        }

        var inferred = OilServicePolicy.InferInvoiceOilSpec(lineArray, effectiveViscosity, effectiveMatches, selectedQuarts);
        return new InvoiceOilSpecDisplay(
            string.IsNullOrWhiteSpace(inferred.Viscosity) ? "Manual" : inferred.Viscosity!,
            inferred.Quarts is { } resolvedQuarts ? $"{resolvedQuarts:0.##} qt" : "Manual");
    }
}
