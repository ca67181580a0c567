using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreVo;

public sealed record InvoiceOilSpecDisplay(
    string ViscosityText,
    string QuartsText
);

public static class InvoiceOilSpecPresentation
{
    public static InvoiceOilSpecDisplay Build(
        IEnumerable<InvoiceLine> lines,
        string? selectedViscosity,
        IEnumerable<string?> matchedViscosities,
        decimal selectedQuarts,
        bool isFetching,
        string? normalWeatherViscosity = null
    )
    {
        var invoiceLines = lines.ToArray();
        // While fetching, the spec is inferred from invoice lines alone, and each field still
        // blank shows "Fetching...".
        if (isFetching)
        {
            var pending = OilServicePolicy.InferInvoiceOilSpec(
                invoiceLines, String.Empty, [], 0
            );
            return new InvoiceOilSpecDisplay(
                String.IsNullOrWhiteSpace(pending.Viscosity)
                    ? "Fetching..."
                    : pending.Viscosity,
                pending.Quarts.HasValue
                    ? $"{pending.Quarts:0.##} qt"
                    : "Fetching..."
            );
        }

        var effectiveViscosity = selectedViscosity;
        var effectiveMatches = matchedViscosities;
        // Normal-weather viscosity fills in only when nothing is selected and no sticker oil line
        // exists; with a sticker line, matches are dropped instead.
        if (
            String.IsNullOrWhiteSpace(effectiveViscosity)
            && OilServicePolicy.StickerOilLine(invoiceLines) is null
        )
        {
            effectiveViscosity = normalWeatherViscosity;
        }
        else if (String.IsNullOrWhiteSpace(effectiveViscosity))
        {
            effectiveMatches = [];
        }

        var spec = OilServicePolicy.InferInvoiceOilSpec(
            invoiceLines,
            effectiveViscosity,
            effectiveMatches,
            selectedQuarts
        );
        // Blank results show "Manual"; quarts print with up to two decimals, so 4.50 becomes "4.5
        // qt".
        return new InvoiceOilSpecDisplay(
            String.IsNullOrWhiteSpace(spec.Viscosity)
                ? "Manual"
                : spec.Viscosity,
            spec.Quarts.HasValue
                ? $"{spec.Quarts:0.##} qt"
                : "Manual"
        );
    }
}
