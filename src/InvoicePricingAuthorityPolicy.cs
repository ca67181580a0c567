namespace MelreVo;

/// <summary>
/// Pure admission rules for auxiliary local work that could otherwise compete
/// with an authoritative POS pricing mutation.
/// </summary>
public static class InvoicePricingAuthorityPolicy
{
    /// <summary>
    /// Any positive fleet account id blocks the local oil overlay; null, zero or negative ids allow
    /// it.
    /// </summary>
    public static bool AllowsLocalOilOverlay(int? fleetAccountId) =>
        fleetAccountId is not > 0;

    /// <summary>
    /// Fingerprint of the fields that a pricing mutation submits; oil type, viscosity, name and
    /// category are not part of it.
    /// </summary>
    public static MutationFingerprint CaptureMutation(InvoiceLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        return new MutationFingerprint(
            line.ServerItemId,
            line.StockItemId,
            line.ProductReference,
            line.PricingBrand,
            line.ReceiptLabel,
            line.Quantity,
            line.UnitPrice,
            line.Taxable,
            line.PricingMode,
            line.PricingDetail,
            line.BaseQuarts,
            line.BasePrice,
            line.ExtraQuartPrice);
    }

    /// <summary>
    /// Record equality compares every field, so any change to a captured field since submission
    /// makes this false.
    /// </summary>
    public static bool IsMutationUnchanged(InvoiceLine line, MutationFingerprint submitted) =>
        CaptureMutation(line) == submitted;

    public static void AttachSavedIdentity(InvoiceLine pending, OrderCreateResult result)
    {
        ArgumentNullException.ThrowIfNull(pending);
        ArgumentNullException.ThrowIfNull(result);

        // Prefers the id on the returned item; a top-level id that disagrees with it, or a missing
        // or non-positive id, is rejected instead of guessed.
        var itemId = result.Item?.ServerItemId ?? result.ItemId;
        if (itemId is not > 0 || result.ItemId is > 0 && result.ItemId != itemId)
        {
            throw new InvalidDataException("The saved invoice item identity did not match the mutation response.");
        }

        pending.ServerItemId = itemId;
        // Overwritten even when the response carries no line total.
        pending.PersistedLineTotal = result.Item?.PersistedLineTotal ?? result.ItemLineTotal;
    }

    /// <summary>
    /// The local-store counterpart of AttachSavedIdentity: the answer must come from the expected
    /// local order (a negative id) and name a local item (also negative), the returned item and
    /// the top-level id agreeing. Its values are not compared, only its identity is attached.
    /// </summary>
    public static void AttachLocalSavedIdentity(InvoiceLine pending, OrderCreateResult result, int localOrderId)
    {
        ArgumentNullException.ThrowIfNull(pending);
        ArgumentNullException.ThrowIfNull(result);

        var itemId = result.Item?.ServerItemId ?? result.ItemId;
        if (localOrderId >= 0 || result.OrderId != localOrderId ||
            itemId is not < 0 || result.ItemId is < 0 && result.ItemId != itemId)
        {
            throw new InvalidDataException("The local invoice item identity did not match the local order response.");
        }

        pending.ServerItemId = itemId;
        pending.PersistedLineTotal = result.Item?.PersistedLineTotal ?? result.ItemLineTotal;
    }

    /// <summary>
    /// Adopts the complete persisted row after a successful mutation. The
    /// pending row retains its stable local key; every persisted identity,
    /// display, pricing, tax, and receipt field returned by the server is
    /// authoritative.
    /// </summary>
    public static InvoiceLine ApplySavedItem(InvoiceLine pending, OrderCreateResult result)
    {
        ArgumentNullException.ThrowIfNull(pending);
        ArgumentNullException.ThrowIfNull(result);
        var saved = result.Item;
        // Without a returned row, only the id and line total are attached and the same instance is
        // returned, mutated.
        if (saved is null)
        {
            AttachSavedIdentity(pending, result);
            return pending;
        }
        var itemId = saved.ServerItemId ?? result.ItemId;
        if (itemId is not > 0 || result.ItemId is > 0 && result.ItemId != itemId)
        {
            throw new InvalidDataException("The saved invoice item identity did not match the mutation response.");
        }
        // Built fresh so the result is not flagged as a pending manual edit and carries only
        // server values besides the local key.
        return new InvoiceLine
        {
            Key = pending.Key,
            ServerItemId = itemId,
            StockItemId = saved.StockItemId,
            ProductReference = saved.ProductReference,
            PersistEnteredPricing = saved.PersistEnteredPricing,
            PricingBrand = saved.PricingBrand,
            OilType = saved.OilType,
            Viscosity = saved.Viscosity,
            Category = saved.Category,
            Name = saved.Name,
            ReceiptLabel = saved.ReceiptLabel,
            Quantity = saved.Quantity,
            UnitPrice = saved.UnitPrice,
            PersistedLineTotal = saved.PersistedLineTotal ?? result.ItemLineTotal,
            Taxable = saved.Taxable,
            QuantityLocked = saved.QuantityLocked,
            PriceLocked = saved.PriceLocked,
            PricingMode = saved.PricingMode,
            PricingDetail = saved.PricingDetail,
            BaseQuarts = saved.BaseQuarts,
            BasePrice = saved.BasePrice,
            ExtraQuartPrice = saved.ExtraQuartPrice,
            RefundedAmount = saved.RefundedAmount,
            RefundedTaxAmount = saved.RefundedTaxAmount
        };
    }

    public readonly record struct MutationFingerprint(
        int? ServerItemId,
        int? StockItemId,
        string ProductReference,
        string PricingBrand,
        string ReceiptLabel,
        decimal Quantity,
        decimal UnitPrice,
        bool Taxable,
        string PricingMode,
        string PricingDetail,
        decimal? BaseQuarts,
        decimal? BasePrice,
        decimal? ExtraQuartPrice);
}
