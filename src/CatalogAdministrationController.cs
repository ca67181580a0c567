/*
 * Drives MainWindow's store-administration screens: preferred brands, the oil price book, the
 * staged product pricing catalog, and the overlays for creating a location product or a custom
 * store item. Most methods are extensions on MainWindow that write its shared screen state
 * (currentScreen, titles, Cards, input and invoice visibility, FooterRight) and then call
 * ShellPresentationController or ScopedRefreshController to redraw. Oil pricing works as a wizard:
 * target, then oil type unless a service tier supplies one, then viscosity, then a price prompt.
 * The oilPricingSelected* fields carry the choices between those steps. Product pricing loads one
 * catalog stage at a time from the api and pages the results locally; saves run inside
 * WithBusyAsync and then force a cache-version refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace MelreVo;

/// <summary>
/// Holds no state of its own. Every piece of screen and selection state lives on the MainWindow
/// instance passed as the extension receiver, so two screens that share a field (for example
/// InputText or Cards) overwrite each other when the user moves between them.
/// </summary>
internal static class CatalogAdministrationController
{
    /// <summary>
    /// Rebuilds the preferred-brand screen from PreferredBrandsScreen's presentation. It is called
    /// again after each toggle or save, so it must read all of its mode from currentScreen and
    /// never from arguments.
    /// </summary>
    internal static void RenderPreferredBrandCards(
        this MainWindow __mainWindow, bool resetFocus = true)
    {
        // Re-rendering is skipped when any other screen is current, so a late toggle or save
        // cannot replace another screen's cards.
        if (!ToolsManagementController.IsPreferredBrandsScreen(__mainWindow))
        {
            return;
        }

        // The two flags come only from the screen name. Any preferred-brands screen other than
        // these two renders as the general, non-first-setup list.
        var firstSetup = __mainWindow.currentScreen == "first-setup-preferred-brands";
        var oilOnly = __mainWindow.currentScreen == "oil-preferred-brands";
        var presentation = __mainWindow.PreferredBrandsScreen.BuildPresentation(
            __mainWindow.InputText, firstSetup, oilOnly,
            __mainWindow.blue, __mainWindow.green, __mainWindow.slate, __mainWindow.orange);
        __mainWindow.ScreenTitle = presentation.ScreenTitle;
        __mainWindow.ScreenSubtitle = presentation.ScreenSubtitle;
        __mainWindow.PrimaryButtonText = presentation.PrimaryButtonText;
        __mainWindow.showInput = true;
        __mainWindow.showInvoice = false;
        // Cards is cleared and refilled in place rather than replaced, so whatever is bound to the
        // collection keeps the same instance.
        __mainWindow.CardColumns = 3;
        __mainWindow.Cards.Clear();
        foreach (var card in presentation.Cards)
        {
            __mainWindow.Cards.Add(card);
        }

        __mainWindow.FooterRight = presentation.FooterMessage;
        // resetFocus true redraws the whole shell. False limits the redraw to the scoped catalog
        // refresh, which is the path callers take when focus should stay where it is.
        if (resetFocus)
        {
            ShellPresentationController.RefreshShell(__mainWindow);
        }
        else
        {
            ScopedRefreshController.RefreshServiceCatalog(__mainWindow);
        }
    }

    /// <summary>
    /// Flips one brand in PreferredBrandsScreen's selection and redraws immediately. No server call
    /// happens until SavePreferredBrandsAsync runs.
    /// </summary>
    internal static void TogglePreferredBrand(
        this MainWindow __mainWindow,
        PreferredBrandOption brand, string focusId)
    {
        __mainWindow.PreferredBrandsScreen.Toggle(brand);
        // The focus id is stored before the re-render, so it is already in place when the refresh
        // runs and the toggled card can regain focus.
        __mainWindow.pendingFocusId = focusId;
        __mainWindow.RenderPreferredBrandCards();
    }

    /// <summary>
    /// Saves the current brand selection, then either finishes first setup or redraws the list. The
    /// screen mode is read before the await because currentScreen can change while the save is in
    /// progress.
    /// </summary>
    internal static async Task SavePreferredBrandsAsync(this MainWindow __mainWindow)
    {
        var firstSetup = __mainWindow.currentScreen == "first-setup-preferred-brands";
        var oilOnly = __mainWindow.currentScreen == "oil-preferred-brands";
        // saved is assigned only inside the busy callback. If that callback never sets it, saved
        // stays null and the method returns without touching the screen.
        PreferredBrandSettings? saved = null;
        await __mainWindow.WithBusyAsync("Saving preferred brands", async () =>
        {
            saved = await __mainWindow.PreferredBrandsScreen.SaveAsync(
                __mainWindow.api, oilOnly, __mainWindow.lifetime.Token);
        });
        if (saved is null)
        {
            return;
        }

        // InputText is cleared before the redraw, because RenderPreferredBrandCards passes
        // InputText to BuildPresentation.
        __mainWindow.InputText = "";
        if (firstSetup)
        {
            // The count is copied to firstSetupPreferredBrandCount before ShowFirstSetupComplete
            // runs, so that screen and the footer below both see the saved number.
            __mainWindow.firstSetupPreferredBrandCount = __mainWindow.PreferredBrandsScreen.SelectedCount;
            __mainWindow.ShowFirstSetupComplete();
            // The footer is written after ShowFirstSetupComplete so that this message is the final
            // value. Zero selections means no brand filtering for the store.
            __mainWindow.FooterRight = __mainWindow.firstSetupPreferredBrandCount == 0
                ? "All available brands will be shown for this store."
                : $"{__mainWindow.firstSetupPreferredBrandCount} preferred brand(s) saved for {__mainWindow.PreferredBrandsScreen.LocationName}.";
        }
        else
        {
            __mainWindow.RenderPreferredBrandCards();
            // This is written after RenderPreferredBrandCards, which sets its own footer. Example:
            // an oil-only save with 3 brands selected gives "3 preferred oil brand(s) saved for"
            // followed by the location name.
            __mainWindow.FooterRight = __mainWindow.PreferredBrandsScreen.SelectedCount == 0
                ? oilOnly ? "Oil-brand filtering cleared. All oils are available."
                    : "Preferred brand filtering cleared. All brands are available."
                : $"{__mainWindow.PreferredBrandsScreen.SelectedCount} preferred {(oilOnly ? "oil " : "")}brand(s) saved for {__mainWindow.PreferredBrandsScreen.LocationName}.";
        }
    }

    /// <summary>
    /// Enters the oil price book. It first shows a loading card, then fetches the settings that
    /// every later oil-pricing step depends on, storing them in oilPricingAdminSettings.
    /// </summary>
    internal static async Task ShowOilPricingAdminAsync(this MainWindow __mainWindow)
    {
        __mainWindow.currentScreen = "oil-pricing-admin";
        __mainWindow.HeaderTitle = "Pricing & Stock";
        __mainWindow.ScreenTitle = "Oil price book";
        __mainWindow.ScreenSubtitle = "Loading the single branded and no-brand oil price book for this store.";
        __mainWindow.InputText = "";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(__mainWindow.InfoCard("oil-pricing-loading",
            "Loading oil pricing", "Preparing reusable prices by brand, oil type, and viscosity.",
            "Store pricing", __mainWindow.blue, "\uE895"));
        // The false argument refreshes without resetting focus, because the loading card is only
        // temporary.
        ShellPresentationController.RefreshShell(__mainWindow, false);

        try
        {
            // On success, RenderOilPricingRules replaces the loading card.
            __mainWindow.oilPricingAdminSettings = await __mainWindow.api.GetOilPricingAdminAsync(__mainWindow.lifetime.Token);
            __mainWindow.RenderOilPricingRules();
        }
        catch (Exception ex)
        {
            // On failure the loading card is swapped for an error card showing the exception
            // message. oilPricingAdminSettings keeps its previous value, which may be null.
            __mainWindow.Cards.Clear();
            __mainWindow.Cards.Add(__mainWindow.InfoCard("oil-pricing-error",
                "Oil pricing unavailable", ex.Message,
                "Try again", __mainWindow.orange, "\uE783"));
            __mainWindow.FooterRight = "Oil pricing could not be loaded.";
            ShellPresentationController.RefreshShell(__mainWindow);
        }
    }

    /// <summary>
    /// Draws the price-book list from oilPricingAdminSettings: two fixed action cards, then one
    /// card per rule. A rule card carries the rule itself as its Payload so it can be edited.
    /// </summary>
    internal static void RenderOilPricingRules(
        this MainWindow __mainWindow, bool resetFocus = true)
    {
        // With no loaded settings there is nothing to draw. Callers that need the data call
        // ShowOilPricingAdminAsync first.
        if (__mainWindow.oilPricingAdminSettings is null)
        {
            return;
        }

        __mainWindow.currentScreen = "oil-pricing-admin";
        __mainWindow.HeaderTitle = "Pricing & Stock";
        __mainWindow.ScreenTitle = "Oil price book";
        // The location name is uppercased through OrderInputPolicy.Uppercase, the same helper used
        // for the footer and for saved messages.
        __mainWindow.ScreenSubtitle = OrderInputPolicy.Uppercase(__mainWindow.oilPricingAdminSettings.LocationName)
            + " · One checkout price book for branded and no-brand oil.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        // The "Add Oil Price" and "Oil Package Stock" cards always come first, ahead of any rule
        // cards and the empty-state card.
        __mainWindow.Cards.Add(new ActionCard
        {
            Id = "oil-pricing-new",
            Title = "Add Oil Price",
            Subtitle = "Choose a no-brand service tier or a branded oil, then select viscosity and pricing method.",
            Meta = "NEW RULE",
            Icon = "\uE710",
            Accent = __mainWindow.green,
            EmphasizeMeta = true
        });
        __mainWindow.Cards.Add(new ActionCard
        {
            Id = "oil-pricing-stock",
            Title = "Oil Package Stock",
            Subtitle = "Manage branded package UOM and exact on-hand quantities. Checkout prices stay in this price book.",
            Meta = "STOCK & UOM",
            Icon = "\uE8C7",
            Accent = __mainWindow.purple,
            EmphasizeMeta = true
        });

        // Sort order: active rules first (true sorts above false under OrderByDescending), then
        // brand, oil type and viscosity, each compared case-insensitively in the current culture.
        foreach (var rule in __mainWindow.oilPricingAdminSettings.Rules
            .OrderByDescending(item => item.Active)
            .ThenBy(item => item.BrandName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.OilType, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.Viscosity, StringComparer.CurrentCultureIgnoreCase))
        {
            // A rule whose BrandName equals its OilType is a no-brand service tier, and the brand
            // is left out. BrandName "Conventional", OilType "Conventional", Viscosity "5W-30"
            // displays as "Conventional · 5W-30".
            var display = string.Equals(rule.BrandName, rule.OilType, StringComparison.OrdinalIgnoreCase)
                ? rule.OilType + " · " + rule.Viscosity
                : $"{rule.BrandName} · {rule.OilType} · {rule.Viscosity}";
            var tax = rule.Taxable ? "Taxable" : "Non-taxable";
            // All rule cards share one Id. Which rule was chosen is known only from Payload.
            __mainWindow.Cards.Add(new ActionCard
            {
                Id = "oil-pricing-rule",
                Title = display,
                Subtitle = rule.PriceDisplay + " · " + tax,
                Meta = rule.Active ? "ACTIVE" : "DISABLED",
                Icon = rule.Active ? "\uE73E" : "\uE711",
                Accent = rule.Active ? __mainWindow.blue : __mainWindow.slate,
                EmphasizeMeta = rule.Active,
                Payload = rule
            });
        }

        // The empty-state card is added below the two fixed cards, so the add action stays
        // reachable.
        if (__mainWindow.oilPricingAdminSettings.Rules.Count == 0)
        {
            __mainWindow.Cards.Add(__mainWindow.InfoCard("oil-pricing-empty",
                "No oil prices configured",
                "Add the first rule. You can price a no-brand tier such as Conventional, or a specific brand and oil type.",
                "Setup needed", __mainWindow.orange, "\uE783"));
        }

        // The footer counts every rule, active and disabled.
        __mainWindow.FooterRight = $"{__mainWindow.oilPricingAdminSettings.Rules.Count} oil price rule(s) · {
            OrderInputPolicy.Uppercase(__mainWindow.oilPricingAdminSettings.LocationName)}";
        if (resetFocus)
        {
            ShellPresentationController.RefreshShell(__mainWindow);
        }
        else
        {
            ScopedRefreshController.RefreshServiceCatalog(__mainWindow);
        }
    }

    /// <summary>
    /// Starts the add-price wizard. Any earlier target, type and viscosity are cleared, so a new
    /// rule never inherits values from a previous pass.
    /// </summary>
    internal static void ShowOilPricingTargetSelection(this MainWindow __mainWindow)
    {
        // Without settings, the price book is loaded instead (fire-and-forget) and the user lands
        // on the rule list, not the target picker.
        if (__mainWindow.oilPricingAdminSettings is null)
        {
            _ = ShowOilPricingAdminAsync(__mainWindow);
            return;
        }

        // Clearing these also makes EditOilPricingRuleAsync reject a save until all three values
        // are picked again.
        __mainWindow.oilPricingSelectedTarget = null;
        __mainWindow.oilPricingSelectedType = "";
        __mainWindow.oilPricingSelectedViscosity = "";
        __mainWindow.InputText = "";
        __mainWindow.currentScreen = "oil-pricing-target";
        __mainWindow.HeaderTitle = "Pricing & Stock";
        __mainWindow.ScreenTitle = "Choose pricing target";
        __mainWindow.ScreenSubtitle = "Use a service tier for unbranded oil, or choose a brand for brand-specific pricing.";
        __mainWindow.PrimaryButtonText = "Clear Filter";
        __mainWindow.showInput = true;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 3;
        __mainWindow.RenderOilPricingTargets();
    }

    /// <summary>
    /// Draws the target cards, filtered by the text in InputText. It is skipped on any other
    /// screen, so typing elsewhere cannot draw targets.
    /// </summary>
    internal static void RenderOilPricingTargets(
        this MainWindow __mainWindow, bool resetFocus = true)
    {
        if (__mainWindow.currentScreen != "oil-pricing-target" || __mainWindow.oilPricingAdminSettings is null)
        {
            return;
        }

        // An empty or all-whitespace query matches every target.
        var query = __mainWindow.InputText.Trim();
        // A target matches when its Name contains the query (current culture, case-insensitive) or
        // its Code contains it (ordinal, case-insensitive). Service tiers sort before brands, then
        // by name.
        var targets = __mainWindow.oilPricingAdminSettings.Targets
            .Where(target => query.Length == 0
                || target.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || target.Code.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(target => string.Equals(target.Kind, "service_tier", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(target => target.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        __mainWindow.Cards.Clear();
        foreach (var target in targets)
        {
            var serviceTier = string.Equals(target.Kind, "service_tier",
                StringComparison.OrdinalIgnoreCase);
            __mainWindow.Cards.Add(new ActionCard
            {
                Id = "oil-pricing-target",
                Title = target.Name,
                Subtitle = serviceTier
                    ? "No brand required. Applies to this service tier."
                    : "Brand-specific pricing. Oil type is selected next.",
                Meta = serviceTier ? "NO BRAND" : "BRAND",
                Icon = serviceTier ? "\uE7B8" : "\uE8D4",
                Accent = serviceTier ? __mainWindow.orange : __mainWindow.blue,
                EmphasizeMeta = serviceTier,
                Payload = target
            });
        }

        // The empty card appears only when the filter removes every target.
        if (targets.Length == 0)
        {
            __mainWindow.Cards.Add(__mainWindow.InfoCard("oil-pricing-target-empty",
                "No matching target", "Clear the filter or add the brand to the catalog first.",
                "No results", __mainWindow.orange, "\uE783"));
        }

        __mainWindow.FooterRight = $"{targets.Length} available pricing target(s)";
        // resetFocus is passed through, so filtering while typing can redraw without moving focus.
        ShellPresentationController.RefreshShell(__mainWindow, resetFocus);
    }

    /// <summary>
    /// Records the chosen target and sends the wizard either to oil types or straight to
    /// viscosities.
    /// </summary>
    internal static void SelectOilPricingTarget(
        this MainWindow __mainWindow, OilPricingTargetOption target)
    {
        __mainWindow.oilPricingSelectedTarget = target;
        // Only a service tier supplies its own oil type. A brand starts with an empty type and
        // always goes through the oil-type picker.
        __mainWindow.oilPricingSelectedType = string.Equals(
            target.Kind, "service_tier", StringComparison.OrdinalIgnoreCase)
            ? target.OilType
            : "";
        __mainWindow.oilPricingSelectedViscosity = "";
        __mainWindow.InputText = "";
        // A service tier whose OilType is blank also falls through to the oil-type picker.
        if (!string.IsNullOrWhiteSpace(__mainWindow.oilPricingSelectedType))
        {
            // Service-tier target that carries its own OilType (e.g.
            // "Conventional") — skip the oil-type picker entirely and go
            // straight to viscosity selection.
            __mainWindow.ShowOilPricingViscosities();
            return;
        }
        // The sketch below shows the usual path; EditOilPricingRuleAsync is reached after a
        // viscosity card is chosen.
        __mainWindow.ShowOilPricingTypes();
    }

    /// <summary>
    /// Lists every oil type from the loaded settings for the selected target.
    /// </summary>
    internal static void ShowOilPricingTypes(this MainWindow __mainWindow)
    {
        // Any missing prerequisite restarts at target selection, which clears the partial
        // selections.
        if (__mainWindow.oilPricingAdminSettings is null || __mainWindow.oilPricingSelectedTarget is null)
        {
            __mainWindow.ShowOilPricingTargetSelection();
            return;
        }

        __mainWindow.currentScreen = "oil-pricing-type";
        __mainWindow.HeaderTitle = "Pricing & Stock";
        __mainWindow.ScreenTitle = "Choose oil type";
        __mainWindow.ScreenSubtitle = __mainWindow.oilPricingSelectedTarget.Name + " · Select the branded oil's service tier.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        // The list is the same for every target. Payload carries the type string for the next
        // step.
        foreach (var type in __mainWindow.oilPricingAdminSettings.OilTypes)
        {
            __mainWindow.Cards.Add(new ActionCard
            {
                Id = "oil-pricing-type",
                Title = type,
                Subtitle = $"Create {__mainWindow.oilPricingSelectedTarget.Name} {type} pricing.",
                Meta = "OIL TYPE",
                Icon = "\uE7B8",
                Accent = __mainWindow.blue,
                Payload = type
            });
        }

        ShellPresentationController.RefreshShell(__mainWindow);
    }

    /// <summary>
    /// Lists the store's viscosities, once a target and an oil type are both set.
    /// </summary>
    internal static void ShowOilPricingViscosities(this MainWindow __mainWindow)
    {
        // A blank oil type counts as missing here, so a brand target that skipped the type step is
        // sent back to target selection.
        if (__mainWindow.oilPricingAdminSettings is null
            || __mainWindow.oilPricingSelectedTarget is null
            || string.IsNullOrWhiteSpace(__mainWindow.oilPricingSelectedType))
        {
            __mainWindow.ShowOilPricingTargetSelection();
            return;
        }

        __mainWindow.currentScreen = "oil-pricing-viscosity";
        __mainWindow.HeaderTitle = "Pricing & Stock";
        __mainWindow.ScreenTitle = "Choose viscosity";
        __mainWindow.ScreenSubtitle = __mainWindow.oilPricingSelectedTarget.Name + " · " + __mainWindow.oilPricingSelectedType;
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 3;
        __mainWindow.Cards.Clear();
        // The same viscosity list is offered for every target and type.
        foreach (var viscosity in __mainWindow.oilPricingAdminSettings.Viscosities)
        {
            __mainWindow.Cards.Add(new ActionCard
            {
                Id = "oil-pricing-viscosity",
                Title = viscosity,
                Subtitle = "Configure straight per-quart or base-plus-extra pricing.",
                Meta = "VISCOSITY",
                Icon = "\uE7B8",
                Accent = __mainWindow.green,
                Payload = viscosity
            });
        }

        ShellPresentationController.RefreshShell(__mainWindow);
    }

    /// <summary>
    /// Adds a new oil rule (rule null) or edits an existing one. It builds a price prompt seeded
    /// from the rule or from defaults, then saves the result and redraws the price book.
    /// </summary>
    internal static async Task EditOilPricingRuleAsync(this MainWindow __mainWindow, OilPricingRuleSummary? rule)
    {
        // Without settings the price book is loaded and nothing is edited. Once it loads, the user
        // has to choose the rule again.
        if (__mainWindow.oilPricingAdminSettings is null)
        {
            await __mainWindow.ShowOilPricingAdminAsync();
            return;
        }

        // Editing a listed rule rebuilds the wizard state from that rule, so the edit does not
        // depend on any earlier wizard choices.
        if (rule is not null)
        {
            // Looks for the rule's target by code (ordinal) or by name (culture,
            // case-insensitive). If none matches, a target is created from the rule, and BrandName
            // equal to OilType marks it as a service tier, the same convention used when rules are
            // displayed.
            __mainWindow.oilPricingSelectedTarget = __mainWindow.oilPricingAdminSettings.Targets.FirstOrDefault(
                target => string.Equals(target.Code, rule.BrandCode, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(target.Name, rule.BrandName, StringComparison.CurrentCultureIgnoreCase))
                ?? new OilPricingTargetOption(
                    rule.BrandCode, rule.BrandName,
                    string.Equals(rule.BrandName, rule.OilType, StringComparison.OrdinalIgnoreCase)
                        ? "service_tier"
                        : "brand",
                    string.Equals(rule.BrandName, rule.OilType, StringComparison.OrdinalIgnoreCase)
                        ? rule.OilType
                        : "");
            // Type and viscosity always come from the rule, even when the matched target is a
            // service tier with its own OilType.
            __mainWindow.oilPricingSelectedType = rule.OilType;
            __mainWindow.oilPricingSelectedViscosity = rule.Viscosity;
        }

        // For a new rule, all three values must come from the target, type and viscosity screens.
        // If any is blank, the footer explains and the wizard restarts.
        if (__mainWindow.oilPricingSelectedTarget is null
            || string.IsNullOrWhiteSpace(__mainWindow.oilPricingSelectedType)
            || string.IsNullOrWhiteSpace(__mainWindow.oilPricingSelectedViscosity))
        {
            __mainWindow.FooterRight = "Choose a brand or service tier, oil type, and viscosity first.";
            __mainWindow.ShowOilPricingTargetSelection();
            return;
        }

        var serviceTier = string.Equals(
            __mainWindow.oilPricingSelectedTarget.Kind,
            "service_tier",
            StringComparison.OrdinalIgnoreCase);
        // A service tier leaves out the target name because it matches the type: type
        // "Conventional" with viscosity "5W-30" gives "Conventional 5W-30". A brand target gives
        // "Name Type Viscosity".
        var display = serviceTier
            ? __mainWindow.oilPricingSelectedType + " " + __mainWindow.oilPricingSelectedViscosity
            : $"{__mainWindow.oilPricingSelectedTarget.Name} {__mainWindow.oilPricingSelectedType} {__mainWindow.oilPricingSelectedViscosity}";
        // The prompt is seeded from a ProductSummary built here. Its id is "oil-rule:new" or
        // "oil-rule:" plus the rule id. New rules default to base_plus_extra, 5 base quarts and
        // taxable. Base and extra prices are seeded only when the existing rule is
        // base_plus_extra.
        var prompt = await InvoiceLineCreationController.ShowMissingPricePromptAsync(
            __mainWindow,
            display,
            new decimal(5),
            "oil",
            new ProductSummary(
                rule is null ? $"oil-rule:new" : $"oil-rule:{rule.Id}",
                display,
                "Reusable checkout pricing rule",
                OrderInputPolicy.Uppercase(__mainWindow.oilPricingAdminSettings.LocationName),
                rule?.PerQuartPrice ?? 0m,
                true,
                true)
            {
                Taxable = rule?.Taxable ?? true,
                PriceLocked = true,
                PricingMode = rule?.PricingMode ?? "base_plus_extra",
                PricingDetail = rule?.PriceDisplay ?? "",
                BaseQuarts = rule is not null && rule.BaseQuarts > 0m
                    ? rule.BaseQuarts
                    : 5m,
                BasePrice = rule is not null
                    && rule.PricingMode.Equals("base_plus_extra", StringComparison.OrdinalIgnoreCase)
                    ? rule.BasePrice
                    : (decimal?)null,
                ExtraQuartPrice = rule is not null && rule.PricingMode == "base_plus_extra"
                    ? rule.ExtraQuartPrice
                    : (decimal?)null,
            },
            true,
            false,
            false,
            rule is null ? "Add Oil Pricing" : "Edit Oil Pricing",
            "Choose Straight Per Qt or Base + Extra, then set taxable and active status.",
            rule?.Active ?? true);
        // A null prompt result ends the method with no save and no change of screen.
        if (prompt is null)
        {
            return;
        }

        OilPricingAdminSettings? saved = null;
        // The prompt's mode is normalized with isOil true. "metric" or "base_plus_extra" is saved
        // as base_plus_extra, and any other value as per_quart.
        var saveMode = CatalogAdministrationController.NormalizePricingModeForSave(prompt.PricingMode, isOil: true);
        await __mainWindow.WithBusyAsync("Saving oil pricing", async () =>
        {
            // Only the active mode's price fields are sent. Per_quart sends UnitPrice with zero
            // base fields, base_plus_extra sends zero UnitPrice, and a null base value becomes 0.
            // Rule id 0 marks a new rule.
            saved = await __mainWindow.api.SaveOilPricingRuleAsync(
                rule?.Id ?? 0,
                __mainWindow.oilPricingSelectedTarget.Code,
                __mainWindow.oilPricingSelectedTarget.Name,
                __mainWindow.oilPricingSelectedType,
                __mainWindow.oilPricingSelectedViscosity,
                saveMode,
                saveMode == "per_quart" ? prompt.UnitPrice : 0m,
                saveMode == "base_plus_extra" ? prompt.BaseQuarts ?? 0m : 0m,
                saveMode == "base_plus_extra" ? prompt.BasePrice ?? 0m : 0m,
                saveMode == "base_plus_extra" ? prompt.ExtraQuartPrice ?? 0m : 0m,
                prompt.Taxable,
                prompt.Active,
                __mainWindow.lifetime.Token);
            // The forced cache-version refresh runs only after the save call returns, inside the
            // same busy section.
            await __mainWindow.api.RefreshCacheVersionsAsync(__mainWindow.lifetime.Token, force: true);
        });
        if (saved is null)
        {
            return;
        }

        // The returned settings replace the local copy, so the list shows the server's rules. The
        // selections are cleared before the redraw.
        __mainWindow.oilPricingAdminSettings = saved;
        __mainWindow.oilPricingSelectedTarget = null;
        __mainWindow.oilPricingSelectedType = "";
        __mainWindow.oilPricingSelectedViscosity = "";
        __mainWindow.RenderOilPricingRules();
        // This is written after RenderOilPricingRules because that method sets its own rule-count
        // footer.
        __mainWindow.FooterRight = display + " pricing saved for " + OrderInputPolicy.Uppercase(saved.LocationName) + ".";
    }

    /// <summary>
    /// Opens product pricing at the top of its hierarchy. It clears every stage selection and the
    /// filter text, because each later stage's query is built from these fields.
    /// </summary>
    internal static void ShowProductPricingAdmin(this MainWindow __mainWindow)
    {
        __mainWindow.pricingSelectedCategory = "";
        __mainWindow.pricingSelectedCategoryName = "";
        __mainWindow.pricingSelectedViscosity = "";
        __mainWindow.pricingSelectedBrand = "";
        __mainWindow.InputText = "";
        // Begin with Categories, the true parent. Category → viscosity
        // where applicable → brand → product.
        _ = LoadPricingCatalogStageAsync(__mainWindow, "categories");
    }

    /// <summary>
    /// Loads one catalog stage with the current category, viscosity and brand selections and the
    /// query. A stage other than "viscosities", "brands" or "products" (including "categories")
    /// maps to the service-choice screen.
    /// </summary>
    internal static async Task LoadPricingCatalogStageAsync(
        this MainWindow __mainWindow, string stage, string query = "")
    {
        __mainWindow.pricingCatalogStage = stage;
        // currentScreen, ScreenTitle and ScreenSubtitle are all derived from the stage name, so
        // they always agree with pricingCatalogStage.
        __mainWindow.currentScreen = stage switch
        {
            "viscosities" => "pricing-viscosities",
            "brands" => "pricing-brands",
            "products" => "pricing-products",
            _ => "pricing-admin"
        };
        __mainWindow.HeaderTitle = "Pricing & Stock";
        __mainWindow.ScreenTitle = stage switch
        {
            "viscosities" => "Choose oil viscosity",
            "brands" => "Choose brand",
            "products" => "Choose product",
            _ => "Choose service"
        };
        // For engine oil the viscosity is shown in the brand and product subtitles, since only
        // that category adds a viscosity step before brand.
        __mainWindow.ScreenSubtitle = stage switch
        {
            "viscosities" => __mainWindow.pricingSelectedCategoryName + " · Viscosity comes before brand for engine oil.",
            "brands" when __mainWindow.pricingSelectedCategory == "engine_oil"
                => __mainWindow.pricingSelectedCategoryName + " · " + __mainWindow.pricingSelectedViscosity + " · Choose a brand.",
            "brands" => __mainWindow.pricingSelectedCategoryName + " · Choose a brand.",
            "products" when __mainWindow.pricingSelectedCategory == "engine_oil"
                => $"{__mainWindow.pricingSelectedCategoryName} · {__mainWindow.pricingSelectedViscosity} · {__mainWindow.pricingSelectedBrand} · Select a product to manage price and stock.",
            "products" => __mainWindow.pricingSelectedCategoryName + " · " + __mainWindow.pricingSelectedBrand + " · Select a product to manage price and stock.",
            _ => "Choose a service. Engine Oil opens one price book for both no-brand service tiers and branded oils."
        };
        __mainWindow.PrimaryButtonText = "Filter";
        // The filter input is shown only on the products stage, and it is the only stage whose
        // footer button text "Filter" can have any effect.
        __mainWindow.showInput = stage == "products";
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 3;
        __mainWindow.Cards.Clear();
        // The loading card's title reuses ScreenTitle set above: "Choose brand" gives "Loading
        // choose brand".
        __mainWindow.Cards.Add(__mainWindow.InfoCard("pricing-loading", "Loading " + __mainWindow.ScreenTitle.ToLowerInvariant(), "Preparing this store's catalog and inventory.", "Store pricing", __mainWindow.blue, "\uE895"));
        // The false argument keeps focus where it is during loading, as in
        // ShowOilPricingAdminAsync.
        ShellPresentationController.RefreshShell(__mainWindow, false);
        try
        {
            // Every stage receives all three selections. Ones not yet chosen are the empty strings
            // set by ShowProductPricingAdmin.
            var items = await __mainWindow.api.BrowsePricingCatalogAsync(
                stage,
                __mainWindow.pricingSelectedCategory,
                __mainWindow.pricingSelectedViscosity,
                __mainWindow.pricingSelectedBrand,
                query,
                __mainWindow.lifetime.Token);
            // Any stage other than "legacy-search" is stored and paged. The page index resets to
            // 0, and RenderPricingCatalogPage does its own refresh, which is why the method
            // returns early here.
            if (!string.Equals(stage, "legacy-search", StringComparison.OrdinalIgnoreCase))
            {
                __mainWindow.pricingCatalogItems.Clear();
                __mainWindow.pricingCatalogItems.AddRange(items);
                __mainWindow.pricingCatalogPageIndex = 0;
                __mainWindow.RenderPricingCatalogPage();
                return;
            }
            // The "legacy-search" results are drawn straight into Cards with no paging and without
            // touching pricingCatalogItems, after a card pointing to the separate oil price book.
            __mainWindow.Cards.Clear();
            __mainWindow.Cards.Add(__mainWindow.InfoCard("pricing-oil-guide", "Engine oil has its own price book", "Return to Pricing & Stock → Oil for branded or no-brand viscosity rules and either pricing metric.", "OIL PRICING", __mainWindow.orange, "\uE7B8"));
            if (items.Count == 0)
            {
                __mainWindow.Cards.Add(__mainWindow.InfoCard("pricing-empty", "No products found", "Try a brand, product name, part number, or category.", "Search", __mainWindow.orange, "\uE783"));
            }

            foreach (var product in items)
            {
                __mainWindow.Cards.Add(__mainWindow.ProductCard("pricing-product", product, __mainWindow.green));
            }
        }
        catch (Exception ex)
        {
            // On failure the cached items are cleared too, so a later page change cannot bring
            // back results from an earlier stage.
            __mainWindow.pricingCatalogItems.Clear();
            __mainWindow.Cards.Clear();
            __mainWindow.Cards.Add(__mainWindow.InfoCard("pricing-error", "Pricing catalog unavailable", ex.Message, "Try again", __mainWindow.orange, "\uE783"));
        }

        ShellPresentationController.RefreshShell(__mainWindow);
    }

    /// <summary>
    /// Draws one page of pricingCatalogItems. On the products stage the first page begins with a
    /// "Create Missing Product" card that takes up one slot.
    /// </summary>
    internal static void RenderPricingCatalogPage(this MainWindow __mainWindow)
    {
        __mainWindow.Cards.Clear();
        var pageSize = __mainWindow.PricingCatalogPageSize();
        var virtualCount = __mainWindow.PricingCatalogVirtualItemCount();
        // Page count is taken from the virtual count, which includes the create card, with a
        // minimum of 1. The stored index is clamped, so it stays valid after a resize or a shorter
        // list.
        var pageCount = Math.Max(1, (int)Math.Ceiling((double)virtualCount / pageSize));
        __mainWindow.pricingCatalogPageIndex = Math.Clamp(
            __mainWindow.pricingCatalogPageIndex, 0, pageCount - 1);
        // Worked example: products stage, 20 items, page size 9. The virtual count is 21, giving 3
        // pages. Page 0 shows the create card plus items 0 to 7. Page 1 starts at 9 minus 1, so
        // items 8 to 16. Page 2 shows items 17 to 19.
        var start = __mainWindow.pricingCatalogPageIndex * pageSize;
        var remaining = pageSize;
        if (__mainWindow.pricingCatalogStage == "products" && start == 0)
        {
            __mainWindow.Cards.Add(__mainWindow.MenuCard(
                "pricing-product-create", "Create Missing Product",
                "Add a part for this location now and submit it to SyviDex POS for shared-catalog review.",
                "Location + review", __mainWindow.purple, "\uE710"));
            remaining--;
        }
        // On the products stage the item offset is one lower than the slot offset because the
        // create card took slot 0. Max keeps page 0 at item 0.
        var productStart = __mainWindow.pricingCatalogStage == "products" ? Math.Max(0, start - 1) : start;
        foreach (var product in __mainWindow.pricingCatalogItems.Skip(productStart).Take(remaining))
        {
            if (__mainWindow.pricingCatalogStage == "products")
            {
                __mainWindow.Cards.Add(__mainWindow.ProductCard("pricing-product", product,
                    product.StockQuantity > 0 ? __mainWindow.green : __mainWindow.orange));
            }
            else
            {
                var id = __mainWindow.pricingCatalogStage switch
                {
                    "viscosities" => "pricing-viscosity-select",
                    "brands" => "pricing-brand-select",
                    _ => "pricing-category"
                };
                // Category cards take their icon from the item's Category. Viscosity and brand
                // stages each use one fixed icon.
                var icon = __mainWindow.pricingCatalogStage == "categories"
                    ? ServiceIconPresentation.ServiceIcon(product.Category)
                    : __mainWindow.pricingCatalogStage == "viscosities" ? "\uE9CE" : "\uE8D4";
                __mainWindow.Cards.Add(new ActionCard
                {
                    Id = id,
                    Title = product.Name,
                    Subtitle = product.Detail,
                    Meta = product.Meta,
                    Accent = __mainWindow.pricingCatalogStage == "viscosities" ? __mainWindow.blue : __mainWindow.green,
                    Icon = icon,
                    Payload = product
                });
            }
        }

        // With no items, an empty card replaces the paging cards. On the products stage the create
        // card is still shown above it.
        if (__mainWindow.pricingCatalogItems.Count == 0)
        {
            __mainWindow.Cards.Add(__mainWindow.InfoCard("pricing-empty",
                "No matching options",
                __mainWindow.pricingCatalogStage == "products"
                    ? "Create the missing product above, clear the filter, or choose another brand."
                    : "This catalog path has no products yet. Return and choose another option.",
                "Catalog", __mainWindow.orange, "\uE783"));
        }
        else
        {
            __mainWindow.AddPaginationCards("pricing-page-prev", "pricing-page-next",
                __mainWindow.pricingCatalogPageIndex, pageCount, "Product pricing",
                __mainWindow.blue, __mainWindow.green);
        }

        // The footer counts real items only, never the create card.
        __mainWindow.FooterRight = $"{__mainWindow.pricingCatalogItems.Count} option(s) · Page {__mainWindow.pricingCatalogPageIndex + 1} of {pageCount}";
        ShellPresentationController.RefreshShell(__mainWindow);
    }

    /// <summary>
    /// The item count plus one on the products stage for the create card. Paging math uses this
    /// value, while the footer uses the plain item count.
    /// </summary>
    internal static int PricingCatalogVirtualItemCount(this MainWindow __mainWindow)
        => __mainWindow.pricingCatalogItems.Count
           + (__mainWindow.pricingCatalogStage == "products" ? 1 : 0);

    /// <summary>
    /// Page size is whole rows of cards. Rows equal the estimated visible rows (for a 112-unit card
    /// height) capped at 4, minus one, with a floor of 1. An estimate of 5 rows with 3 columns
    /// gives 3 rows, so 9 cards.
    /// </summary>
    internal static int PricingCatalogPageSize(this MainWindow __mainWindow)
    {
        var rows = Math.Max(1, Math.Min(__mainWindow.EstimateVisibleCardRows(112d), 4) - 1);
        return Math.Max(__mainWindow.CardColumns, __mainWindow.CardColumns * rows);
    }

    /// <summary>
    /// Opens the create-product overlay with empty fields. The brand list is loaded in the
    /// background, so the overlay appears before its brand options arrive.
    /// </summary>
    internal static void ShowCreatePricingProductOverlay(this MainWindow __mainWindow)
    {
        // Clearing the submitting flag re-enables the submit button in case an earlier submit
        // ended with it set.
        __mainWindow.SetCreateProductSubmitting(false);
        __mainWindow.CreateProductPartNumberText = "";
        __mainWindow.CreateProductDescriptionText = "";
        __mainWindow.CreateProductPriceText = "";
        __mainWindow.CreateProductBrandOptions.Clear();
        __mainWindow.CreateProductBrandSelection = null;
        __mainWindow.CreateProductMessage = "Choose a preferred brand. The product is available here immediately and its current-vehicle fitment is remembered for future matching vehicles.";
        __mainWindow.showCreateProductOverlay = true;
        // These properties are computed, so change notifications are raised by hand to make the
        // bindings read them again.
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateProductContextText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateProductVisibility));
        // Focus is queued on the dispatcher at Input priority instead of being set directly, so
        // the request runs after the current work and the visibility change are processed.
        __mainWindow.Dispatcher.BeginInvoke(
            () => __mainWindow.CreateProductPartNumberBox?.Focus(),
            System.Windows.Threading.DispatcherPriority.Input);
        _ = LoadCreateProductBrandsAsync(__mainWindow);
    }

    /// <summary>
    /// Fills the brand choices: a "No brand" entry, then the current pricing brand if it is not
    /// already present, then every brand the store has selected as preferred.
    /// </summary>
    internal static async Task LoadCreateProductBrandsAsync(this MainWindow __mainWindow)
    {
        try
        {
            var settings = await __mainWindow.api.GetPreferredBrandsAsync(__mainWindow.lifetime.Token);
            // Only brands the store has selected are offered.
            var options = settings.Brands.Where(option => option.Selected).ToList();
            // The brand being browsed is added even if it is not preferred, with that name used as
            // both values, so the choice can match it by Name below.
            if (!string.IsNullOrWhiteSpace(__mainWindow.pricingSelectedBrand)
                && options.All(option => !string.Equals(option.Name, __mainWindow.pricingSelectedBrand, StringComparison.OrdinalIgnoreCase)))
            {
                options.Insert(0, new PreferredBrandOption(__mainWindow.pricingSelectedBrand, __mainWindow.pricingSelectedBrand, true));
            }
            // "No brand" is inserted last at index 0, so it always comes first and the list is
            // never empty.
            options.Insert(0, new PreferredBrandOption("", "No brand", true));
            __mainWindow.CreateProductBrandOptions.Clear();
            foreach (var option in options)
            {
                __mainWindow.CreateProductBrandOptions.Add(option);
            }
            // Preselects the option whose Name matches the browsed brand. If none matches,
            // including when no brand is being browsed, it falls back to "No brand" at index 0.
            __mainWindow.CreateProductBrandSelection = options.FirstOrDefault(option =>
                string.Equals(option.Name, __mainWindow.pricingSelectedBrand, StringComparison.OrdinalIgnoreCase)) ?? options[0];
        }
        catch (Exception ex)
        {
            // On failure the existing options stay as they were, which is empty right after
            // ShowCreatePricingProductOverlay, and the error is shown as the overlay message.
            __mainWindow.CreateProductMessage = "Preferred brands could not be loaded: " + ex.Message;
        }
    }

    /// <summary>
    /// Hides the overlay without clearing its fields; ShowCreatePricingProductOverlay clears them
    /// when it opens next.
    /// </summary>
    internal static void CloseCreatePricingProductOverlay(this MainWindow __mainWindow)
    {
        __mainWindow.showCreateProductOverlay = false;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateProductVisibility));
    }

    /// <summary>
    /// Checks the overlay fields, creates the product for this location, and then returns to
    /// whichever screen opened the overlay.
    /// </summary>
    internal static async Task SaveCreatedPricingProductAsync(this MainWindow __mainWindow)
    {
        var partNumber = __mainWindow.CreateProductPartNumberText.Trim();
        var description = __mainWindow.CreateProductDescriptionText.Trim();
        // An option with a blank Code, such as "No brand", saves as an empty brand. Otherwise the
        // option's trimmed Name is used.
        var brand = string.IsNullOrWhiteSpace(__mainWindow.CreateProductBrandSelection?.Code)
            ? ""
            : __mainWindow.CreateProductBrandSelection?.Name?.Trim() ?? "";
        // The price is parsed in the current culture with NumberStyles.Number, which allows group
        // separators and a sign but no currency symbol.
        if (partNumber.Length == 0 || description.Length == 0
            || !decimal.TryParse(__mainWindow.CreateProductPriceText, NumberStyles.Number, CultureInfo.CurrentCulture, out var price))
        {
            __mainWindow.CreateProductMessage = "Part number, part description, and price are required. Brand is optional.";
            return;
        }
        // The service flow is recognized only by createProductReturnScreen being
        // "service-products". Any other value counts as pricing administration.
        var serviceFlow = __mainWindow.createProductReturnScreen == "service-products";
        // In the service flow a vehicle id is required. The pattern is true when selectedVehicle
        // or its Id is null, or when the Id is not positive.
        if (serviceFlow && __mainWindow.selectedVehicle?.Id is not > 0)
        {
            __mainWindow.CreateProductMessage = "Select a vehicle before creating a product so its fitment can be remembered.";
            return;
        }
        // Negative prices are always rejected. A price of zero is accepted only when the selected
        // pricing category is oil_filter.
        if (price < 0m
            || (price == 0m && !string.Equals(__mainWindow.pricingSelectedCategory, "oil_filter", StringComparison.OrdinalIgnoreCase)))
        {
            __mainWindow.CreateProductMessage = "Enter a price greater than $0.00. Oil filters may be $0.00 when included free.";
            return;
        }

        ProductSummary? created = null;
        await __mainWindow.WithBusyAsync("Creating location product", async () =>
        {
            // The source tag and the vehicle id depend on serviceFlow. The vehicle id is sent only
            // in the service flow.
            created = await __mainWindow.api.CreatePricingProductAsync(
                __mainWindow.pricingSelectedCategory,
                __mainWindow.pricingSelectedCategoryName,
                __mainWindow.pricingSelectedViscosity,
                brand,
                partNumber,
                description,
                price,
                serviceFlow ? "service_flow" : "pricing_admin",
                serviceFlow ? __mainWindow.selectedVehicle?.Id : null,
                __mainWindow.lifetime.Token);
            await __mainWindow.api.RefreshCacheVersionsAsync(__mainWindow.lifetime.Token, force: true);
        }, true);
        // A null result ends the method with the overlay still open, so the user can correct the
        // input and try again.
        if (created is null)
        {
            return;
        }

        // The overlay is closed before the return screen loads, so that screen is not drawn
        // underneath an open overlay.
        __mainWindow.CloseCreatePricingProductOverlay();
        __mainWindow.FooterRight = created.Name + " is ready at this location and pending platform catalog review.";
        // The service flow reopens the current product page using a card built from
        // productPageCategory and productPageHeader. Otherwise the products stage is reloaded with
        // the current filter text.
        if (__mainWindow.createProductReturnScreen == "service-products")
        {
            var category = __mainWindow.productPageCategory;
            var title = __mainWindow.productPageHeader;
            await __mainWindow.ShowServiceProductsAsync(new ActionCard
            {
                Id = category,
                Title = title,
                Subtitle = "Location product created by store admin.",
                Accent = __mainWindow.green,
                Icon = ServiceIconPresentation.ServiceIcon(category)
            }, render: false);
        }
        else
        {
            await __mainWindow.LoadPricingCatalogStageAsync("products", __mainWindow.InputText);
        }
    }

    /// <summary>
    /// Cancel only hides the overlay; the field values are kept until it opens again.
    /// </summary>
    internal static void CreateProductCancel_Click(
        this MainWindow __mainWindow,
        object sender, RoutedEventArgs e)
        => __mainWindow.CloseCreatePricingProductOverlay();

    /// <summary>
    /// Single-flight submit used by the button and the shortcut. The flag makes a second trigger
    /// during a save return without doing anything.
    /// </summary>
    internal static async Task SaveCreatedPricingProductFromShortcutAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.createProductSubmitting)
        {
            return;
        }
        // The flag is set before the await and cleared in finally, so it is cleared again whether
        // the save succeeds, fails validation or throws.
        __mainWindow.SetCreateProductSubmitting(true);
        try
        {
            await __mainWindow.SaveCreatedPricingProductAsync();
        }
        catch (Exception ex)
        {
            // Exceptions are turned into the overlay message here, so the async void click handler
            // never sees them.
            __mainWindow.CreateProductMessage = "Could not create this product. " + ex.Message;
        }
        finally
        {
            __mainWindow.SetCreateProductSubmitting(false);
        }
    }

    /// <summary>
    /// Raises notifications only when the value actually changes, which keeps repeated set-to-false
    /// calls cheap.
    /// </summary>
    internal static void SetCreateProductSubmitting(this MainWindow __mainWindow, bool submitting)
    {
        if (__mainWindow.createProductSubmitting == submitting)
        {
            return;
        }
        __mainWindow.createProductSubmitting = submitting;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateProductCanSubmit));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateProductSubmitText));
    }

    /// <summary>
    /// async void is the shape WPF event handlers need. Errors from the save are caught inside
    /// SaveCreatedPricingProductFromShortcutAsync.
    /// </summary>
    internal static async void CreateProductSave_Click(
        this MainWindow __mainWindow,
        object sender, RoutedEventArgs e)
        => await __mainWindow.SaveCreatedPricingProductFromShortcutAsync();

    /// <summary>
    /// Opens the store-item overlay in plain create mode. It refuses without permission or when the
    /// api is offline, leaving only a footer message.
    /// </summary>
    internal static void ShowCreateCustomServiceEntryOverlay(this MainWindow __mainWindow)
    {
        if (!__mainWindow.CanCreateCustomServiceEntry())
        {
            __mainWindow.FooterRight = "Manager access is required to create a store item.";
            return;
        }

        if (__mainWindow.api.IsOfflineMode)
        {
            __mainWindow.FooterRight = "Connect to create an item for this location.";
            return;
        }

        // Both price-book editor flags are cleared, so SaveCustomServiceEntryAsync takes the
        // create path and not the price-book editor path.
        __mainWindow.priceBookEditorActive = false;
        __mainWindow.priceBookEditorExisting = false;
        __mainWindow.CreateCustomServiceEntryIsParent = false;
        __mainWindow.CreateCustomServiceEntryNameText = "";
        __mainWindow.CreateCustomServiceEntryPriceText = "";
        __mainWindow.CreateCustomServiceEntryMessage =
            "Keep Name blank when the employee should enter a custom description at checkout.";
        __mainWindow.showCreateCustomServiceEntryOverlay = true;
        // Each property below is computed from the overlay and editor flags, so all of them are
        // notified after the flags change.
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryContext));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryEditorTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntrySubmitText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryNameHint));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryLegacyHintVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryPriceBookHintVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryTypeEnabled));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryTypeSelectorVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryTypeSummaryVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryPriceVisibility));
        // Focus is deferred to Input priority for the same reason as in the create-product
        // overlay.
        __mainWindow.Dispatcher.BeginInvoke(
            () => __mainWindow.CreateCustomServiceEntryNameBox?.Focus(),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Closes the store-item overlay and the icon picker, and resets the editor flags, so the next
    /// open starts in create mode.
    /// </summary>
    internal static void CloseCreateCustomServiceEntryOverlay(this MainWindow __mainWindow)
    {
        // The icon picker is closed first so it cannot stay open after the overlay hides.
        __mainWindow.PriceBookIconPickerScreen.Close();
        __mainWindow.showCreateCustomServiceEntryOverlay = false;
        __mainWindow.priceBookEditorActive = false;
        __mainWindow.priceBookEditorExisting = false;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryEditorTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntrySubmitText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryNameHint));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryLegacyHintVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryPriceBookHintVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryTypeEnabled));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryTypeSelectorVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryTypeSummaryVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CreateCustomServiceEntryPriceVisibility));
    }

    /// <summary>
    /// One save entry point for the store-item overlay. Price-book editing is handed off; otherwise
    /// a custom item or a parent category is created under productPageCategory.
    /// </summary>
    internal static async Task SaveCustomServiceEntryAsync(this MainWindow __mainWindow)
    {
        // When the price-book editor is active, none of the checks below apply.
        if (__mainWindow.priceBookEditorActive)
        {
            await __mainWindow.SavePriceBookEditorAsync();
            return;
        }

        // If the overlay has been closed or permission has been lost, the call is ignored.
        if (!__mainWindow.showCreateCustomServiceEntryOverlay || !__mainWindow.CanCreateCustomServiceEntry())
        {
            return;
        }

        // The name may be blank for a plain item, in which case the employee types a description
        // at checkout. A parent category must have a name.
        var name = __mainWindow.CreateCustomServiceEntryNameText.Trim();
        if (__mainWindow.CreateCustomServiceEntryIsParent && name.Length == 0)
        {
            __mainWindow.CreateCustomServiceEntryMessage = "Enter a name for the parent category.";
            return;
        }

        // The 100-character limit applies to the trimmed name.
        if (name.Length > 100)
        {
            __mainWindow.CreateCustomServiceEntryMessage = "Name must be 100 characters or fewer.";
            return;
        }

        // Parent categories have no price and are sent as 0.
        decimal price = 0m;
        // Item prices must parse as non-negative and be no more than 999,999.99. Exactly
        // 999,999.99 is accepted.
        if (!__mainWindow.CreateCustomServiceEntryIsParent
            && (!MainWindow.TryReadNonNegativeDecimal(__mainWindow.CreateCustomServiceEntryPriceText, out price) || price > 999_999.99m))
        {
            __mainWindow.CreateCustomServiceEntryMessage = "Enter a valid price from $0.00 to $999,999.99.";
            return;
        }

        CustomServiceEntryResult? created = null;
        try
        {
            await __mainWindow.WithBusyAsync("Creating store item", async () =>
            {
                created = await __mainWindow.api.CreateCustomServiceEntryAsync(
                    __mainWindow.productPageCategory,
                    __mainWindow.CreateCustomServiceEntryIsParent,
                    name,
                    price,
                    __mainWindow.lifetime.Token);
                // Store workflow settings are fetched after the create and their result is not
                // kept here. The product cache is then cleared, so the next product page is loaded
                // fresh.
                await __mainWindow.api.GetStoreWorkflowSettingsAsync(__mainWindow.lifetime.Token);
                __mainWindow.prefetch.ClearProductCache();
            });
        }
        catch (Exception ex)
        {
            // A failure keeps the overlay open and shows the exception message in the overlay.
            __mainWindow.CreateCustomServiceEntryMessage = ex.Message;
            return;
        }

        if (created is null)
        {
            return;
        }

        __mainWindow.CloseCreateCustomServiceEntryOverlay();
        __mainWindow.FooterRight = created.Message;
        // The view returns to the most recent card in customServiceNavigation. When that list is
        // empty, a card marked as a custom service category is built from the current product
        // page.
        var category = __mainWindow.customServiceNavigation.LastOrDefault() ?? new ActionCard
        {
            Id = __mainWindow.productPageCategory,
            Title = __mainWindow.productPageHeader,
            Accent = __mainWindow.green,
            CustomServiceCategory = true
        };
        // render: true asks for the product page to be drawn, unlike the false used after creating
        // a location product.
        await __mainWindow.ShowServiceProductsAsync(category, render: true);
    }

    /// <summary>
    /// Cancel runs the same close path, including closing the icon picker.
    /// </summary>
    internal static void CreateCustomServiceEntryCancel_Click(
        this MainWindow __mainWindow,
        object sender, RoutedEventArgs e)
        => __mainWindow.CloseCreateCustomServiceEntryOverlay();

    /// <summary>
    /// async void for the WPF handler. SaveCustomServiceEntryAsync catches errors from the create
    /// call itself.
    /// </summary>
    internal static async void CreateCustomServiceEntrySave_Click(
        this MainWindow __mainWindow,
        object sender, RoutedEventArgs e)
        => await __mainWindow.SaveCustomServiceEntryAsync();

    /// <summary>
    /// Opens the price and stock prompt for one catalog product, saves what the user entered, and
    /// reloads the products stage.
    /// </summary>
    internal static async Task ShowPricingProductEditorAsync(
        this MainWindow __mainWindow, ProductSummary product)
    {
        // Both checks run, and the oil result wins: a product matching both is handled as oil,
        // with "oil" mode and the package-stock title.
        var isOil = LooksLikeOilPricingProduct(product);
        var isOilFilter = LooksLikeOilFilterProduct(product);
        // Oil products open with the metric pricing default and are pointed to the oil price book
        // for checkout prices. Oil filters get text allowing $0.00.
        var prompt = await InvoiceLineCreationController.ShowMissingPricePromptAsync(
            __mainWindow,
            product.Name,
            1m,
            isOil ? "oil" : isOilFilter ? "oil_filter" : "stock",
            product,
            priceRequired: true,
            allowStockEdit: true,
            defaultMetric: isOil,
            title: isOil ? "Edit Oil Package Stock" : "Edit Product Pricing",
            detail: isOilFilter
                ? "Set sell price, exact on-hand quantity, tax, and price lock. Enter $0.00 when the filter is included free."
                : isOil
                    ? "Set the exact package quantity on hand. Branded and no-brand checkout prices are maintained once in the Oil Price Book."
                    : "Set sell price, exact on-hand quantity, taxable status, and the locked-price rule.",
            saveNow: true);
        if (prompt is null)
        {
            return;
        }

        // The save, the footer message and the forced cache refresh all happen inside the busy
        // section. The footer uses the name returned by the server.
        await __mainWindow.WithBusyAsync("Saving product price", async () =>
        {
            var saved = await __mainWindow.api.SaveProductPriceAsync(
                product.Id,
                prompt.UnitPrice,
                prompt.StockQuantity,
                prompt.Taxable,
                prompt.PriceLocked,
                NormalizePricingModeForSave(prompt.PricingMode, isOil),
                prompt.BaseQuarts,
                prompt.BasePrice,
                prompt.ExtraQuartPrice,
                __mainWindow.lifetime.Token);
            __mainWindow.FooterRight = saved.Name + " pricing and stock saved.";
            await __mainWindow.api.RefreshCacheVersionsAsync(__mainWindow.lifetime.Token, force: true);
        });
        // The products stage is reloaded with the current filter text, so the edited product shows
        // its saved price and stock.
        await __mainWindow.LoadPricingCatalogStageAsync("products", __mainWindow.InputText);
    }

    /// <summary>
    /// Decides whether a product is engine oil, either by the engine_oil category or by keywords in
    /// its combined text fields.
    /// </summary>
    internal static bool LooksLikeOilPricingProduct(ProductSummary product)
    {
        // All fields are joined and lowercased first, so every keyword check below is a lowercase
        // substring match.
        var text = ProductNavigationPolicy.CompactJoin(product.Id, product.Name, product.Detail, product.Meta,
            product.PricingMode).ToLowerInvariant();
        // The regex matches viscosity grades such as "5w-30", "10w40" or "0w 20": one or two
        // digits, "w", an optional hyphen or space, one or two digits, as a whole word.
        return string.Equals(
                product.Category,
                "engine_oil",
                StringComparison.OrdinalIgnoreCase)
            || text.Contains("oil-") || text.Contains("engine oil") || text.Contains("oil type")
            || text.Contains("conventional") || text.Contains("synthetic") || text.Contains("high mileage")
            || Regex.IsMatch(text, @"\b\d{1,2}w[- ]?\d{1,2}\b", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Decides whether a product is an oil filter from its category, or else from its text.
    /// </summary>
    internal static bool LooksLikeOilFilterProduct(ProductSummary product)
    {
        // The category is normalized first, so "Oil-Filter", "oil filter" and "OIL_FILTER" all
        // become a match for oil_filter. A null category becomes empty.
        var category = (product.Category ?? "").Trim().Replace('-', '_').Replace(' ', '_');
        if (string.Equals(category, "oil_filter", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // The normalized category goes into the joined text, so category text in either form also
        // matches through the "oil_filter" check.
        var text = ProductNavigationPolicy.CompactJoin(category, product.Name ?? "", product.Detail ?? "").ToLowerInvariant();
        return text.Contains("oil filter", StringComparison.Ordinal) || text.Contains("oil_filter", StringComparison.Ordinal);
    }

    /// <summary>
    /// Maps the prompt's pricing mode to a mode the save calls accept.
    /// </summary>
    internal static string NormalizePricingModeForSave(string? promptMode, bool isOil)
    {
        // "metric" and "base_plus_extra" are both saved as base_plus_extra, compared
        // case-insensitively.
        if (string.Equals(promptMode, "metric", StringComparison.OrdinalIgnoreCase)
            || string.Equals(promptMode, "base_plus_extra", StringComparison.OrdinalIgnoreCase))
        {
            return "base_plus_extra";
        }

        // Any other value, including null, means straight pricing: per_quart for oil and unit for
        // everything else.
        return isOil ? "per_quart" : "unit";
    }
}
