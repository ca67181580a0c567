/*
 * Immutable records hold a vehicle's service history, where each visit carries its line items and
 * recommendations.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace MelreVo;

/// <summary>
/// Only Name and Quantity are required; the other fields default to empty strings or zero.
/// </summary>
public sealed record VehicleHistoryReportItem(
    string Name,
    decimal Quantity,
    string Category = "",
    string ProductReference = "",
    string Viscosity = "",
    decimal Amount = 0
);

/// <summary>
/// Odometer is nullable, so a visit can have no reading.
/// </summary>
public sealed record VehicleHistoryReportVisit(
    int OrderId,
    string Date,
    string InvoiceNumber,
    int? Odometer,
    string PublicNotes,
    IReadOnlyList<VehicleHistoryReportItem> Items,
    IReadOnlyList<string> Recommendations
);
