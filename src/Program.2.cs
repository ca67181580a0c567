using System.Diagnostics.CodeAnalysis;
using System.IO.Packaging;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.IO.Ports;
using System.Xml.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;

namespace MelreVo;

/// <summary>
/// Positional record, so equality is by value across all fields. Only Ok, Message and Total are
/// required; the rest default to empty strings or zero, so a failed result can be built from the
/// first three alone.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed record AdjustmentResult(
    bool Ok,
    string Message,
    decimal Total,
    string AdjustmentType = "",
    string OrderNumber = "",
    decimal TaxAmount = 0,
    string OriginalPaymentMethod = "",
    string AdjustmentPaymentMethod = "",
    string PaymentReference = "",
    decimal CashDrawerAmount = 0,
    string Reason = "",
    string AdjustedAt = "");

/// <summary>
/// Pending is a separate flag from Ok.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed record RemoteScreenshotStatus(bool Ok, bool Pending, string Status, int RequestId, string RequesterName = "", string DeviceName = "", string StationName = "", string ExpiresAt = "", int ExpiresInSeconds = 0, string Message = "");

/// <summary>
/// DiscountCouponMode defaults to "after_tax" and TaxRate to 0.06 when not supplied. FleetTaxExempt
/// defaults to false, so a caller that omits it gets a taxable order.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed record OrderTotalsResult(decimal Subtotal, decimal Discount, string DiscountLabel, string CouponCode, decimal Tax, decimal Total, string DiscountCouponMode = "after_tax", decimal TaxRate = .06m, string DiscountIntentType = "", decimal DiscountIntentValue = 0m, bool FleetTaxExempt = false);
