/*
 * Builds the text lines of a customer contact block from an order's identity summary: a name line,
 * then phone and email, address, and city-state-postal lines. Each value is trimmed, and blank
 * ones are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreVo;

public static class A4CustomerContactPresentation
{
    public static IReadOnlyList<string> Lines(OrderIdentitySummary identity)
    {
        string primary = identity.IsWalkIn
            ? "Walk-in customer"
            : Clean(identity.CustomerName, "Customer not provided");

        var lines = new List<string> { primary };
        // Walk-in orders get only the placeholder line, even when contact fields hold values.
        if (identity.IsWalkIn) return lines;

        var contact = Join(
            Prefix("Phone", identity.CustomerPhone),
            Prefix("Email", identity.CustomerEmail));
        Add(lines, contact);
        Add(lines, identity.CustomerAddress);
        // For example, "Ames", "IA" and "50010" give "Ames, IA 50010"; with no city the line is
        // "IA 50010".
        Add(lines, Join(
            identity.CustomerCity,
            Join(identity.CustomerState, identity.CustomerPostalCode, " "),
            ", "));
        return lines;
    }

    private static string Prefix(string label, string value)
    {
        string trimmed = (value ?? "").Trim();
        return trimmed.Length == 0 ? "" : label + " " + trimmed;
    }

    private static void Add(ICollection<string> lines, string value)
    {
        string trimmed = (value ?? "").Trim();
        if (trimmed.Length > 0) lines.Add(trimmed);
    }

    private static string Clean(string value, string fallback)
    {
        string trimmed = (value ?? "").Trim();
        return trimmed.Length == 0 ? fallback : trimmed;
    }

    /// <summary>
    /// Blank sides are removed before joining, so no stray separator appears; two blanks give "",
    /// which Add skips.
    /// </summary>
    private static string Join(string first, string second, string separator = "  ·  ")
    {
        return string.Join(separator,
            new[] { first, second }.Select(value => (value ?? "").Trim())
                .Where(value => value.Length > 0));
    }
}
