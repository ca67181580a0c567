using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace MelreVo;

/// <summary>
/// One way an oil rule is priced: per quart, or base quarts at a base price plus an extra-quart
/// price. Code is the value the server stores.
/// </summary>
public sealed record OilPricingModeOption(string Code, string Name);

/// <summary>Price Book editor for the location's engine oil rules.</summary>
public sealed class PriceBookOilPricingWorkflow : ObservableViewModel
{
    private IReadOnlyList<OilPricingTargetOption> targets = Array.Empty<OilPricingTargetOption>();
    private IReadOnlyList<string> oilTypes = Array.Empty<string>();
    private IReadOnlyList<string> viscosities = Array.Empty<string>();
    private string statusText = "";
    private bool isLoading;
    private bool isSaving;
    private bool hasError;

    public ObservableCollection<PriceBookOilPricingRow> Rows { get; } = [];
    public IReadOnlyList<OilPricingTargetOption> Targets { get => targets; private set => SetProperty(ref targets, value); }
    public IReadOnlyList<string> OilTypes { get => oilTypes; private set => SetProperty(ref oilTypes, value); }
    public IReadOnlyList<string> Viscosities { get => viscosities; private set => SetProperty(ref viscosities, value); }
    public string StatusText { get => statusText; private set => SetProperty(ref statusText, value); }
    public bool IsLoading { get => isLoading; private set { if (SetProperty(ref isLoading, value)) OnPropertyChanged(nameof(CanInteract)); } }
    public bool IsSaving { get => isSaving; private set { if (SetProperty(ref isSaving, value)) OnPropertyChanged(nameof(CanInteract)); } }
    public bool HasError { get => hasError; private set { if (SetProperty(ref hasError, value)) OnPropertyChanged(nameof(CanInteract)); } }

    /// <summary>
    /// Editing is blocked while loading or saving, and after a failed load until the next one.
    /// </summary>
    public bool CanInteract => !IsLoading && !IsSaving && !HasError;

    public void BeginLoading()
    {
        Rows.Clear();
        IsSaving = false;
        HasError = false;
        IsLoading = true;
        StatusText = "Loading Price Book oil rules…";
    }

    public void Show(OilPricingAdminSettings settings)
    {
        Targets = settings.Targets;
        OilTypes = settings.OilTypes;
        Viscosities = settings.Viscosities;
        Rows.Clear();
        foreach (var rule in settings.Rules)
        {
            Rows.Add(new PriceBookOilPricingRow(rule, Targets));
        }

        HasError = false;
        IsLoading = false;
        StatusText = Rows.Count == 0
            ? "No oil rules yet. Add a rule for a brand or a service tier."
            : $"{Rows.Count:N0} oil rule{(Rows.Count == 1 ? "" : "s")} · edit several, then save once";
    }

    /// <summary>
    /// Clears the rules so no stale prices stay editable behind the error.
    /// </summary>
    public void ShowError(string message)
    {
        Rows.Clear();
        IsLoading = false;
        IsSaving = false;
        HasError = true;
        StatusText = message;
    }

    /// <summary>
    /// Adds a blank rule at the top; it counts as a change until it is saved.
    /// </summary>
    public void AddNewRule()
    {
        if (!CanInteract)
        {
            return;
        }

        Rows.Insert(0, new PriceBookOilPricingRow(null, Targets));
        StatusText = "Choose a brand or service tier, oil type and viscosity for the new rule.";
    }

    public void BeginSaving()
    {
        IsSaving = true;
        StatusText = "Saving oil rules…";
    }

    /// <summary>
    /// With an error, the count saved before it is still reported ahead of the message.
    /// </summary>
    public void CompleteSaving(int savedCount, string? error)
    {
        IsSaving = false;
        StatusText = error is null
            ? $"{savedCount} oil rule{(savedCount == 1 ? "" : "s")} saved."
            : $"{savedCount} saved. {error}";
    }
}

/// <summary>
/// One editable oil rule. A rule not yet saved has RuleId 0 and is always a change.
/// </summary>
public sealed class PriceBookOilPricingRow : ObservableViewModel
{
    private static readonly OilPricingModeOption[] Modes =
    [
        new("base_plus_extra", "Base + Extra"),
        new("per_quart", "Straight Per Qt")
    ];

    private OilPricingRuleSummary? saved;
    private OilPricingTargetOption? targetSelection;
    private string oilTypeSelection = "";
    private string viscositySelection = "";
    private OilPricingModeOption pricingModeSelection = Modes[0];
    private string perQuartPriceText = "";
    private string baseQuartsText = "5";
    private string basePriceText = "";
    private string extraQuartPriceText = "";
    private bool taxable = true;
    private bool active = true;
    private string errorText = "";

    public PriceBookOilPricingRow(OilPricingRuleSummary? rule, IReadOnlyList<OilPricingTargetOption> targets)
    {
        if (rule is not null)
        {
            Load(rule, targets);
        }
    }

    public int RuleId => saved?.Id ?? 0;
    public IReadOnlyList<OilPricingModeOption> PricingModes => Modes;
    public OilPricingTargetOption? TargetSelection { get => targetSelection; set => Edit(ref targetSelection, value); }
    public string OilTypeSelection { get => oilTypeSelection; set => Edit(ref oilTypeSelection, value ?? ""); }
    public string ViscositySelection { get => viscositySelection; set => Edit(ref viscositySelection, value ?? ""); }
    public OilPricingModeOption PricingModeSelection { get => pricingModeSelection; set => Edit(ref pricingModeSelection, value ?? Modes[0]); }
    public string PerQuartPriceText { get => perQuartPriceText; set => Edit(ref perQuartPriceText, value ?? ""); }
    public string BaseQuartsText { get => baseQuartsText; set => Edit(ref baseQuartsText, value ?? ""); }
    public string BasePriceText { get => basePriceText; set => Edit(ref basePriceText, value ?? ""); }
    public string ExtraQuartPriceText { get => extraQuartPriceText; set => Edit(ref extraQuartPriceText, value ?? ""); }
    public bool Taxable { get => taxable; set => Edit(ref taxable, value); }
    public bool Active { get => active; set => Edit(ref active, value); }
    public string ErrorText { get => errorText; private set => SetProperty(ref errorText, value); }

    /// <summary>
    /// Compares the entry with the rule as last saved; prices are compared as the amounts that
    /// would be sent.
    /// </summary>
    public bool IsDirty
    {
        get
        {
            if (saved is null)
            {
                return true;
            }

            ReadPrices(out var perQuart, out var baseQuarts, out var basePrice, out var extraQuart);
            return !string.Equals(TargetSelection?.Code, saved.BrandCode, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(OilTypeSelection, saved.OilType, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(ViscositySelection, saved.Viscosity, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(PricingModeSelection.Code, CatalogAdministrationController.NormalizePricingModeForSave(saved.PricingMode, isOil: true), StringComparison.Ordinal)
                || perQuart != (IsBasePlusExtra ? 0m : saved.PerQuartPrice)
                || baseQuarts != (IsBasePlusExtra ? saved.BaseQuarts : 0m)
                || basePrice != (IsBasePlusExtra ? saved.BasePrice : 0m)
                || extraQuart != (IsBasePlusExtra ? saved.ExtraQuartPrice : 0m)
                || Taxable != saved.Taxable
                || Active != saved.Active;
        }
    }

    /// <summary>
    /// Checks the rule before it is sent and shows the first problem on the row.
    /// </summary>
    public bool Validate()
    {
        ErrorText = TargetSelection is null ? "Choose an oil brand or service tier."
            : string.IsNullOrWhiteSpace(OilTypeSelection) ? "Choose an oil type."
            : string.IsNullOrWhiteSpace(ViscositySelection) ? "Choose a viscosity."
            : !IsBasePlusExtra && !TryPrice(PerQuartPriceText, out _) ? "Enter a per-quart price of $0.00–$999,999.99."
            : IsBasePlusExtra && (!TryPrice(BaseQuartsText, out var quarts) || quarts <= 0m) ? "Enter the base quarts."
            : IsBasePlusExtra && (!TryPrice(BasePriceText, out _) || !TryPrice(ExtraQuartPriceText, out _)) ? "Enter base and extra-quart prices of $0.00–$999,999.99."
            : "";
        return ErrorText.Length == 0;
    }

    /// <summary>
    /// Gives the four amounts in the order the server takes them. The fields the chosen mode does
    /// not use are sent as zero, and a field that does not parse reads as zero.
    /// </summary>
    public void ReadPrices(out decimal perQuartPrice, out decimal baseQuarts, out decimal basePrice, out decimal extraQuartPrice)
    {
        TryPrice(PerQuartPriceText, out perQuartPrice);
        TryPrice(BaseQuartsText, out baseQuarts);
        TryPrice(BasePriceText, out basePrice);
        TryPrice(ExtraQuartPriceText, out extraQuartPrice);
        if (IsBasePlusExtra)
        {
            perQuartPrice = 0m;
        }
        else
        {
            baseQuarts = basePrice = extraQuartPrice = 0m;
        }
    }

    /// <summary>
    /// Takes the rule the server returned as the new baseline, so the row is no longer a change.
    /// </summary>
    public void AcceptSaved(OilPricingRuleSummary rule)
    {
        var target = TargetSelection;
        Load(rule, target is null ? Array.Empty<OilPricingTargetOption>() : new[] { target });
        ErrorText = "";
    }

    public void MarkError(string message) => ErrorText = message;

    private void Load(OilPricingRuleSummary rule, IReadOnlyList<OilPricingTargetOption> targets)
    {
        saved = rule;
        targetSelection = targets.FirstOrDefault(target => string.Equals(target.Code, rule.BrandCode, StringComparison.OrdinalIgnoreCase))
            ?? new OilPricingTargetOption(rule.BrandCode, rule.BrandName, "", rule.OilType);
        oilTypeSelection = rule.OilType;
        viscositySelection = rule.Viscosity;
        var mode = CatalogAdministrationController.NormalizePricingModeForSave(rule.PricingMode, isOil: true);
        pricingModeSelection = Modes.First(option => option.Code == mode);
        perQuartPriceText = Text(rule.PerQuartPrice);
        baseQuartsText = rule.BaseQuarts > 0m ? rule.BaseQuarts.ToString("0.##", CultureInfo.CurrentCulture) : "5";
        basePriceText = Text(rule.BasePrice);
        extraQuartPriceText = Text(rule.ExtraQuartPrice);
        taxable = rule.Taxable;
        active = rule.Active;
        OnPropertyChanged("");
    }

    /// <summary>
    /// Any edit clears the previous validation or save error for this row.
    /// </summary>
    private void Edit<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (!SetProperty(ref field, value, propertyName))
        {
            return;
        }

        ErrorText = "";
        OnPropertyChanged(nameof(IsDirty));
    }

    private bool IsBasePlusExtra => PricingModeSelection.Code == "base_plus_extra";

    private static string Text(decimal value) => value.ToString("0.00", CultureInfo.CurrentCulture);

    /// <summary>
    /// Current culture first, then invariant, with a leading "$" ignored; 0 to 999,999.99. Text
    /// with a dot but no current-culture decimal separator goes straight to invariant.
    /// </summary>
    private static bool TryPrice(string text, out decimal value)
    {
        var cleaned = (text ?? "").Trim().Replace("$", "", StringComparison.Ordinal);
        var dotIsDecimal = cleaned.Contains('.') && !cleaned.Contains(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, StringComparison.Ordinal);
        var ok = ((!dotIsDecimal && decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.CurrentCulture, out value))
                || decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
            && value >= 0m
            && value <= 999_999.99m;
        if (!ok)
        {
            value = 0m;
        }

        return ok;
    }
}
