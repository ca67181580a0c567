/*
 * Immutable records carry the data of an order recall: a session holds the original and revised
 * totals, the balance delta and its line items, while a cancel result reports a status and
 * message, and a separate rule holds miles and months.
 */
#nullable enable
namespace MelreVo;

using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Http;
using System.Printing;
using System.Security.Cryptography;
using System.Text.Json;
using QRCoder;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Xps.Packaging;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;

/// <summary>
/// SourceItemId is nullable while Id is not, so an item can exist without a source item.
/// </summary>
public sealed record OrderRecallItem(
    long Id,
    long? SourceItemId,
    int Sequence,
    string Name,
    string ReceiptLabel,
    string Category,
    decimal Quantity,
    decimal UnitPrice,
    bool Taxable,
    decimal LineTotal);

/// <summary>
/// Record equality compares Items by list reference, not element by element.
/// </summary>
public sealed record OrderRecallSession(
    long SessionId,
    int SourceOrderId,
    string OrderNumber,
    string Status,
    int Version,
    decimal OriginalTotal,
    decimal OriginalNetPaid,
    decimal RevisedSubtotal,
    decimal RevisedTax,
    decimal RevisedTotal,
    decimal BalanceDelta,
    string SettlementDirection,
    string Reason,
    IReadOnlyList<OrderRecallItem> Items,
    string Message);

public sealed record OrderRecallCancelResult(long SessionId, string Status, string Message);
/// <summary>
/// Both values default to 0, so new StickerOilIntervalRule() gives Miles 0 and Months 0.
/// </summary>
public sealed record StickerOilIntervalRule(int Miles = 0, int Months = 0);
