/*
 * Immutable description of one card, set once through init-only properties, with read-only
 * properties that turn its flags and photo count into WPF Visibility values and badge strings. It
 * also builds an automation identifier by passing Id and Title through
 * AutomationIdentity.Sanitize.
 */
using System.Windows;
using System.Windows.Media;

namespace MelreVo;

public sealed class ActionCard
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public string DefaultTitle { get; init; } = "";
    public string DisplayNameOverride { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string Meta { get; init; } = "";
    public string Icon { get; init; } = "";
    public string IconGeometry { get; init; } = "";
    public string IconFontFamily { get; init; } = "Segoe MDL2 Assets";
    public Brush Accent { get; init; } = Brushes.Firebrick;
    public bool IsSelected { get; init; }
    public bool EmphasizeMeta { get; init; }
    public bool IsOrderSummary { get; init; }
    public bool CompactText { get; init; }
    public bool IsLayoutSpacer { get; init; }
    public bool DirectCustomItem { get; init; }
    public decimal DirectItemPrice { get; init; }
    public int PhotoCount { get; init; }
    public bool CustomServiceCategory { get; init; }
    public bool IsPeriodFilter { get; init; }
    public bool IsTransactionSummary { get; init; }
    public bool IsPriceBookAggregate { get; init; }
    public string PriceBookVisibilityKey { get; init; } = "";
    public string PriceBookIconKey { get; init; } = "";
    public bool HiddenFromPriceBookSetup { get; init; }
    public bool IsSettingsToggle { get; init; }
    public bool ToggleState { get; init; }
    public bool DirectItemTaxable { get; init; } = true;
    public bool PromptForCustomName { get; init; }
    public bool Enabled { get; init; } = true;
    public object? Payload { get; init; }

    /// <summary>
    /// Hidden rather than Collapsed, so a spacer card keeps its layout slot while drawing nothing.
    /// </summary>
    public Visibility CardVisibility => IsLayoutSpacer ? Visibility.Hidden : Visibility.Visible;
    /// <summary>
    /// This property and StandardCardActionVisibility are opposites, so exactly one of the toggle
    /// or the standard action is shown.
    /// </summary>
    public Visibility SettingsToggleVisibility => IsSettingsToggle
        ? Visibility.Visible
        : Visibility.Collapsed;
    public Visibility StandardCardActionVisibility => IsSettingsToggle
        ? Visibility.Collapsed
        : Visibility.Visible;
    public Visibility PhotoBadgeVisibility => PhotoCount > 0
        ? Visibility.Visible
        : Visibility.Collapsed;
    /// <summary>
    /// Empty for zero or negative counts, in step with PhotoBadgeVisibility collapsing the badge;
    /// invariant culture keeps the digits the same in every locale.
    /// </summary>
    public string PhotoBadgeText => PhotoCount <= 0
        ? ""
        : PhotoCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Singular only for exactly one: a count of 1 gives "1 order photo" and 3 gives "3 order
    /// photos".
    /// </summary>
    public string PhotoBadgeLabel => PhotoCount == 1
        ? "1 order photo"
        : PhotoCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " order photos";
    /// <summary>
    /// Both parts are sanitized, so Id "Oil Change" with Title "Full Service!" gives
    /// "PitPro.Card.oil-change.full-service".
    /// </summary>
    public string AutomationId =>
        "PitPro.Card."
        + AutomationIdentity.Sanitize(Id)
        + "."
        + AutomationIdentity.Sanitize(Title);
}
