/*
 * Declares two immutable records: AdjustmentResult reports an outcome with its total and may carry
 * a read-only list of AdjustmentAllocation entries.
 */
using System;
using System.Collections.Generic;

namespace MelreVo;

/// <summary>
/// Reference defaults to an empty string, so callers may omit it.
/// </summary>
public sealed record AdjustmentAllocation(
    string Name,
    string Type,
    decimal Amount,
    string Reference = "");

/// <summary>
/// Only Ok, Message and Total are required, and Allocations defaults to null rather than an empty
/// list, so readers must check for null.
/// </summary>
public sealed record AdjustmentResult(
    bool Ok,
    string Message,
    decimal Total,
    string AdjustmentType = "",
    string OrderNumber = "",
    decimal TaxAmount = 0m,
    string OriginalPaymentMethod = "",
    string AdjustmentPaymentMethod = "",
    string PaymentReference = "",
    decimal CashDrawerAmount = 0m,
    string Reason = "",
    string AdjustedAt = "",
    int AdjustmentId = 0,
    IReadOnlyList<AdjustmentAllocation>? Allocations = null);
