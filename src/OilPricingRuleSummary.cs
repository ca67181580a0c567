/*
 * Holds one oil pricing rule as an immutable value, with per-quart and base-plus-extra-quart price
 * fields and a display string.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MelreVo
{
    /// <summary>
    /// SyncEventId defaults to empty, so callers may omit it, and summaries compare equal by value.
    /// </summary>
    public sealed record OilPricingRuleSummary(
        int Id,
        string BrandCode,
        string BrandName,
        string OilType,
        string Viscosity,
        string PricingMode,
        decimal PerQuartPrice,
        decimal BaseQuarts,
        decimal BasePrice,
        decimal ExtraQuartPrice,
        bool Taxable,
        bool Active,
        string PriceDisplay,
        string UpdatedAt,
        string SyncEventId = "");
}
