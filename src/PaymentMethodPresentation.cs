/*
 * Turns payment methods and terminals into selectable action cards for checkout. BuildCards uses
 * the active configured methods, or the fallback list only when nothing is configured. It marks a
 * card selected by method id, or else by name or type, and builds a detail line from offline mode,
 * the chosen or station-default terminal, or the manual card brand. Subtitle, Icon and Accent map
 * the lowercased method type to text, glyph and brush, and an offline-terminal method overrides
 * the type for icon and accent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace MelreVo;

public static class PaymentMethodPresentation
{
    public static IReadOnlyList<ActionCard> BuildCards(
        IReadOnlyList<PaymentMethodSummary> configuredMethods,
        IReadOnlyList<PaymentMethodSummary> fallbackMethods,
        IReadOnlyList<ValorTerminalSummary> terminals,
        int selectedMethodId,
        string selectedMethodName,
        string selectedMethodType,
        int? selectedTerminalId,
        bool offlineCardProcessing,
        string manualCardBrand,
        int defaultTerminalId,
        Brush green,
        Brush red,
        Brush purple,
        Brush orange,
        Brush blue,
        Brush slate)
    {
        // Fallback methods are used only when none are configured. If every configured method is
        // inactive, the list is empty and no cards are built.
        IReadOnlyList<PaymentMethodSummary> methods = configuredMethods.Count != 0
            ? configuredMethods.Where(method => method.IsActive).ToArray()
            : fallbackMethods;
        var activeTerminals = ActiveTerminals(terminals);
        var stationDefault = StationDefaultTerminal(terminals, defaultTerminalId);
        var cards = new List<ActionCard>();
        foreach (var method in methods)
        {
            // A blank method type is treated as "other", which falls to the default subtitle, icon
            // and accent.
            var methodType = string.IsNullOrWhiteSpace(method.MethodType) ? "other" : method.MethodType.ToLowerInvariant();
            // A positive id matches by id alone. Otherwise the name must match, or, with no name
            // given, the type must match: with id 0, a blank name and type "cash", every cash-type
            // method is marked selected.
            var isSelected = selectedMethodId > 0
                ? selectedMethodId == method.Id
                : string.Equals(selectedMethodName, method.Name, StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(selectedMethodName) && string.Equals(selectedMethodType, methodType, StringComparison.OrdinalIgnoreCase);
            var detail = "";
            if (OptionalPaymentMethodPolicy.IsOfflineTerminal(method))
            {
                detail = string.IsNullOrWhiteSpace(manualCardBrand)
                    ? "Select card type · no terminal"
                    : "Offline terminal / " + manualCardBrand;
            }
            else if (method.IsValor || string.Equals(method.MethodType, "card", StringComparison.OrdinalIgnoreCase))
            {
                // An explicitly chosen terminal is looked up among all terminals, including
                // inactive or offline ones; without one, the station default or the only active
                // terminal is used.
                var terminal = selectedTerminalId is { } terminalId
                    ? terminals.FirstOrDefault(row => row.Id == terminalId)
                    : stationDefault ?? (activeTerminals.Count == 1 ? activeTerminals[0] : null);
                // Precedence: offline processing, then a resolved terminal, then a hint to choose
                // when several terminals are active, then the manual card brand.
                detail = offlineCardProcessing
                    ? "Offline card processing"
                    : terminal is null
                        ? activeTerminals.Count > 1
                            ? "Choose terminal at checkout"
                            : string.IsNullOrWhiteSpace(manualCardBrand) ? "Select card type" : "Manual card / " + manualCardBrand
                        : terminal.Name + " / " + terminal.Status;
            }

            cards.Add(new ActionCard
            {
                Id = "pay-method:" + method.Id.ToString() + ":" + method.Name,
                Title = method.Name,
                Subtitle = string.IsNullOrWhiteSpace(method.DisplayLabel) ? Subtitle(methodType) : method.DisplayLabel,
                Meta = (isSelected ? "SELECTED  •  " : "") + (string.IsNullOrWhiteSpace(detail) ? Subtitle(methodType) : detail),
                Icon = Icon(method.Name, methodType),
                Accent = Accent(method.Name, methodType, green, red, purple, orange, blue, slate),
                IsSelected = isSelected,
                Payload = method
            });
        }

        return cards;
    }

    /// <summary>
    /// The configured default counts only if it is active and online. Otherwise the single active
    /// terminal is used, and with two or more active terminals the result is null.
    /// </summary>
    public static ValorTerminalSummary? StationDefaultTerminal(IReadOnlyList<ValorTerminalSummary> terminals, int defaultTerminalId)
    {
        var activeTerminals = ActiveTerminals(terminals);
        var configured = defaultTerminalId > 0
            ? activeTerminals.FirstOrDefault(row => row.Id == defaultTerminalId)
            : null;
        return configured ?? (activeTerminals.Count == 1 ? activeTerminals[0] : null);
    }

    /// <summary>
    /// A terminal counts as active only when it is both active and online.
    /// </summary>
    public static IReadOnlyList<ValorTerminalSummary> ActiveTerminals(IReadOnlyList<ValorTerminalSummary> terminals)
        => terminals.Where(row => row.IsActive && row.IsOnline).ToArray();

    /// <summary>
    /// An offline terminal shows its status, or "unknown" when that is blank, followed by the
    /// environment.
    /// </summary>
    public static string TerminalStatusLabel(ValorTerminalSummary terminal)
    {
        var status = string.IsNullOrWhiteSpace(terminal.Status) ? "unknown" : terminal.Status;
        return terminal.IsOnline
            ? "Online / " + terminal.Environment
            : status + " / " + terminal.Environment;
    }

    /// <summary>
    /// Matching ignores case, so "Cash" maps like "cash", and any unlisted type gets the generic
    /// label.
    /// </summary>
    public static string Subtitle(string methodType) => methodType.ToLowerInvariant() switch
    {
        "cash" => "Cash drawer",
        "card" => "Terminal payment",
        "fleet" => "Fleet account",
        "check" => "Check payment",
        "gift" => "Gift card tender",
        _ => "Store payment method"
    };

    /// <summary>
    /// An offline-terminal method name takes the card glyph whatever its type.
    /// </summary>
    public static string Icon(string methodName, string methodType)
        => OptionalPaymentMethodPolicy.IsOfflineTerminal(methodName)
            ? "\uE8C7"
            : methodType.ToLowerInvariant() switch
        {
            "cash" => "\uEAFD",
            "card" => "\uE8C7",
            "fleet" => "\uE77B",
            "check" => "\uE8A5",
            "gift" => "\uE7FF",
            _ => "\uE8C8"
        };

    /// <summary>
    /// An offline-terminal method name is shown orange whatever its type; fleet and gift share
    /// purple.
    /// </summary>
    public static Brush Accent(
        string methodName,
        string methodType,
        Brush green,
        Brush red,
        Brush purple,
        Brush orange,
        Brush blue,
        Brush slate) => OptionalPaymentMethodPolicy.IsOfflineTerminal(methodName)
            ? orange
            : methodType.ToLowerInvariant() switch
        {
            "cash" => green,
            "card" => red,
            "fleet" => purple,
            "check" => blue,
            "gift" => purple,
            _ => slate
        };
}
