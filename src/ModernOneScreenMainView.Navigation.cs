/*
 * Static string rules for one-screen navigation: which screen names are supported, which one is
 * the root, how ActionCard ids mark pager, placeholder, direct and guided cards, and which label a
 * card's action button shows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace MelreVo;

internal static class ModernOneScreenNavigationPolicy
{
    /// <summary>
    /// Exact, case-sensitive match, so "Services" or any unlisted name returns false.
    /// </summary>
    internal static bool IsSupportedScreen(string screen) => screen is
        "services" or
        "quick-quarts" or
        "oil-products" or
        "oil-viscosity" or
        "oil-choices" or
        "oil-choice-viscosity" or
        "filter-products" or
        "service-products";

    internal static bool IsRootScreen(string screen) =>
        string.Equals(screen, "services", StringComparison.Ordinal);

    /// <summary>
    /// Pager cards are recognised only by an id suffix, compared ignoring case.
    /// </summary>
    internal static bool IsPagerCard(ActionCard card) =>
        card.Id.EndsWith("-page-prev", StringComparison.OrdinalIgnoreCase)
        || card.Id.EndsWith("-page-next", StringComparison.OrdinalIgnoreCase);

    internal static bool IsPreviousPager(ActionCard card) =>
        card.Id.EndsWith("-page-prev", StringComparison.OrdinalIgnoreCase);

    internal static bool IsNextPager(ActionCard card) =>
        card.Id.EndsWith("-page-next", StringComparison.OrdinalIgnoreCase);

    internal static bool IsNonActionable(ActionCard card) =>
        card.IsLayoutSpacer
        || card.Id is "empty" or "loading" or "product-loading";

    /// <summary>
    /// Hyphen and underscore spellings of each id are both accepted.
    /// </summary>
    internal static bool IsDirectRootItem(ActionCard card) =>
        card.DirectCustomItem
        || card.Id is "shop-service-fee" or "shop_service_fee" or "skid-plate-removal" or "skid_plate_removal";

    internal static bool IsGuidedNavigationCard(ActionCard card) =>
        card.CustomServiceCategory
        || card.Id is
            "oil-viscosity" or
            "oil-choice" or
            "oil-choice-viscosity" or
            "bottled-oil" or
            "wiper-brand" or
            "wiper-position" or
            "custom-service-parent";

    /// <summary>
    /// Checks run in priority order: an added card always reads "Added"; on the root screen a
    /// non-direct card reads "Open"; otherwise guided cards read "Next" and the rest "Select". A
    /// not-yet-added "shop-service-fee" card with CustomServiceCategory false, shown on the root
    /// screen, is direct and not guided, so it gets "Select".
    /// </summary>
    internal static string ActionText(ActionCard card, bool rootScreen, bool isAdded)
    {
        if (isAdded)
        {
            return "Added";
        }

        if (rootScreen && !IsDirectRootItem(card))
        {
            return "Open";
        }

        if (!IsGuidedNavigationCard(card))
        {
            return "Select";
        }

        return "Next";
    }
}
