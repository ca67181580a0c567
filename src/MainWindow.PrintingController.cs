/*
 * Builds the invoices, receipts, quotes and void/refund receipts that the window prints, and hands
 * each finished document to IsolatedPrintService.Queue through PrintDocument. The CurrentPrint*
 * accessors supply every printed value. Most of them prefer a historical visit held in
 * historicalVisitPrintContext, and several then fall back to a selected reprint order before the
 * live order and last payment result. PrintHistoricalVisitInvoiceAsync sets that context only
 * around one synchronous PrintCurrentInvoice call, so each builder has to read its data while it
 * builds the document. PrintCurrentInvoice sends sticker requests to the sticker overlay and holds
 * back rapid repeat receipts through a per-window burst guard. It then chooses a fixed-position
 * preprinted A4 form, a thermal receipt or a flowing full-page layout, while
 * PrintAdjustmentReceipt builds the thermal or full-page void and refund receipts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Xps;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using QRCoder;

namespace MelreVo;

/// <summary>
/// Extension methods on MainWindow that read its print state and build WPF documents. The only
/// state this class holds itself is the ReceiptPrintGuards table.
/// </summary>
internal static class PrintingController
{
    /// <summary>
    /// Collects every cashier/pit name source the window knows about and leaves the choice between
    /// them to the attribution policy.
    /// </summary>
    internal static PrintStaffAttribution CurrentPrintStaff(this MainWindow window)
    {
        // Null when no historical visit is being printed, which turns both historical name
        // arguments below into null.
        var history = window.historicalVisitPrintContext?.Detail;
        // Passes the historical flag and then five cashier/pit candidate pairs in a fixed order:
        // historical detail, vehicle order history, selected reprint order, last payment result
        // and the current staff selection. Which pair is used is decided inside
        // PrintStaffAttributionPolicy.Resolve.
        return PrintStaffAttributionPolicy.Resolve(
            window.IsHistoricalInvoicePrint,
            history?.CashierName, history?.PitName,
            window.vehicleOrderHistoryCashierName, window.vehicleOrderHistoryPitName,
            window.selectedReprintOrder?.CashierName, window.selectedReprintOrder?.PitName,
            window.lastPaymentResult?.CashierName, window.lastPaymentResult?.PitName,
            window.orderStaffWorkflow.Selection?.CashierName, window.orderStaffWorkflow.Selection?.PitName);
    }

    /// <summary>
    /// Turns card payments from one specific processor into receipt text lines. Each matching
    /// payment adds one "Card ..." line and, when it has an authorization code, a second
    /// "Authorization ..." line.
    /// </summary>
    internal static IReadOnlyList<string> ReceiptCardPaymentDetails(IEnumerable<PaymentLineResult>? payments)
    {
        var details=new List<string>();
        // A null payment collection is treated as empty, so the result is an empty list rather
        // than an exception.
        foreach(var payment in payments ?? Array.Empty<PaymentLineResult>())
        {
            // Skips every payment whose trimmed processor name does not equal the one hard-coded
            // processor name, ignoring case. A null processor also fails this test.
            if(!string.Equals(payment.Processor?.Trim(),"dejavoo",StringComparison.OrdinalIgnoreCase)) continue;
            var brand=(payment.CardBrand ?? "").Trim();
            // Keeps only the digits of the stored account suffix. For example, "XX-1234" becomes
            // "1234".
            var last4=new string((payment.AccountLast4 ?? "").Where(char.IsDigit).ToArray());
            // When more than four digits survive, only the last four are kept. For example,
            // "555544441234" becomes "1234".
            if(last4.Length>4) last4=last4[^4..];
            // A blank brand falls back to the word "Card". The masked suffix is appended only when
            // at least one digit remains.
            var card=string.IsNullOrWhiteSpace(brand)?"Card":brand;
            if(!string.IsNullOrWhiteSpace(last4)) card+=$" •••• {last4}";
            // With brand "Gold" and digits "1234", the entry reads "Card Gold •••• 1234".
            details.Add($"Card {card}");
            var authCode=(payment.AuthCode ?? "").Trim();
            // The authorization line is added only when the trimmed code is not blank.
            if(!string.IsNullOrWhiteSpace(authCode)) details.Add($"Authorization {authCode}");
        }
        return details;
    }
    /// <summary>
    /// Returns false without queuing when a sticker has overflowed. In every other case it sizes
    /// the paginator when the media or paper format is known and returns whatever the isolated
    /// print queue reports.
    /// </summary>
    internal static bool PrintDocument(this MainWindow __mainWindow, IDocumentPaginatorSource document, string title, string printerKind = "invoice", string? paperFormat = null, StickerMediaProfile? customMedia = null, StickerMediaProfile? mediaProfile = null)
    {
        // mediaProfile is the sticker callers' name for customMedia.
        customMedia ??= mediaProfile;
        // Matches only the exact lowercase kind "sticker" and only a FixedDocument whose first
        // page root element is tagged "sticker-overflow". Such a job is refused rather than
        // printed clipped, and the explanation is written both to the footer and to
        // PrintProfileMessage.
        if (printerKind == "sticker" && document is FixedDocument candidate && candidate.Pages.Count > 0 && Equals((candidate.Pages[0].Child as FrameworkElement)?.Tag, "sticker-overflow"))
        {
            __mainWindow.FooterRight = "Sticker not printed: content exceeds the printable area. Adjust the design or explicitly enable Fit whole sticker in Settings.";
            __mainWindow.PrintProfileMessage = __mainWindow.FooterRight;
            return false;
        }
        // The paginator is taken once so that the page size set below is the one the queue later
        // paginates with.
        var paginator = document.DocumentPaginator;
        // Custom media is given in inches and converted at 96 DIPs per inch. A 2 by 1.5 inch label
        // becomes 192 by 144. This takes precedence over any paper format.
        if (customMedia != null) paginator.PageSize = new Size(customMedia.WidthInches * 96d, customMedia.LabelHeightInches * 96d);
        else if (!PrintLayoutProfile.IsThermal(paperFormat) && PrintLayoutProfile.NormalizePaperFormat(paperFormat) is "A4" or "US Letter")
        {
            (double width, double height) = PrintLayoutProfile.PageSizeDips(paperFormat);
            // Only non-thermal A4 and US Letter get an explicit page size. Thermal and any other
            // formats keep the paginator's existing size.
            paginator.PageSize = new Size(width, height);
        }
        // The paper format and custom media travel with the document so the queue can apply
        // matching printer media.
        return IsolatedPrintService.Queue(__mainWindow, document, title, printerKind, paperFormat, customMedia);
    }

    /// <summary>
    /// Forwards width and label height, which are both null when no custom media is given.
    /// </summary>
    internal static void ApplyPrintMedia(PrintDialog dialog, string? paperFormat, StickerMediaProfile? customMedia)
        => PrintWorkerHelper.ApplyPrintMedia(dialog, paperFormat, customMedia?.WidthInches, customMedia?.LabelHeightInches);


    /// <summary>
    /// Keeps one burst guard per window without keeping the window alive, because a
    /// ConditionalWeakTable entry goes away when its key is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<MainWindow, ReceiptPrintBurstGuard>
        ReceiptPrintGuards = new();

    /// <summary>
    /// Convenience overload for prints that are not part of a batch. The burst guard then sees no
    /// batch id and a copy limit of 1.
    /// </summary>
    internal static void PrintCurrentInvoice(this MainWindow __mainWindow, string title, string printerKind)
    {
        PrintCurrentInvoice(__mainWindow, title, printerKind, receiptBatch: null);
    }

    /// <summary>
    /// Single entry point for invoice, receipt and quote printing. Failures are logged and shown in
    /// the footer and never rethrown to the caller.
    /// </summary>
    internal static void PrintCurrentInvoice(
        this MainWindow __mainWindow,
        string title,
        string printerKind,
        ReceiptPrintBatch? receiptBatch)
    {
        try
        {
            // Sticker requests are recognised by either the title or the kind, ignoring case. They
            // only open the sticker interval overlay and return without building or queuing
            // anything here.
            if (title.Contains("sticker", StringComparison.OrdinalIgnoreCase) || string.Equals(printerKind, "sticker", StringComparison.OrdinalIgnoreCase))
            {
                StickerPrintingController.ShowStickerIntervalOverlay(__mainWindow);
                return;
            }
            // A rejected duplicate receipt has already set the footer message inside
            // TryReserveReceiptPrint, so this method simply stops.
            if (!TryReserveReceiptPrint(__mainWindow, title, printerKind, receiptBatch))
            {
                return;
            }
            // For the business matched by IsBelreNoBusiness the printer's configured paper format
            // is ignored and "A4" is forced.
            string paperFormat = IsBelreNoBusiness(__mainWindow)
                ? "A4"
                : PrinterSettingsController.ResolveDocumentPaperFormat(__mainWindow, printerKind);
            // The preprinted A4 form is checked first. Otherwise a thermal format gets the thermal
            // receipt, and every other format, US Letter included, gets the flowing full-page
            // layout.
            var document = !__mainWindow.UsesBelreNoPreprintedA4(paperFormat)
                ? (PrintLayoutProfile.IsThermal(paperFormat)
                    ? (IDocumentPaginatorSource)ReceiptDocumentsController.NewThermalReceiptDocument(__mainWindow, title, paperFormat)
                    : NewA4ReceiptDocument(__mainWindow, title, paperFormat))
                : NewBelreNoPreprintedA4Document(__mainWindow, title);
            // The boolean result is discarded. Any status after this point comes from the print
            // queue or from PrintDocument itself.
            PrintDocument(__mainWindow, document, title, printerKind, paperFormat);
        }
        catch (Exception error)
        {
            // Catches errors from building the document as well as from queuing it. The footer
            // shows a generic failure and the log keeps the detail.
            FileLogger.Error($"Unable to prepare {title} for printing. Kind={printerKind}", error);
            __mainWindow.FooterRight = $"{MainWindow.PrinterKindTitle(printerKind)} failed: the document could not be prepared.";
        }
    }

    /// <summary>
    /// Applies the per-window burst guard to plain customer receipts. Returns false and reports the
    /// wait time when the same receipt target was accepted too recently.
    /// </summary>
    private static bool TryReserveReceiptPrint(
        this MainWindow __mainWindow,
        string title,
        string printerKind,
        ReceiptPrintBatch? receiptBatch)
    {
        // Only kind "receipt" combined with title "Receipt" is guarded, ignoring case. Invoices,
        // quotes and "Void Receipt" or "Refund Receipt" always pass.
        if (!string.Equals(printerKind, "receipt", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(title, "Receipt", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The closed order id wins over the printed order number. When both are blank, every such
        // receipt shares the token "unknown" and so the same guard slot.
        string orderToken = MainWindow.FirstNonBlank(
            __mainWindow.lastClosedOrderId?.ToString(CultureInfo.InvariantCulture),
            __mainWindow.CurrentPrintOrderNumber(),
            "unknown");
        // For example, closed order 42 gives the target "42|receipt".
        string targetToken = $"{orderToken}|receipt";
        // The guard for this window is created on first use. The static lambda captures nothing.
        ReceiptPrintBurstGuard guard = ReceiptPrintGuards.GetValue(
            __mainWindow,
            static _ => new ReceiptPrintBurstGuard());
        // Without a batch, the guard receives a null id and a copy limit of 1. Whether the print
        // is accepted, and the time left when it is not, both come from
        // ReceiptPrintBurstGuard.TryAccept.
        if (guard.TryAccept(
            targetToken,
            receiptBatch?.Id,
            receiptBatch?.CopyLimit ?? 1,
            DateTimeOffset.UtcNow,
            out TimeSpan remaining))
        {
            return true;
        }

        // Rounds the wait up to whole seconds with a floor of 1. For example, 2.3 seconds shows as
        // 3, and 0.2 or 0 seconds shows as 1.
        int retrySeconds = Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds));
        // Drops the plural "s" only when exactly one second remains.
        __mainWindow.FooterRight = $"Receipt already queued. Wait {retrySeconds} second{(retrySeconds == 1 ? "" : "s")} before printing it again.";
        // The order token goes through SafeIdentifier before it is logged. The retry delay is
        // logged in whole milliseconds, rounded up.
        FileLogger.Warning(
            $"Duplicate receipt print suppressed. Order={FileLogger.SafeIdentifier(orderToken)}; Screen={__mainWindow.currentScreen}; Source={receiptBatch?.Source ?? "manual"}; RetryAfterMs={Math.Ceiling(remaining.TotalMilliseconds):0}");
        // Telemetry failure is caught here so that a suppressed duplicate is never reported as a
        // document preparation failure by the caller's catch.
        try
        {
            __mainWindow.api.ReportClientEvent(
                "printing",
                "warning",
                __mainWindow.currentScreen,
                "print_duplicate_suppressed",
                0,
                $"Duplicate receipt print suppressed. Order={FileLogger.SafeIdentifier(orderToken)}; Source={receiptBatch?.Source ?? "manual"}; RetryAfterMs={Math.Ceiling(remaining.TotalMilliseconds):0}");
        }
        catch (Exception error)
        {
            FileLogger.Warning("Duplicate receipt suppression telemetry could not be queued. Reason=" + error.Message);
        }
        // False tells PrintCurrentInvoice to skip building and queuing the receipt.
        return false;
    }


    /// <summary>
    /// Prints a saved visit as a customer invoice by temporarily switching every CurrentPrint*
    /// accessor to the saved order, detail and identity. Returns a status string for the caller to
    /// show.
    /// </summary>
    internal static async System.Threading.Tasks.Task<string> PrintHistoricalVisitInvoiceAsync(
        this MainWindow __mainWindow, OrderSummary order, VehicleOrderDetailResult detail, System.Threading.CancellationToken cancellationToken)
    {
        // Only one saved invoice can be printed at a time. A second call gets a message instead of
        // overwriting the active context.
        if (__mainWindow.historicalVisitPrintContext is not null)
        {
            return "A saved invoice is already being printed.";
        }
        OrderIdentitySummary identity;
        try
        {
            // Cancellation is rethrown before any context is set, so a cancelled call leaves the
            // window unchanged.
            identity = await __mainWindow.api.GetOrderIdentityAsync(order.Id, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any other failure falls back to an identity rebuilt from the saved order and detail.
            FileLogger.Error($"Saved order identity could not be loaded for visit invoice {order.Id}; using the saved visit identity.", exception);
            // The positional arguments follow the same order as the constructor call in
            // CurrentPrintIdentity. The walk-in flag is true when the customer is blank or equals
            // "Walk-in customer", ignoring case. The odometer prefers the detail's reading. Fields
            // the saved order lacks are blank strings or 0.
            identity = new OrderIdentitySummary(
                order.Id,
                order.OrderNumber,
                0,
                order.Customer,
                string.IsNullOrWhiteSpace(order.Customer) || order.Customer.Equals("Walk-in customer", StringComparison.OrdinalIgnoreCase),
                order.VehicleId,
                order.Vehicle,
                order.Plate,
                "",
                order.Vin,
                "",
                "",
                "",
                "",
                "",
                detail.Odometer ?? order.Odometer,
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                0);
        }
        // From here on, historical data takes precedence in the print accessors until the finally
        // block clears it.
        __mainWindow.historicalVisitPrintContext =
            new MainWindow.HistoricalVisitPrintContext(order, detail, identity);
        try
        {
            // The invoice is built synchronously inside this call, so the document captures the
            // historical values before the context is removed.
            __mainWindow.PrintCurrentInvoice("Customer Invoice", "invoice");
            // Returns whatever footer status the print left behind, or a default sent message when
            // the footer is blank.
            return MainWindow.FirstNonBlank(
                __mainWindow.FooterRight,
                "Saved invoice was sent to the configured invoice printer.");
        }
        finally
        {
            // Clears the context even when printing throws, so later live prints do not pick up
            // the saved visit.
            __mainWindow.historicalVisitPrintContext = null;
        }
    }

    /// <summary>
    /// Saved detail lines during a historical print, otherwise the window's live invoice lines,
    /// before any surcharge filtering.
    /// </summary>
    internal static IReadOnlyList<InvoiceLine> CurrentRawPrintLines(this MainWindow __mainWindow)
    {
        return __mainWindow.historicalVisitPrintContext?.Detail.Items
            ?? __mainWindow.InvoiceLines;
    }

    /// <summary>
    /// The lines shown to the customer are the raw lines passed through
    /// ReceiptSurchargePresentation.CustomerItems. The surcharge summary works from the unfiltered
    /// raw lines instead.
    /// </summary>
    internal static IReadOnlyList<InvoiceLine> CurrentPrintLines(this MainWindow __mainWindow)
    {
        return ReceiptSurchargePresentation.CustomerItems(__mainWindow.CurrentRawPrintLines());
    }

    /// <summary>
    /// Precedence is saved detail payments, then the selected reprint order's payments, then the
    /// last payment result's payments. An empty array stands in when all of these are null.
    /// </summary>
    internal static IReadOnlyList<PaymentLineResult> CurrentPrintPayments(this MainWindow __mainWindow)
    {
        return __mainWindow.historicalVisitPrintContext?.Detail.Payments
            ?? (__mainWindow.selectedReprintOrder is not null
                ? __mainWindow.selectedReprintPayments
                : __mainWindow.lastPaymentResult?.Payments)
            ?? Array.Empty<PaymentLineResult>();
    }

    /// <summary>
    /// Returns the payment method from the reprint order, the live payment or the saved visit,
    /// falling back to "Not recorded".
    /// </summary>
    internal static string CurrentPrintPaymentMethod(this MainWindow __mainWindow)
    {
        // A historical print wins over a selected reprint order even when both are present,
        // because the reprint branch requires the historical flag to be off. The same test appears
        // in the status and reference accessors.
        if (!__mainWindow.IsHistoricalInvoicePrint && __mainWindow.selectedReprintOrder is { } reprintOrder)
        {
            return MainWindow.FirstNonBlank(
                reprintOrder.PaymentMethod,
                "Not recorded");
        }

        if (!__mainWindow.IsHistoricalInvoicePrint)
        {
            // For a live sale, the method recorded on the payment result comes before the method
            // text shown in the window.
            return MainWindow.FirstNonBlank(
                __mainWindow.lastPaymentResult?.PaymentMethod,
                __mainWindow.PaymentMethodText,
                "Not recorded");
        }

        return MainWindow.FirstNonBlank(
            __mainWindow.historicalVisitPrintContext?.Detail.PaymentMethod,
            __mainWindow.vehicleOrderHistoryPaymentMethod,
            "Not recorded");
    }

    /// <summary>
    /// The fallback is used only for a live sale without a successful payment status. Reprint and
    /// historical prints default to "Closed" instead.
    /// </summary>
    internal static string CurrentPrintPaymentStatus(
        this MainWindow __mainWindow,
        string fallback)
    {
        if (!__mainWindow.IsHistoricalInvoicePrint && __mainWindow.selectedReprintOrder is { } reprintOrder)
        {
            // A reprint order uses its payment status first and its general order status second.
            return MainWindow.FirstNonBlank(
                reprintOrder.PaymentStatus,
                reprintOrder.Status,
                "Closed");
        }

        if (!__mainWindow.IsHistoricalInvoicePrint)
        {
            return MainWindow.FirstNonBlank(
                __mainWindow.lastPaymentResult?.PaymentStatus,
                fallback);
        }

        return MainWindow.FirstNonBlank(
            __mainWindow.historicalVisitPrintContext?.Order.PaymentStatus,
            __mainWindow.historicalVisitPrintContext?.Order.Status,
            "Closed");
    }

    /// <summary>
    /// Returns the reference printed as the authorization when card lines are absent.
    /// </summary>
    internal static string CurrentPrintPaymentReference(this MainWindow __mainWindow)
    {
        if (!__mainWindow.IsHistoricalInvoicePrint && __mainWindow.selectedReprintOrder is { } reprintOrder)
        {
            // A reprint order's reference is returned as stored, with no fallback.
            return reprintOrder.PaymentReference;
        }

        if (!__mainWindow.IsHistoricalInvoicePrint)
        {
            // For a live sale, the authorization code comes before the processor reference, and
            // the generic reference comes last.
            return MainWindow.FirstNonBlank(
                __mainWindow.lastPaymentResult?.AuthCode,
                __mainWindow.lastPaymentResult?.ProcessorReference,
                __mainWindow.lastPaymentResult?.Reference);
        }

        return MainWindow.FirstNonBlank(
            __mainWindow.historicalVisitPrintContext?.Detail.PaymentReference,
            __mainWindow.vehicleOrderHistoryPaymentReference);
    }

    /// <summary>
    /// True only for a live sale with no reprint selected and a payment result marked Ok. Tendered,
    /// change and terminal lines are printed only in this case.
    /// </summary>
    internal static bool IsLivePaymentPrint(this MainWindow __mainWindow)
    {
        return !__mainWindow.IsHistoricalInvoicePrint
            && __mainWindow.selectedReprintOrder is null
            && __mainWindow.lastPaymentResult?.Ok == true;
    }

    /// <summary>
    /// The total the surcharge summary is based on. A historical visit uses its saved total, and a
    /// reprint uses the invoice total.
    /// </summary>
    internal static decimal CurrentPrintFinalTotal(this MainWindow __mainWindow)
    {
        if (__mainWindow.historicalVisitPrintContext is { } history)
        {
            return history.Detail.Totals.Total;
        }

        if (__mainWindow.selectedReprintOrder is not null)
        {
            return __mainWindow.InvoiceTotal();
        }

        // A live sale uses the payment's own total only when the payment succeeded and has at
        // least one payment line. Otherwise it falls back to the invoice total.
        return __mainWindow.lastPaymentResult is { Ok: true, Payments.Count: > 0 } payment
            ? payment.Total
            : __mainWindow.InvoiceTotal();
    }

    /// <summary>
    /// Combines raw lines, payments and final total into one surcharge summary. The subtotal, total
    /// and surcharge rows all read from this summary.
    /// </summary>
    internal static ReceiptSurchargeSummary CurrentPrintSurcharge(this MainWindow __mainWindow)
    {
        return ReceiptSurchargePresentation.Summarize(
            __mainWindow.CurrentRawPrintLines(),
            __mainWindow.CurrentPrintPayments(),
            __mainWindow.CurrentPrintFinalTotal());
    }

    internal static string CurrentPrintOrderNumber(this MainWindow __mainWindow)
    {
        // The saved invoice number is passed to DisplayNumber first. The fallback is the saved
        // order number, or the live InvoiceNumber when there is no saved order.
        return InvoiceIdentityPresentation.DisplayNumber(
            __mainWindow.historicalVisitPrintContext?.Order.InvoiceNumber,
            MainWindow.FirstNonBlank(
                __mainWindow.historicalVisitPrintContext?.Order.OrderNumber,
                __mainWindow.InvoiceNumber));
    }

    /// <summary>
    /// The null-conditional turns the saved decimal into a nullable value, so the live order
    /// discount is used whenever no historical context exists.
    /// </summary>
    internal static decimal CurrentPrintDiscountAmount(this MainWindow __mainWindow)
    {
        return __mainWindow.historicalVisitPrintContext?.Detail.Totals.Discount
            ?? __mainWindow.orderDiscountAmount;
    }

    /// <summary>
    /// A historical visit falls back to the label "Discount" when none was saved.
    /// </summary>
    internal static string CurrentPrintDiscountLabel(this MainWindow __mainWindow)
    {
        return __mainWindow.historicalVisitPrintContext is { } history
            ? MainWindow.FirstNonBlank(
                history.Detail.Totals.DiscountLabel,
                "Discount")
            : __mainWindow.InvoiceDiscountLabel;
    }

    internal static string CurrentPrintDiscountText(this MainWindow __mainWindow)
    {
        // Saved discounts are formatted in the current culture with a leading minus sign. In an
        // en-US culture, 5 gives "-$5.00".
        return __mainWindow.historicalVisitPrintContext is { } history
            ? "-" + history.Detail.Totals.Discount.ToString("C")
            : __mainWindow.InvoiceDiscountText;
    }

    /// <summary>
    /// Subtotal shown to the customer, with any surcharge that was stored as an invoice line taken
    /// back out.
    /// </summary>
    internal static string CurrentPrintSubtotalText(this MainWindow __mainWindow)
    {
        var rawSubtotal = __mainWindow.historicalVisitPrintContext?.Detail.Totals.Subtotal
            ?? __mainWindow.InvoiceSubtotal();
        // Subtracts the persisted surcharge line and clamps the result at zero. For example,
        // 110.00 minus a 3.30 surcharge line prints 106.70, and a surcharge larger than the
        // subtotal prints 0.00.
        return Math.Max(0m, rawSubtotal - __mainWindow.CurrentPrintSurcharge().PersistedLineAmount).ToString("C");
    }

    /// <summary>
    /// Saved tax during a historical print, otherwise the live order's tax amount.
    /// </summary>
    internal static decimal CurrentPrintTaxAmount(this MainWindow __mainWindow)
    {
        return __mainWindow.historicalVisitPrintContext?.Detail.Totals.Tax
            ?? __mainWindow.orderTaxAmount;
    }

    internal static string CurrentPrintTotalText(this MainWindow __mainWindow)
    {
        var surcharge = __mainWindow.CurrentPrintSurcharge();
        // With a surcharge present, the printed TOTAL is the pre-surcharge base, because the
        // full-page layout adds separate surcharge and "after surcharge" rows. Without one,
        // TotalAfterSurcharge is shown.
        return (surcharge.HasSurcharge ? surcharge.BaseTotal : surcharge.TotalAfterSurcharge).ToString("C");
    }

    /// <summary>
    /// Quotes use the invoice path with kind "invoice". They therefore bypass the receipt burst
    /// guard and are labelled INVOICE on the full-page layout, because the title lacks "receipt".
    /// </summary>
    internal static void PrintCurrentQuote(this MainWindow __mainWindow)
    {
        __mainWindow.PrintCurrentInvoice("Quote", "invoice");
    }

    /// <summary>
    /// True only when the normalized paper format is "A4" and the printed business name matches the
    /// one hard-coded business.
    /// </summary>
    internal static bool UsesBelreNoPreprintedA4(this MainWindow __mainWindow, string? paperFormat)
    {
        return PrintLayoutProfile.NormalizePaperFormat(paperFormat) == "A4"
            && __mainWindow.IsBelreNoBusiness();
    }

    /// <summary>
    /// Compares the printed business name with a fixed name, ignoring case. This decides both the
    /// forced A4 format and the preprinted form.
    /// </summary>
    internal static bool IsBelreNoBusiness(this MainWindow __mainWindow)
    {
        return ReceiptDocumentsController.PrintBusinessName(__mainWindow)
            .Equals("BELRENO QUICK LUBE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the customer and vehicle identity to print. It prefers the saved visit, then a
    /// previously selected identity that belongs to the current order, then one assembled from the
    /// current selections.
    /// </summary>
    internal static OrderIdentitySummary CurrentPrintIdentity(this MainWindow __mainWindow)
    {
        if (__mainWindow.historicalVisitPrintContext is { } history)
        {
            return history.Identity;
        }

        var selectedIdentity = __mainWindow.selectedPrintIdentity;
        int selectedOrderId = selectedIdentity?.OrderId ?? 0;
        // The selected identity is accepted only with a positive order id that matches the active,
        // last closed or reprint order. On the order history detail screen, any positive id is
        // accepted.
        bool selectedIdentityMatchesCurrentOrder = selectedOrderId > 0 && (
            selectedOrderId == __mainWindow.activeOrderId
            || selectedOrderId == __mainWindow.lastClosedOrderId
            || selectedOrderId == __mainWindow.selectedReprintOrder?.Id
            || __mainWindow.currentScreen == "customer-order-history-detail");
        if (selectedIdentityMatchesCurrentOrder)
        {
            return selectedIdentity!;
        }

        string customerName = MainWindow.FirstNonBlank(
            __mainWindow.selectedCustomer?.DisplayName,
            __mainWindow.selectedVehicle?.CustomerName);
        // Walk-in sales always print the fixed walk-in label, whatever customer is selected.
        if (__mainWindow.isWalkInCustomer)
        {
            customerName = "WALK-IN CUSTOMER";
        }

        // The order id prefers the active order, then the last closed order, then the reprint
        // order, and is 0 when none exists.
        int orderId = __mainWindow.activeOrderId
            ?? __mainWindow.lastClosedOrderId
            ?? __mainWindow.selectedReprintOrder?.Id
            ?? 0;
        string invoiceNumber = MainWindow.FirstNonBlank(
            __mainWindow.activeOrderNumber,
            __mainWindow.lastClosedOrderNumber,
            __mainWindow.selectedReprintOrder?.OrderNumber);

        // Each text field prefers the selected vehicle or customer and falls back to the reprint
        // order. Email and phone fall back to parts 1 and 0 of the combined contact text. The
        // customer id falls back to the vehicle's customer id, then 0.
        return new OrderIdentitySummary(
            orderId,
            invoiceNumber,
            __mainWindow.selectedCustomer?.Id ?? __mainWindow.selectedVehicle?.CustomerId ?? 0,
            customerName,
            __mainWindow.isWalkInCustomer,
            __mainWindow.selectedVehicle?.Id,
            MainWindow.FirstNonBlank(
                __mainWindow.selectedVehicle?.DisplayName,
                __mainWindow.selectedReprintOrder?.Vehicle),
            MainWindow.FirstNonBlank(
                __mainWindow.selectedVehicle?.Plate,
                __mainWindow.selectedReprintOrder?.Plate),
            __mainWindow.VehicleStateText,
            MainWindow.FirstNonBlank(
                __mainWindow.selectedVehicle?.Vin,
                __mainWindow.selectedReprintOrder?.Vin),
            __mainWindow.selectedVehicle?.Year ?? "",
            __mainWindow.selectedVehicle?.Make ?? "",
            __mainWindow.selectedVehicle?.Model ?? "",
            __mainWindow.selectedVehicle?.Trim ?? "",
            __mainWindow.selectedVehicle?.Engine ?? "",
            __mainWindow.selectedVehicle?.Odometer ?? __mainWindow.selectedReprintOrder?.Odometer,
            "",
            MainWindow.FirstNonBlank(
                __mainWindow.selectedCustomer?.Email,
                ProductNavigationPolicy.ContactPart(__mainWindow.selectedCustomer?.Contact ?? "", 1)),
            __mainWindow.selectedReprintOrder?.InvoiceNumber ?? "",
            __mainWindow.selectedVehicle?.VehicleIdentifierLabel ?? "",
            __mainWindow.selectedVehicle?.VehicleIdentifierValue ?? "",
            MainWindow.FirstNonBlank(
                __mainWindow.selectedCustomer?.Phone,
                ProductNavigationPolicy.ContactPart(__mainWindow.selectedCustomer?.Contact ?? "", 0)),
            __mainWindow.selectedCustomer?.Address ?? "",
            __mainWindow.selectedCustomer?.City ?? "",
            __mainWindow.selectedCustomer?.State ?? "",
            __mainWindow.selectedCustomer?.PostalCode ?? "",
            "",
            "",
            0);
    }

    /// <summary>
    /// Normalises one vehicle part such as year, make or model for the preprinted form's boxes.
    /// </summary>
    internal static string CleanVehiclePart(string? value)
    {
        // Trims whitespace, then any leading or trailing '/' and '|', then whitespace again. For
        // example, " / Base | " becomes "Base".
        string cleaned = (value ?? "").Trim().Trim('/', '|').Trim();
        // A lone placeholder left after trimming prints as empty. For example, "/-/" becomes "-"
        // and then "".
        return cleaned is "-" or "/" or "|" ? "" : cleaned;
    }

    /// <summary>
    /// Lays out text at fixed positions over a preprinted A4 form, so nothing but the values is
    /// drawn and the page background stays transparent.
    /// </summary>
    internal static FixedDocument NewBelreNoPreprintedA4Document(
        this MainWindow __mainWindow,
        string title)
    {
        // Page size in DIPs at 96 per inch, that is 8.27 by 11.69 inches.
        var page = new FixedPage
        {
            Width = 793.92,
            Height = 1122.24,
            Background = Brushes.Transparent
        };
        // Places one text box whose position and size are given in inches. The defaults are a 0.22
        // inch height, 9 point SemiBold text and left alignment.
        void Put(
            string value,
            double x,
            double y,
            double width,
            double height = 0.22,
            double size = 9,
            FontWeight? weight = null,
            TextAlignment alignment = TextAlignment.Left)
        {
            // Text wraps inside the fixed box and is trimmed with an ellipsis, so long values
            // cannot spill into neighbouring boxes. Line height is the font size plus 2.
            var text = new TextBlock
            {
                Text = value ?? "",
                Width = width * 96,
                Height = height * 96,
                FontFamily = new FontFamily("Arial"),
                FontSize = size,
                FontWeight = weight ?? FontWeights.SemiBold,
                Foreground = Brushes.Black,
                TextAlignment = alignment,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                LineHeight = size + 2
            };
            // Inches are converted to DIPs. For example, x 6.78 becomes 650.88.
            FixedPage.SetLeft(text, x * 96);
            FixedPage.SetTop(text, y * 96);
            page.Children.Add(text);
        }

        var document = new FixedDocument();
        // PageContent takes the FixedPage through IAddChild, and the single page becomes the
        // document's only page.
        var pageContent = new PageContent();
        ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);
        document.Pages.Add(pageContent);

        // All values are read now, while any historical context is still set.
        bool historical = __mainWindow.IsHistoricalInvoicePrint;
        var detail = __mainWindow.historicalVisitPrintContext?.Detail;
        var order = __mainWindow.historicalVisitPrintContext?.Order;
        var lines = __mainWindow.CurrentPrintLines();
        var identity = __mainWindow.CurrentPrintIdentity();
        string plateValue = InvoiceIdentityPresentation.Plate(identity.PlateState, identity.Plate);
        string vehicleName = identity.VehicleName;
        string year = CleanVehiclePart(identity.Year);
        string make = CleanVehiclePart(identity.Make);
        string model = CleanVehiclePart(identity.Model);
        string engineValue = identity.Engine;
        // Pipes and slashes inside the vehicle name become single spaces. A leading 19xx or 20xx
        // year, one make token and an optional model are then taken from the result. For example,
        // "2018 / Make / Model X" gives 2018, "Make" and "Model X".
        var vehicleMatch = Regex.Match(
            Regex.Replace(vehicleName, @"\s*[/|]\s*", " ").Trim(),
            @"^\s*(?<year>(?:19|20)\d{2})\s+(?<make>\S+)(?:\s+(?<model>.+))?$",
            RegexOptions.CultureInvariant);
        // The parsed parts only fill blanks, because the identity's own year, make and model are
        // listed first in each FirstNonBlank call.
        if (vehicleMatch.Success)
        {
            year = MainWindow.FirstNonBlank(year, vehicleMatch.Groups["year"].Value);
            make = MainWindow.FirstNonBlank(make, vehicleMatch.Groups["make"].Value);
            model = MainWindow.FirstNonBlank(model, CleanVehiclePart(vehicleMatch.Groups["model"].Value));
        }
        int? odometer = identity.Odometer;
        // Uses the first non-blank date among the saved close time, the vehicle history close time
        // (historical prints only), the saved order date and the reprint date. If that text does
        // not parse in the current culture, the current time is used.
        DateTime dateText = MainWindow.FirstNonBlank(
            detail?.ClosedAt,
            historical ? __mainWindow.vehicleOrderHistoryClosedAt : "",
            order?.Date,
            __mainWindow.selectedReprintOrder?.Date)
            is var invoiceDate && DateTime.TryParse(
                invoiceDate,
                CultureInfo.CurrentCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out var invoiceDateTime)
            ? invoiceDateTime
            : DateTime.Now;
        string paymentMethod = __mainWindow.CurrentPrintPaymentMethod();

        // Invoice number, centred in the form's top-right number box.
        Put(__mainWindow.CurrentPrintOrderNumber(), 6.78, 0.42, 0.82, 0.28, 11, FontWeights.Bold, TextAlignment.Center);
        var receiptContactLines = ReceiptDocumentsController.PrintLocationContactLines(__mainWindow);
        // The business name is followed by the contact lines minus their first entry. Blank lines
        // are removed and at most four lines are kept for the "To" block.
        string[] businessAddressLines = new[] { ReceiptDocumentsController.PrintBusinessName(__mainWindow) }
            .Concat(receiptContactLines.Skip(1))
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Take(4)
            .ToArray();
        Put("To", 2.02, 0.48, 0.28, 0.20, 8.5, FontWeights.Normal);
        Put(string.Join(Environment.NewLine, businessAddressLines), 2.31, 0.61, 2.20, 0.72, 8.5, FontWeights.Normal);
        // Customer contact block on the left, in smaller text with room for several lines.
        var customerLines = A4CustomerContactPresentation.Lines(identity);
        Put(
            string.Join(Environment.NewLine, customerLines),
            0.24,
            1.08,
            3.90,
            0.64,
            7.5,
            FontWeights.Normal);
        // The vehicle row shares one baseline at 1.75 inches: plate, year, make, model, engine,
        // odometer, date and time, each centred in its own box.
        Put(plateValue, 0.24, 1.75, 0.92, 0.25, 10, null, TextAlignment.Center);
        Put(year, 1.21, 1.75, 0.48, 0.25, 10, null, TextAlignment.Center);
        Put(make, 1.70, 1.75, 0.93, 0.25, 10, null, TextAlignment.Center);
        Put(model, 2.64, 1.75, 0.91, 0.25, 10, null, TextAlignment.Center);
        Put(engineValue, 4.17, 1.75, 1.15, 0.25, 9.5, null, TextAlignment.Center);
        // The odometer uses current-culture grouping, so 45210 prints as "45,210" in en-US. A
        // missing reading leaves the box empty.
        Put(odometer?.ToString("N0", CultureInfo.CurrentCulture) ?? "", 5.34, 1.75, 0.78, 0.25, 10, null, TextAlignment.Center);
        // Date and time are formatted with the invariant culture, so the form always gets
        // "MM/dd/yy" and a 12-hour time.
        Put(dateText.ToString("MM/dd/yy", CultureInfo.InvariantCulture), 6.13, 1.75, 0.72, 0.25, 9.5, null, TextAlignment.Center);
        Put(dateText.ToString("h:mm tt", CultureInfo.InvariantCulture), 6.86, 1.75, 0.72, 0.25, 9.5, null, TextAlignment.Center);
        // The optional vehicle identifier line is printed only when label and value produce some
        // text.
        string identifierText = InvoiceIdentityPresentation.VehicleIdentifier(
            identity.VehicleIdentifierLabel,
            identity.VehicleIdentifierValue);
        if (!string.IsNullOrWhiteSpace(identifierText))
        {
            Put(identifierText, 0.24, 2.03, 3.30, 0.22, 8.5, FontWeights.SemiBold);
        }

        // One line per customer item: quantity, name and total separated by two spaces. A quantity
        // of 1.50 prints as "1.5", and 2 prints as "2".
        var printedLines = lines.Select(line =>
            $"{line.Quantity:0.##}  {line.ReceiptDisplayName}  {line.LineTotal:C}").ToArray();
        Put(string.Join(Environment.NewLine, printedLines), 4.55, 2.38, 3.04, 5.55, 10.5, FontWeights.SemiBold);

        var staff = __mainWindow.CurrentPrintStaff();
        string cashierName = staff.CashierName;
        string pitName = staff.PitName;
        string stationName = __mainWindow.settings.StationName;
        // The signed-in user's name appears only for admin, owner and manager roles. Other roles
        // leave that box blank.
        bool showStaffIdentity = __mainWindow.currentUserRole is "admin" or "owner" or "manager";
        Put(showStaffIdentity ? __mainWindow.currentUserName : "", 1.10, 8.52, 1.14, 0.24, 9.5);
        Put(MainWindow.FirstNonBlank(cashierName, ""), 2.58, 8.52, 1.08, 0.24, 9.5);
        Put(MainWindow.FirstNonBlank(pitName, ""), 2.58, 8.73, 1.08, 0.24, 9.5);
        // When no station name is configured, the machine name is printed instead.
        Put(MainWindow.FirstNonBlank(stationName, Environment.MachineName), 3.75, 8.52, 0.72, 0.24, 9.5);
        Put(ReceiptDocumentsController.CurrentReceiptNotes(__mainWindow), 0.92, 9.49, 3.52, 0.78, 9.5, FontWeights.Normal);
        Put(__mainWindow.CurrentPrintSubtotalText(), 6.65, 8.47, 0.86, 0.24, 10.5, FontWeights.Bold, TextAlignment.Right);
        Put(__mainWindow.CurrentPrintTaxAmount().ToString("C"), 6.65, 8.71, 0.86, 0.24, 10.5, FontWeights.Bold, TextAlignment.Right);
        Put(__mainWindow.CurrentPrintTotalText(), 6.65, 9.06, 0.86, 0.28, 12.5, FontWeights.Bold, TextAlignment.Right);
        // Historical prints show the saved total as tendered. Live and reprint prints show the
        // last tendered amount when it is positive, and otherwise the invoice total.
        var tendered = historical
            ? detail?.Totals.Total ?? __mainWindow.InvoiceTotal()
            : (__mainWindow.lastTendered > 0 ? __mainWindow.lastTendered : __mainWindow.InvoiceTotal());
        Put(tendered.ToString("C"), 6.65, 9.38, 0.86, 0.24, 10.5, FontWeights.Bold, TextAlignment.Right);
        // Change is always zero on a historical print.
        Put((historical ? 0m : __mainWindow.lastChange).ToString("C"), 6.65, 9.61, 0.86, 0.24, 10.5, FontWeights.Bold, TextAlignment.Right);
        if (!string.IsNullOrWhiteSpace(paymentMethod))
        {
            Put($"({paymentMethod})", 5.10, 9.38, 1.38, 0.24, 9.5, FontWeights.SemiBold, TextAlignment.Center);
        }

        // The next service date adds the sticker interval in months, which StickerDateMonths
        // derives from the pending miles and any months override.
        var nextServiceDate = dateText.AddMonths(StickerPrintingController.StickerDateMonths(
            __mainWindow,
            __mainWindow.pendingStickerMiles,
            __mainWindow.pendingStickerMonthsOverride));
        Put("Next Service Date:  " + nextServiceDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 4.72, 9.92, 2.75, 0.23, 9.5, FontWeights.SemiBold);
        // The next service mileage appears only with a positive odometer. For example, 45,210 plus
        // 3,000 pending miles prints 48,210.
        if (odometer is > 0)
        {
            Put("Next Service Mileage:  " + (odometer.Value + __mainWindow.pendingStickerMiles).ToString("N0", CultureInfo.CurrentCulture), 4.72, 10.14, 2.75, 0.23, 9.5, FontWeights.SemiBold);
        }
        // Fine print needs both the title-based permission and non-blank configured text.
        if (ReceiptDocumentsController.ShouldPrintReceiptFinePrint(__mainWindow, title) && !string.IsNullOrWhiteSpace(__mainWindow.receiptFinePrint))
        {
            Put(__mainWindow.receiptFinePrint, 0.92, 10.48, 6.62, 0.62, 7.0, FontWeights.Normal);
        }

        return document;
    }

    /// <summary>
    /// Prints a void or refund receipt after an adjustment, on the receipt printer's paper format.
    /// Failures append a note to the adjustment's own message in the footer.
    /// </summary>
    internal static void PrintAdjustmentReceipt(this MainWindow __mainWindow, AdjustmentResult result)
    {
        try
        {
            // The receipt printer's format decides between the thermal and the full-page
            // adjustment layout.
            string paperFormat = PrinterSettingsController.ResolveDocumentPaperFormat(__mainWindow, "receipt");
            var document = PrintLayoutProfile.IsThermal(paperFormat)
                ? __mainWindow.NewThermalAdjustmentReceipt(result, paperFormat)
                : __mainWindow.NewA4AdjustmentReceipt(result, paperFormat);
            // Any adjustment type other than "void", matched ignoring case, is titled as a refund.
            string title = string.Equals(result.AdjustmentType, "void", StringComparison.OrdinalIgnoreCase)
                ? "Void Receipt"
                : "Refund Receipt";
            // Goes straight to PrintDocument, so the receipt burst guard never sees adjustment
            // receipts.
            __mainWindow.PrintDocument(document, title, "receipt", paperFormat);
        }
        catch (Exception error)
        {
            FileLogger.Error($"Unable to print {result.AdjustmentType} receipt for order {result.OrderNumber}.", error);
            __mainWindow.FooterRight = result.Message + " Receipt printing failed.";
        }
    }

    /// <summary>
    /// Full-page void/refund receipt with a header, customer and tender details, an adjustment
    /// totals table, the reason, a signature and the footer extras.
    /// </summary>
    internal static FlowDocument NewA4AdjustmentReceipt(this MainWindow __mainWindow, AdjustmentResult result, string paperFormat)
    {
        var ink = MainWindow.BrushFrom("#0F172A");
        var muted = MainWindow.BrushFrom("#475569");
        var border = MainWindow.BrushFrom("#CBD5E1");
        // Voids and refunds get different accent colours, which are used for the title, the rule
        // bar and the total amounts.
        var accent = string.Equals(result.AdjustmentType, "void", StringComparison.OrdinalIgnoreCase) ? MainWindow.BrushFrom("#B91C1C") : MainWindow.BrushFrom("#B45309");
        string title = string.Equals(result.AdjustmentType, "void", StringComparison.OrdinalIgnoreCase) ? "VOID RECEIPT" : "REFUND RECEIPT";

        var document = PrintLayoutProfile.CreateFullPageDocument(paperFormat);
        document.FontSize = 11;
        document.Foreground = ink;

        // Two-column header in a 3:2 ratio, with the business block on the left and the receipt
        // title, number and date on the right.
        var header = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 12) };
        header.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        header.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });
        var headerGroup = new TableRowGroup();
        header.RowGroups.Add(headerGroup);
        var headerRow = new TableRow();
        headerGroup.Rows.Add(headerRow);
        var business = new Paragraph { Margin = new Thickness(0) };
        business.Inlines.Add(new Run(ReceiptDocumentsController.PrintBusinessName(__mainWindow)) { FontSize = 26, FontWeight = FontWeights.Bold });
        ReceiptDocumentsController.AppendPrintLocationLines(__mainWindow, business, muted, startWithBreak: true, includeStation: true, locationFontSize: 12, detailFontSize: 10.0);
        headerRow.Cells.Add(new TableCell(business));
        var receiptInfo = new Paragraph { Margin = new Thickness(0), TextAlignment = TextAlignment.Right };
        receiptInfo.Inlines.Add(new Run(title) { FontSize = 24, FontWeight = FontWeights.Bold, Foreground = accent });
        receiptInfo.Inlines.Add(new LineBreak());
        receiptInfo.Inlines.Add(new Run(MainWindow.FirstNonBlank(result.OrderNumber, __mainWindow.InvoiceNumber)) { FontWeight = FontWeights.Bold });
        receiptInfo.Inlines.Add(new LineBreak());
        // The adjustment time falls back to the current time when the result carries none.
        receiptInfo.Inlines.Add(new Run(MainWindow.FirstNonBlank(result.AdjustedAt, DateTime.Now.ToString("MM/dd/yyyy h:mm tt"))) { Foreground = muted });
        headerRow.Cells.Add(new TableCell(receiptInfo));
        document.Blocks.Add(header);

        // A single-space run with a coloured background and tiny font draws a thin accent bar
        // across the page.
        var rule = new Paragraph(new Run(" "))
        {
            Background = accent,
            FontSize = 2,
            LineHeight = 5,
            Margin = new Thickness(0, 0, 0, 18)
        };
        document.Blocks.Add(rule);

        var details = PrintLayoutProfile.CreateFullPageSectionTable(10, 18);
        details.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        details.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var detailGroup = new TableRowGroup();
        details.RowGroups.Add(detailGroup);
        var detailRow = new TableRow();
        detailGroup.Rows.Add(detailRow);
        var customerVehicle = __mainWindow.CurrentPrintIdentity();
        // Adds a vehicle line with several fallbacks and a combined plate/VIN line after the
        // customer contact lines.
        var customerDetails = A4CustomerContactPresentation.Lines(customerVehicle)
            .Concat([
                MainWindow.FirstNonBlank(
                    customerVehicle.VehicleName,
                    __mainWindow.selectedVehicle?.DisplayName,
                    __mainWindow.selectedReprintOrder?.Vehicle,
                    "Vehicle not provided"),
                ProductNavigationPolicy.CompactJoin(
                    customerVehicle.Plate,
                    customerVehicle.Vin)
            ]);
        detailRow.Cells.Add(ReceiptDocumentElements.NewFullPageInfoCell("CUSTOMER & VEHICLE", customerDetails, MainWindow.BrushFrom("#F8FAFC"), border, ink, muted));
        // The reference entry is an empty string when no reference exists.
        var tenderDetails = new[]
        {
            "Original payment: " + MainWindow.FirstNonBlank(result.OriginalPaymentMethod, "Not recorded"),
            "Returned by: " + MainWindow.FirstNonBlank(result.AdjustmentPaymentMethod, "Original tender"),
            string.IsNullOrWhiteSpace(result.PaymentReference) ? "" : "Reference: " + result.PaymentReference
        };
        detailRow.Cells.Add(ReceiptDocumentElements.NewFullPageInfoCell("TENDER DETAILS", tenderDetails, MainWindow.BrushFrom("#FFF7ED"), border, ink, muted));
        document.Blocks.Add(details);

        var totals = new Table { CellSpacing = 0, BorderBrush = border, BorderThickness = new Thickness(1), Margin = new Thickness(0, 12, 0, 18) };
        totals.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        totals.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });
        var totalGroup = new TableRowGroup();
        totals.RowGroups.Add(totalGroup);
        var lineRow = new TableRow();
        lineRow.Cells.Add(ReceiptDocumentElements.NewFullPageTableCell("Adjustment", FontWeights.SemiBold, ink, TextAlignment.Left, new Thickness(14, 10, 8, 10), null, null));
        // The adjustment name comes from the selected refund line when there is one. Otherwise
        // "Full order void" is used only for the exact lowercase type "void", and "Custom refund"
        // is used otherwise.
        lineRow.Cells.Add(ReceiptDocumentElements.NewFullPageTableCell(__mainWindow.selectedRefundLine?.Name ?? (result.AdjustmentType == "void" ? "Full order void" : "Custom refund"), FontWeights.Bold, ink, TextAlignment.Right, new Thickness(8, 10, 14, 10), null, null));
        totalGroup.Rows.Add(lineRow);
        var taxRow = new TableRow();
        taxRow.Cells.Add(ReceiptDocumentElements.NewFullPageTableCell("Tax included", FontWeights.SemiBold, ink, TextAlignment.Left, new Thickness(14, 10, 8, 10), null, null));
        taxRow.Cells.Add(ReceiptDocumentElements.NewFullPageTableCell(result.TaxAmount.ToString("C"), FontWeights.Bold, ink, TextAlignment.Right, new Thickness(8, 10, 14, 10), null, null));
        totalGroup.Rows.Add(taxRow);
        var refundTotalRow = new TableRow();
        // Stripping " RECEIPT" from the title gives "VOID TOTAL" or "REFUND TOTAL".
        refundTotalRow.Cells.Add(ReceiptDocumentElements.NewFullPageTableCell(title.Replace(" RECEIPT", "") + " TOTAL", FontWeights.Bold, ink, TextAlignment.Left, new Thickness(14, 10, 8, 10), null, null));
        refundTotalRow.Cells.Add(ReceiptDocumentElements.NewFullPageTableCell(result.Total.ToString("C"), FontWeights.Bold, accent, TextAlignment.Right, new Thickness(8, 10, 14, 10), null, null));
        totalGroup.Rows.Add(refundTotalRow);
        // The cash drawer row appears only when a positive cash amount left the drawer.
        if (result.CashDrawerAmount > 0)
        {
            var cashRow = new TableRow();
            cashRow.Cells.Add(ReceiptDocumentElements.NewFullPageTableCell("Cash removed from drawer", FontWeights.Bold, ink, TextAlignment.Left, new Thickness(14, 10, 8, 10), null, null));
            cashRow.Cells.Add(ReceiptDocumentElements.NewFullPageTableCell(result.CashDrawerAmount.ToString("C"), FontWeights.Bold, accent, TextAlignment.Right, new Thickness(8, 10, 14, 10), null, null));
            totalGroup.Rows.Add(cashRow);
        }
        document.Blocks.Add(totals);

        // The manager reason is printed in a bordered box only when one was entered.
        if (!string.IsNullOrWhiteSpace(result.Reason))
        {
            document.Blocks.Add(new Paragraph(new Run("Manager reason: " + result.Reason))
            {
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                Background = MainWindow.BrushFrom("#F8FAFC"),
                Padding = new Thickness(12),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 18)
            });
        }

        // The signature block and closing line come before the social QR code and fine print,
        // which decide for themselves whether to add anything.
        ReceiptDocumentElements.AddFullPageCustomerSignature(document, "I acknowledge the adjustment and returned-payment details shown on this receipt.", accent, border, ink, muted);
        document.Blocks.Add(new Paragraph(new Run("This document records an adjustment to the original sale and tender.")) { TextAlignment = TextAlignment.Center, Foreground = muted, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 0) });
        ReceiptDocumentsController.AddReceiptSocialQr(__mainWindow, document, thermal: false, border, muted);
        ReceiptDocumentsController.AddFullPageReceiptFinePrint(__mainWindow, document, border, muted);
        return document;
    }

    /// <summary>
    /// Narrow monospaced void/refund receipt sized to the thermal paper width.
    /// </summary>
    internal static FlowDocument NewThermalAdjustmentReceipt(
        this MainWindow __mainWindow,
        AdjustmentResult result,
        string paperFormat)
    {
        (double width, _) = PrintLayoutProfile.PageSizeDips(paperFormat);
        string title = string.Equals(result.AdjustmentType, "void", StringComparison.OrdinalIgnoreCase)
            ? "VOID RECEIPT"
            : "REFUND RECEIPT";
        // Only the paper width is used. Setting ColumnWidth to infinity keeps the FlowDocument in
        // a single column instead of splitting the text into columns.
        var document = new FlowDocument
        {
            PagePadding = new Thickness(8),
            PageWidth = width,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 10,
            ColumnWidth = double.PositiveInfinity,
            TextAlignment = TextAlignment.Left
        };
        // On thermal paper, the business name is uppercased and centred.
        document.Blocks.Add(new Paragraph(new Run(ReceiptDocumentsController.PrintBusinessName(__mainWindow).ToUpperInvariant()))
        {
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 2)
        });
        var businessLocation = new Paragraph
        {
            FontSize = 9,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 5)
        };
        // Location lines for the thermal layout leave out the station and start without a leading
        // break.
        ReceiptDocumentsController.AppendPrintLocationLines(__mainWindow, businessLocation, Brushes.Black, startWithBreak: false, includeStation: false, locationFontSize: 10, detailFontSize: 9.0);
        document.Blocks.Add(businessLocation);
        document.Blocks.Add(new Paragraph(new Run(title))
        {
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        });
        ReceiptDocumentElements.AddReceiptRule(document);
        // The order falls back to the window's live invoice number when the result has none.
        ReceiptDocumentElements.AddReceiptLine(document, "Order", MainWindow.FirstNonBlank(result.OrderNumber, __mainWindow.InvoiceNumber));
        ReceiptDocumentElements.AddReceiptLine(document, "Date", MainWindow.FirstNonBlank(result.AdjustedAt, DateTime.Now.ToString("MM/dd/yyyy h:mm tt")));
        ReceiptDocumentElements.AddReceiptLine(document, "Original", MainWindow.FirstNonBlank(result.OriginalPaymentMethod, "Not recorded"));
        ReceiptDocumentElements.AddReceiptLine(document, "Returned by", MainWindow.FirstNonBlank(result.AdjustmentPaymentMethod, "Original tender"));
        // The reference line is printed only when a payment reference exists.
        if (!string.IsNullOrWhiteSpace(result.PaymentReference))
        {
            ReceiptDocumentElements.AddReceiptLine(document, "Reference", result.PaymentReference);
        }
        ReceiptDocumentElements.AddReceiptRule(document);
        // Uses the same adjustment-name fallback as the full-page version.
        ReceiptDocumentElements.AddReceiptLine(
            document,
            "Adjustment",
            __mainWindow.selectedRefundLine?.Name
                ?? (result.AdjustmentType == "void" ? "Full order void" : "Custom refund"));
        ReceiptDocumentElements.AddReceiptLine(document, "Tax included", result.TaxAmount.ToString("C"));
        // The total line is bold and labelled "VOID TOTAL" or "REFUND TOTAL".
        ReceiptDocumentElements.AddReceiptLine(document, title.Replace(" RECEIPT", "") + " TOTAL", result.Total.ToString("C"), bold: true);
        // A cash drawer line appears only when cash was actually removed.
        if (result.CashDrawerAmount > 0)
        {
            ReceiptDocumentElements.AddReceiptLine(document, "Cash from drawer", result.CashDrawerAmount.ToString("C"), bold: true);
        }
        if (!string.IsNullOrWhiteSpace(result.Reason))
        {
            ReceiptDocumentElements.AddReceiptRule(document);
            document.Blocks.Add(new Paragraph(new Run("REASON"))
            {
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 4, 0, 2)
            });
            // The reason is pre-wrapped at 34 characters to fit the narrow paper.
            document.Blocks.Add(new Paragraph(new Run(ReceiptDocumentElements.WrapReceiptText(result.Reason, 34)))
            {
                FontSize = 9,
                Margin = new Thickness(0, 0, 0, 4)
            });
        }
        // The signature, closing line, QR code and fine print follow in the same order as on the
        // full-page version.
        ReceiptDocumentElements.AddThermalCustomerSignature(
            document,
            "I acknowledge the adjustment and returned-payment details shown above.");
        ReceiptDocumentElements.AddReceiptRule(document);
        document.Blocks.Add(new Paragraph(new Run("Adjustment recorded against the original sale."))
        {
            TextAlignment = TextAlignment.Center,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 6, 0, 0)
        });
        ReceiptDocumentsController.AddReceiptSocialQr(
            __mainWindow, document, thermal: true, Brushes.Black, Brushes.Black);
        ReceiptDocumentsController.AddThermalReceiptFinePrint(__mainWindow, document);
        return document;
    }


    /// <summary>
    /// Flowing full-page invoice or receipt: header, accent bar, customer and document details,
    /// line items, inspection and recommendations, comments, payment and totals, then the footer.
    /// </summary>
    internal static FlowDocument NewA4ReceiptDocument(
        this MainWindow __mainWindow, string title, string paperFormat)
    {
        IReadOnlyList<InvoiceLine> lines = __mainWindow.CurrentPrintLines();
        // More than seven lines is only logged. The document still includes every line, which may
        // run onto a second page.
        if (lines.Count > 7)
        {
            FileLogger.Info($"Full-page {title} has {lines.Count} lines; the guaranteed one-page layout budget is 7.");
        }
        var ink = MainWindow.BrushFrom("#0F172A");
        var muted = MainWindow.BrushFrom("#475569");
        var border = MainWindow.BrushFrom("#CBD5E1");
        var surface = MainWindow.BrushFrom("#F8FAFC");
        var accent = MainWindow.BrushFrom("#0F766E");
        var accentSoft = MainWindow.BrushFrom("#ECFDF5");
        // Any title containing "receipt", ignoring case, is labelled RECEIPT. Invoices and quotes
        // are labelled INVOICE.
        string documentLabel = title.Contains("receipt", StringComparison.OrdinalIgnoreCase) ? "RECEIPT" : "INVOICE";
        bool historical = __mainWindow.IsHistoricalInvoicePrint;
        var detail = __mainWindow.historicalVisitPrintContext?.Detail;
        var order = __mainWindow.historicalVisitPrintContext?.Order;
        var identity = __mainWindow.CurrentPrintIdentity();
        // Same date precedence as the preprinted form, but the text is printed as stored rather
        // than parsed. The current time is the last fallback.
        string fullDate = MainWindow.FirstNonBlank(
            detail?.ClosedAt,
            historical ? __mainWindow.vehicleOrderHistoryClosedAt : "",
            order?.Date,
            __mainWindow.selectedReprintOrder?.Date,
            DateTime.Now.ToString("MM/dd/yyyy h:mm tt"));
        string vehicleText = MainWindow.FirstNonBlank(
            identity.VehicleName,
            "Vehicle not provided");
        string plateText = InvoiceIdentityPresentation.Plate(identity.PlateState, identity.Plate);
        string vinText = identity.Vin;
        int? odometer = identity.Odometer;
        string paymentMethod = __mainWindow.CurrentPrintPaymentMethod();
        // When no recorded status exists, a receipt defaults to "Paid" and an invoice to "Open".
        string paymentStatus = __mainWindow.CurrentPrintPaymentStatus(documentLabel == "RECEIPT" ? "Paid" : "Open");
        string paymentReference = __mainWindow.CurrentPrintPaymentReference();
        var printStaff = __mainWindow.CurrentPrintStaff();
        string cashierName = printStaff.CashierName;
        string pitName = printStaff.PitName;

        var document = PrintLayoutProfile.CreateFullPageDocument(paperFormat);
        // Explicit page padding overrides whatever the full-page profile set, keeping the margins
        // tight.
        document.PagePadding = new Thickness(34, 26, 34, 28);
        document.FontSize = 11;
        document.Foreground = ink;
        document.TextAlignment = TextAlignment.Left;

        var header = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 4) };
        header.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        header.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });
        var headerGroup = new TableRowGroup();
        header.RowGroups.Add(headerGroup);
        var headerRow = new TableRow();
        headerGroup.Rows.Add(headerRow);

        var business = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0, 2, 0, 2) };
        business.Inlines.Add(new Run(ReceiptDocumentsController.PrintBusinessName(__mainWindow)) { FontSize = 23, FontWeight = FontWeights.Bold, Foreground = ink });
        ReceiptDocumentsController.AppendPrintLocationLines(__mainWindow, business, muted, startWithBreak: true, includeStation: true, locationFontSize: 10.5, detailFontSize: 8.5);
        headerRow.Cells.Add(new TableCell(business) { Padding = new Thickness(0, 0, 20, 0) });

        var info = new Paragraph { Margin = new Thickness(0), TextAlignment = TextAlignment.Right };
        info.Inlines.Add(new Run(documentLabel) { FontSize = 22, FontWeight = FontWeights.Bold, Foreground = accent });
        info.Inlines.Add(new LineBreak());
        info.Inlines.Add(new Run(__mainWindow.CurrentPrintOrderNumber()) { FontSize = 12, FontWeight = FontWeights.Bold, Foreground = ink });
        info.Inlines.Add(new LineBreak());
        info.Inlines.Add(new Run(fullDate) { FontSize = 9, Foreground = muted });
        headerRow.Cells.Add(new TableCell(info) { Padding = new Thickness(20, 0, 0, 0) });
        document.Blocks.Add(header);

        // A thin accent bar separates the header from the details.
        document.Blocks.Add(new Paragraph(new Run(" "))
        {
            Background = accent,
            FontSize = 2,
            LineHeight = 4,
            Margin = new Thickness(0, 0, 0, 9),
            Padding = new Thickness(0)
        });

        var details = PrintLayoutProfile.CreateFullPageSectionTable(7, 10);
        details.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        details.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var detailGroup = new TableRowGroup();
        details.RowGroups.Add(detailGroup);
        var detailRow = new TableRow();
        detailGroup.Rows.Add(detailRow);
        var customerVehicle = identity;
        // After the contact lines come the vehicle name and one compact line of plate, identifier,
        // VIN and odometer. Blank parts are passed as empty strings.
        var customerDetails = A4CustomerContactPresentation.Lines(customerVehicle)
            .Concat([
                vehicleText,
                ProductNavigationPolicy.CompactJoin(
                    string.IsNullOrWhiteSpace(plateText) ? "" : "Plate " + plateText,
                    InvoiceIdentityPresentation.VehicleIdentifier(
                        customerVehicle.VehicleIdentifierLabel,
                        customerVehicle.VehicleIdentifierValue),
                    string.IsNullOrWhiteSpace(vinText) ? "" : "VIN " + vinText,
                    odometer is { } currentOdometer
                        ? "Odometer " + currentOdometer.ToString("N0", CultureInfo.CurrentCulture)
                        : "")
            ]);
        detailRow.Cells.Add(ReceiptDocumentElements.NewFullPageInfoCell("CUSTOMER & VEHICLE", customerDetails, surface, border, ink, muted));
        // Cashier and pit fall back to "Not recorded". The station falls back to the machine name.
        var orderDetails = new[]
        {
            "Order " + __mainWindow.CurrentPrintOrderNumber(),
            "Status " + paymentStatus,
            "Payment " + paymentMethod,
            "Cashier " + MainWindow.FirstNonBlank(cashierName, "Not recorded"),
            "Pit " + MainWindow.FirstNonBlank(pitName, "Not recorded"),
            "Station " + MainWindow.FirstNonBlank(__mainWindow.settings.StationName, Environment.MachineName)
        };
        detailRow.Cells.Add(ReceiptDocumentElements.NewFullPageInfoCell("DOCUMENT DETAILS", orderDetails, accentSoft, border, ink, muted));
        document.Blocks.Add(details);

        document.Blocks.Add(new Paragraph(new Run("SERVICES & PRODUCTS"))
        {
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = accent,
            Margin = new Thickness(0, 0, 0, 4)
        });

        // Five columns in the ratio 4.5 : 0.8 : 1.2 : 0.8 : 1.3, which gives the description a
        // little over half the width.
        var items = new Table { CellSpacing = 0, BorderBrush = border, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 8) };
        items.Columns.Add(new TableColumn { Width = new GridLength(4.5, GridUnitType.Star) });
        items.Columns.Add(new TableColumn { Width = new GridLength(0.8, GridUnitType.Star) });
        items.Columns.Add(new TableColumn { Width = new GridLength(1.2, GridUnitType.Star) });
        items.Columns.Add(new TableColumn { Width = new GridLength(0.8, GridUnitType.Star) });
        items.Columns.Add(new TableColumn { Width = new GridLength(1.3, GridUnitType.Star) });
        var itemGroup = new TableRowGroup();
        items.RowGroups.Add(itemGroup);
        var itemsHeader = new TableRow { Background = ink };
        itemsHeader.Cells.Add(ReceiptDocumentElements.NewFullPageTableCell("Description", FontWeights.Bold, Brushes.White, TextAlignment.Left, new Thickness(8, 5, 6, 5), null, 9));
        itemsHeader.Cells.Add(ReceiptDocumentElements.NewFullPageTableCell("Qty", FontWeights.Bold, Brushes.White, TextAlignment.Right, new Thickness(6, 5, 6, 5), null, 9));
        itemsHeader.Cells.Add(ReceiptDocumentElements.NewFullPageTableCell("Unit", FontWeights.Bold, Brushes.White, TextAlignment.Right, new Thickness(6, 5, 6, 5), null, 9));
        itemsHeader.Cells.Add(ReceiptDocumentElements.NewFullPageTableCell("Tax", FontWeights.Bold, Brushes.White, TextAlignment.Center, new Thickness(6, 5, 6, 5), null, 9));
        itemsHeader.Cells.Add(ReceiptDocumentElements.NewFullPageTableCell("Amount", FontWeights.Bold, Brushes.White, TextAlignment.Right, new Thickness(6, 5, 8, 5), null, 9));
        itemGroup.Rows.Add(itemsHeader);

        // A placeholder row spanning all five columns keeps the table from showing only its header
        // when there are no lines.
        if (lines.Count == 0)
        {
            var emptyRow = new TableRow();
            var empty = ReceiptDocumentElements.NewFullPageTableCell("No invoice lines were available.", FontWeights.Normal, muted, TextAlignment.Left, new Thickness(10, 14, 10, 14), null, null);
            empty.ColumnSpan = 5;
            emptyRow.Cells.Add(empty);
            itemGroup.Rows.Add(emptyRow);
        }
        for (int i = 0; i < lines.Count; i++)
        {
            InvoiceLine line = lines[i];
            // Rows alternate white and the surface colour, starting with white at index 0.
            var row = new TableRow { Background = (i % 2 == 0) ? Brushes.White : surface };
            var nameParagraph = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
            nameParagraph.Inlines.Add(new Run(line.ReceiptDisplayName) { FontSize = 9.5, FontWeight = FontWeights.SemiBold, Foreground = ink });
            // The pricing detail is printed as a smaller second line only when present.
            if (!string.IsNullOrWhiteSpace(line.ReceiptPricingDetail))
            {
                nameParagraph.Inlines.Add(new LineBreak());
                nameParagraph.Inlines.Add(new Run(line.ReceiptPricingDetail) { FontSize = 8, Foreground = muted });
            }
            row.Cells.Add(new TableCell(nameParagraph) { Padding = new Thickness(8, 4, 6, 4), BorderBrush = border, BorderThickness = new Thickness(0, 0, 0, 1) });
            row.Cells.Add(ReceiptDocumentElements.NewFullPageTableCell(line.Quantity.ToString("0.##"), FontWeights.Normal, ink, TextAlignment.Right, new Thickness(6, 4, 6, 4), border, 9));
            row.Cells.Add(ReceiptDocumentElements.NewFullPageTableCell(line.UnitPrice.ToString("C"), FontWeights.Normal, ink, TextAlignment.Right, new Thickness(6, 4, 6, 4), border, 9));
            row.Cells.Add(ReceiptDocumentElements.NewFullPageTableCell(line.Taxable ? "Yes" : "No", FontWeights.Normal, muted, TextAlignment.Center, new Thickness(6, 4, 6, 4), border, 9));
            row.Cells.Add(ReceiptDocumentElements.NewFullPageTableCell(line.LineTotal.ToString("C"), FontWeights.SemiBold, ink, TextAlignment.Right, new Thickness(6, 4, 8, 4), border, 9));
            itemGroup.Rows.Add(row);
        }
        document.Blocks.Add(items);

        // The inspection checklist and recommendations are added from the current results. Whether
        // a section appears is left to ReceiptDocumentElements.
        ReceiptDocumentElements.AddFullPageInspectionChecklist(
            document,
            ReceiptDocumentsController.CurrentInspectionResults(__mainWindow),
            ink,
            muted,
            border,
            surface,
            accent);
        ReceiptDocumentElements.AddFullPageRecommendations(
            document,
            ReceiptDocumentsController.CurrentRecommendationResults(__mainWindow),
            ink,
            border);

        // The comments block is added only for non-blank receipt notes.
        var customerComments = ReceiptDocumentsController.CurrentReceiptNotes(__mainWindow);
        if (!string.IsNullOrWhiteSpace(customerComments))
        {
            var commentTable = PrintLayoutProfile.CreateFullPageSectionTable(7, 8);
            commentTable.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            var commentGroup = new TableRowGroup();
            commentTable.RowGroups.Add(commentGroup);
            var commentRow = new TableRow();
            commentRow.Cells.Add(ReceiptDocumentElements.NewFullPageInfoCell(
                "CUSTOMER COMMENTS",
                [customerComments],
                accentSoft,
                border,
                ink,
                muted));
            commentGroup.Rows.Add(commentRow);
            document.Blocks.Add(commentTable);
        }

        // The footer row is split 1.25 : 1 between payment details and totals.
        var footerTable = PrintLayoutProfile.CreateFullPageSectionTable(8, 8);
        footerTable.Columns.Add(new TableColumn { Width = new GridLength(1.25, GridUnitType.Star) });
        footerTable.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var footerGroup = new TableRowGroup();
        footerTable.RowGroups.Add(footerGroup);
        var footerRow = new TableRow();
        footerGroup.Rows.Add(footerRow);

        // Payment details always start with the payment method.
        var paymentDetails = new List<string> { paymentMethod };
        // Tendered and change are printed only for a live successful payment with a positive
        // tendered amount.
        if (__mainWindow.IsLivePaymentPrint() && __mainWindow.lastTendered > 0)
        {
            paymentDetails.Add($"Tendered {__mainWindow.lastTendered:C}");
            paymentDetails.Add($"Change {__mainWindow.lastChange:C}");
        }
        // Repeats the payment-source choice of CurrentPrintPayments but keeps null, which
        // ReceiptCardPaymentDetails treats as empty.
        var printedPayments = historical
            ? detail?.Payments
            : (__mainWindow.selectedReprintOrder is not null
                ? __mainWindow.selectedReprintPayments
                : __mainWindow.lastPaymentResult?.Payments);
        var cardDetails = ReceiptCardPaymentDetails(printedPayments);
        // Card lines already carry their authorization codes, so the generic reference is added
        // only when no card lines were produced.
        if (cardDetails.Count > 0)
        {
            paymentDetails.AddRange(cardDetails);
        }
        else if (!string.IsNullOrWhiteSpace(paymentReference))
        {
            paymentDetails.Add("Authorization " + paymentReference);
        }
        // The terminal name and status are shown only for a live payment that reported a terminal.
        if (__mainWindow.IsLivePaymentPrint() && !string.IsNullOrWhiteSpace(__mainWindow.lastPaymentResult?.TerminalName))
        {
            paymentDetails.Add("Terminal " + ProductNavigationPolicy.CompactJoin(
                __mainWindow.lastPaymentResult.TerminalName,
                __mainWindow.lastPaymentResult.TerminalStatus));
        }
        // The payment cell gets a flag telling it whether this is a receipt.
        footerRow.Cells.Add(ReceiptDocumentElements.NewFullPagePaymentCell(paymentDetails, documentLabel == "RECEIPT", surface, border, ink, muted, accent));

        var totalsCell = new TableCell { Padding = new Thickness(9, 7, 9, 7), BorderBrush = border, BorderThickness = new Thickness(1), Background = Brushes.White };
        var totalsTable = PrintLayoutProfile.CreateFullPageTotalsTable();
        var totalGroup = new TableRowGroup();
        totalsTable.RowGroups.Add(totalGroup);
        ReceiptDocumentElements.AddFullPageTotalRow(totalGroup, "Subtotal", __mainWindow.CurrentPrintSubtotalText(), ink, false);
        // The discount row is added only when the discount is positive.
        if (__mainWindow.CurrentPrintDiscountAmount() > 0)
        {
            ReceiptDocumentElements.AddFullPageTotalRow(totalGroup, __mainWindow.CurrentPrintDiscountLabel(), __mainWindow.CurrentPrintDiscountText(), muted, false);
        }
        ReceiptDocumentElements.AddFullPageTotalRow(totalGroup, "Tax", __mainWindow.CurrentPrintTaxAmount().ToString("C"), ink, false);
        // TOTAL shows the pre-surcharge base when a surcharge exists, and the two rows below then
        // add the surcharge and the total after it.
        ReceiptDocumentElements.AddFullPageTotalRow(totalGroup, "TOTAL", __mainWindow.CurrentPrintTotalText(), accent, true);
        var printedSurcharge = __mainWindow.CurrentPrintSurcharge();
        if (printedSurcharge.HasSurcharge)
        {
            ReceiptDocumentElements.AddFullPageTotalRow(totalGroup, printedSurcharge.Label, printedSurcharge.Amount.ToString("C"), muted, false);
            ReceiptDocumentElements.AddFullPageTotalRow(totalGroup, "TOTAL AFTER SURCHARGE", printedSurcharge.TotalAfterSurcharge.ToString("C"), accent, true);
        }
        totalsCell.Blocks.Add(totalsTable);
        footerRow.Cells.Add(totalsCell);
        document.Blocks.Add(footerTable);

        // The footer goes last, so it follows the totals.
        __mainWindow.AddFullPageReceiptFooter(document, documentLabel, title, border, ink, muted);
        return document;
    }

    /// <summary>
    /// Adds the closing footer with an optional QR code column, a thank-you text and optional fine
    /// print below.
    /// </summary>
    internal static void AddFullPageReceiptFooter(
        this MainWindow __mainWindow,
        FlowDocument document,
        string documentLabel,
        string title,
        Brush border,
        Brush primary,
        Brush secondary)
    {
        // The QR image source is created only when the title permits it, and the column layout
        // below depends on whether it exists.
        var social = ReceiptDocumentsController.ShouldPrintReceiptSocialQr(__mainWindow, title)
            ? ReceiptDocumentsController.CreateReceiptSocialQrSource(__mainWindow)
            : null;
        // Fine print is normalised only when allowed, and is otherwise an empty string that skips
        // the fine print row.
        string finePrint = ReceiptDocumentsController.ShouldPrintReceiptFinePrint(__mainWindow, title)
            ? MainWindow.NormalizeReceiptFinePrint(__mainWindow.receiptFinePrint)
            : "";
        var footer = new Table { CellSpacing = 0 };
        footer.BorderBrush = border;
        footer.BorderThickness = new Thickness(0, 1, 0, 0);
        footer.Margin = new Thickness(0, 4, 0, 0);
        // With a QR code, the columns are 1 : 4.6. Without one, a single full-width column holds
        // the text.
        if (social is not null)
        {
            footer.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            footer.Columns.Add(new TableColumn { Width = new GridLength(4.6, GridUnitType.Star) });
        }
        else
        {
            footer.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        }
        var footerBody = new TableRowGroup();
        footer.RowGroups.Add(footerBody);
        var footerRow = new TableRow();
        footerBody.Rows.Add(footerRow);
        if (social is not null)
        {
            // The QR code is drawn at a fixed 82 by 82 DIPs.
            var qrImage = new Image
            {
                Source = social,
                Width = 82,
                Height = 82,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
                SnapsToDevicePixels = true
            };
            // Nearest-neighbour scaling keeps the QR modules hard-edged rather than blurred, which
            // matters for scanning.
            RenderOptions.SetBitmapScalingMode(qrImage, BitmapScalingMode.NearestNeighbor);
            var qrStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            qrStack.Children.Add(qrImage);
            qrStack.Children.Add(new TextBlock
            {
                Text = "SCAN TO CONNECT",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 7,
                FontWeight = FontWeights.Bold,
                Foreground = secondary,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0)
            });
            footerRow.Cells.Add(new TableCell(new BlockUIContainer(qrStack))
            {
                Padding = new Thickness(0, 6, 10, 0),
                BorderBrush = border,
                BorderThickness = new Thickness(0, 0, 1, 0)
            });
        }
        // The thank-you cell fills the remaining column and gets extra left padding only when it
        // sits beside the QR code.
        var thanks = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
        thanks.Inlines.Add(new Run("Thank you for choosing " + ReceiptDocumentsController.PrintBusinessName(__mainWindow) + ".") { FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = primary });
        thanks.Inlines.Add(new LineBreak());
        // The wording differs between receipts, which confirm payment, and invoices.
        thanks.Inlines.Add(new Run(documentLabel == "RECEIPT"
            ? "Payment received. Keep this receipt with your vehicle service records."
            : "Please retain this invoice with your vehicle service records.")
        { FontSize = 8, Foreground = secondary });
        thanks.Inlines.Add(new LineBreak());
        // Prints the window's InvoiceNumber with the current time as the print time, not the sale
        // time.
        thanks.Inlines.Add(new Run($"{__mainWindow.InvoiceNumber}  ·  Printed {DateTime.Now:MM/dd/yyyy h:mm tt}")
        { FontSize = 7.5, Foreground = secondary });
        footerRow.Cells.Add(new TableCell(thanks)
        {
            Padding = social is null
                ? new Thickness(0, 7, 0, 0)
                : new Thickness(12, 7, 0, 0)
        });

        // Print the configured fine print below the thank-you row, spanning
        // both columns so it stays visible whether or not a QR code occupies the left.
        if (!string.IsNullOrWhiteSpace(finePrint))
        {
            var finePrintRow = new TableRow();
            var finePrintParagraph = new Paragraph(new Run(finePrint))
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                FontSize = 7,
                FontWeight = FontWeights.Normal,
                Foreground = secondary,
                TextAlignment = TextAlignment.Left
            };
            // The span matches the column count, so the fine print covers the whole footer width
            // in both layouts.
            finePrintRow.Cells.Add(new TableCell(finePrintParagraph)
            {
                ColumnSpan = social is null ? 1 : 2,
                BorderBrush = border,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 6, 0, 0)
            });
            footerBody.Rows.Add(finePrintRow);
        }

        document.Blocks.Add(footer);
    }
}
