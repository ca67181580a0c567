/*
 * Builds WPF FlowDocument receipts for the main point-of-sale window and supplies shared pieces
 * for them: business name, location header lines, customer comments, inspection and recommendation
 * lists, fine print and a social-link QR code. Every piece is an extension method on MainWindow
 * that reads its print state. The notes, inspection and recommendation getters check the
 * historical visit context first, then the current screen name, then a selected reprint order, and
 * finally fall back to the paid-order fields. NewThermalReceiptDocument adds blocks in a fixed
 * top-to-bottom order, and the title text decides parts of the output: "quote" suppresses the QR
 * code and fine print, while "receipt" forces fine print and a "Paid" status hint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace MelreVo;

/// <summary>
/// Stateless extension methods that read MainWindow fields and append blocks or inlines to a
/// caller-supplied FlowDocument or Paragraph.
/// </summary>
internal static class ReceiptDocumentsController
{
    /// <summary>
    /// Assembles a single-column narrow receipt by appending blocks strictly in reading order, so
    /// moving a call moves that section on paper. Totals, payment text and order number come from
    /// PrintingController. Historical detail and order values take precedence over live or reprint
    /// values where both exist.
    /// </summary>
    internal static FlowDocument NewThermalReceiptDocument(this MainWindow __mainWindow, string title, string paperFormat = "Thermal 80 mm")
    {
        var isHistorical = __mainWindow.IsHistoricalInvoicePrint;
        var historicalDetail = __mainWindow.historicalVisitPrintContext?.Detail;
        var historicalOrder = __mainWindow.historicalVisitPrintContext?.Order;
        var lines = PrintingController.CurrentPrintLines(__mainWindow);
        var identity = PrintingController.CurrentPrintIdentity(__mainWindow);
        // Only the width of the paper size is applied; the page height is left unset so the
        // content sets the length of the receipt.
        var actualSize = PrintLayoutProfile.PageSizeDips(paperFormat);
        var document = new FlowDocument
        {
            PagePadding = new Thickness(8),
            PageWidth = actualSize.Width,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 10,
            ColumnWidth = double.PositiveInfinity,
            TextAlignment = TextAlignment.Left
        };
        document.Blocks.Add(new Paragraph(new Run(__mainWindow.PrintBusinessName().ToUpperInvariant()))
        {
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 2)
        });
        var thermalContactParagraph = new Paragraph { FontSize = 10, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
        __mainWindow.AppendPrintLocationLines(thermalContactParagraph, Brushes.Black, false, false, 10, 9);
        document.Blocks.Add(thermalContactParagraph);
        ReceiptDocumentElements.AddReceiptRule(document);
        ReceiptDocumentElements.AddReceiptLine(document, "Receipt", title);
        ReceiptDocumentElements.AddReceiptLine(document, "Order", PrintingController.CurrentPrintOrderNumber(__mainWindow));
        // The date falls through each source until one is non-blank. The history-screen date
        // counts only for historical prints, and the current local time in month/day/year 12-hour
        // form is used when all sources are blank.
        ReceiptDocumentElements.AddReceiptLine(document, "Date", FirstNonBlank(historicalDetail?.ClosedAt, isHistorical ? __mainWindow.vehicleOrderHistoryClosedAt : "", historicalOrder?.Date, __mainWindow.selectedReprintOrder?.Date, DateTime.Now.ToString("MM/dd/yyyy h:mm tt")));
        ReceiptDocumentElements.AddReceiptLine(document, "Station", __mainWindow.settings.StationName);
        var staff = PrintingController.CurrentPrintStaff(__mainWindow);
        var cashierName = staff.CashierName;
        var pitName = staff.PitName;
        ReceiptDocumentElements.AddReceiptLine(document, "Cashier", FirstNonBlank(cashierName, "Not recorded"));
        ReceiptDocumentElements.AddReceiptLine(document, "Pit", FirstNonBlank(pitName, "Not recorded"));
        // The vehicle block prints only when the vehicle id is positive or a vehicle name exists.
        // The Customer line is printed in both branches, so it always appears, after the vehicle
        // lines when they are present.
        if (identity.VehicleId is > 0 || !string.IsNullOrWhiteSpace(identity.VehicleName))
        {
            ReceiptDocumentElements.AddReceiptLine(document, "Vehicle", FirstNonBlank(identity.VehicleName, "Vehicle"));
            ReceiptDocumentElements.AddReceiptLine(document, "Plate/VIN", ProductNavigationPolicy.CompactJoin(InvoiceIdentityPresentation.Plate(identity.PlateState, identity.Plate), identity.Vin));
            // The presentation helper decides whether an identifier is worth printing, but the raw
            // label and value are what get written.
            if (!string.IsNullOrWhiteSpace(InvoiceIdentityPresentation.VehicleIdentifier(identity.VehicleIdentifierLabel, identity.VehicleIdentifierValue)))
            {
                ReceiptDocumentElements.AddReceiptLine(document, identity.VehicleIdentifierLabel, identity.VehicleIdentifierValue);
            }
            if (identity.Odometer.HasValue)
            {
                ReceiptDocumentElements.AddReceiptLine(document, "Odometer", identity.Odometer.Value.ToString());
            }
            ReceiptDocumentElements.AddReceiptLine(document, "Customer", identity.IsWalkIn ? "Walk-in customer" : FirstNonBlank(identity.CustomerName, "Customer not provided"));
        }
        else
        {
            ReceiptDocumentElements.AddReceiptLine(document, "Customer", identity.IsWalkIn ? "Walk-in customer" : FirstNonBlank(identity.CustomerName, "Customer not provided"));
        }
        ReceiptDocumentElements.AddThermalInspectionChecklist(document, __mainWindow.CurrentInspectionResults());
        ReceiptDocumentElements.AddThermalRecommendations(document, __mainWindow.CurrentRecommendationResults());
        var comments = __mainWindow.CurrentReceiptNotes();
        if (!string.IsNullOrWhiteSpace(comments))
        {
            ReceiptDocumentElements.AddReceiptRule(document);
            document.Blocks.Add(new Paragraph(new Run("CUSTOMER COMMENTS"))
            {
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 4, 0, 2)
            });
            // Comments are pre-wrapped at 34, the same width used for item names and pricing
            // details, so the monospaced text breaks at consistent points.
            document.Blocks.Add(new Paragraph(new Run(ReceiptDocumentElements.WrapReceiptText(comments, 34)))
            {
                FontSize = 9,
                Margin = new Thickness(0, 0, 0, 4)
            });
        }
        ReceiptDocumentElements.AddReceiptRule(document);
        document.Blocks.Add(new Paragraph(new Run("ITEMS"))
        {
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 4, 0, 4)
        });
        // Each item adds a bold name, an optional pricing line, a line total and a small spacer,
        // in that order.
        foreach (var line in lines)
        {
            document.Blocks.Add(new Paragraph(new Run(ReceiptDocumentElements.WrapReceiptText(line.ReceiptDisplayName, 34)))
            {
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 2, 0, 0)
            });
            // Shop service fee lines skip the pricing line and show only their name and total.
            if (!line.IsShopServiceFee)
            {
                // When no pricing detail is supplied, quantity times unit price is used. For
                // example, quantity 2.50 and unit price 12 give "2.5 x $12.00" under a US culture,
                // because "0.##" drops trailing zeros.
                var pricingDetail = string.IsNullOrWhiteSpace(line.ReceiptPricingDetail)
                    ? $"{line.Quantity:0.##} x {line.UnitPrice:C}"
                    : line.ReceiptPricingDetail;
                document.Blocks.Add(new Paragraph(new Run(ReceiptDocumentElements.WrapReceiptText(pricingDetail, 34)))
                {
                    FontSize = 9,
                    Margin = new Thickness(0, 0, 0, 0)
                });
            }
            ReceiptDocumentElements.AddReceiptLine(document, "Line total", line.LineTotal.ToString("C"), true);
            // An empty 2-point paragraph acts as a thin gap between items.
            document.Blocks.Add(new Paragraph { FontSize = 2, Margin = new Thickness(0, 0, 0, 2) });
        }
        ReceiptDocumentElements.AddReceiptRule(document);
        ReceiptDocumentElements.AddReceiptLine(document, "Subtotal", PrintingController.CurrentPrintSubtotalText(__mainWindow));
        // The discount line appears only for a positive amount; zero or negative discounts are
        // hidden.
        if (PrintingController.CurrentPrintDiscountAmount(__mainWindow) > 0)
        {
            ReceiptDocumentElements.AddReceiptLine(document, PrintingController.CurrentPrintDiscountLabel(__mainWindow), PrintingController.CurrentPrintDiscountText(__mainWindow));
        }
        ReceiptDocumentElements.AddReceiptLine(document, "Tax", PrintingController.CurrentPrintTaxAmount(__mainWindow).ToString("C"));
        ReceiptDocumentElements.AddReceiptLine(document, "TOTAL", PrintingController.CurrentPrintTotalText(__mainWindow), true);
        // A surcharge adds two lines after TOTAL: the surcharge amount and the larger total after
        // the surcharge.
        var surcharge = PrintingController.CurrentPrintSurcharge(__mainWindow);
        if (surcharge.HasSurcharge)
        {
            ReceiptDocumentElements.AddReceiptLine(document, surcharge.Label, surcharge.Amount.ToString("C"));
            ReceiptDocumentElements.AddReceiptLine(document, "TOTAL AFTER SURCHARGE", surcharge.TotalAfterSurcharge.ToString("C"), true);
        }
        ReceiptDocumentElements.AddReceiptRule(document);
        ReceiptDocumentElements.AddReceiptLine(document, "Payment", PrintingController.CurrentPrintPaymentMethod(__mainWindow));
        // Tendered and change print only for a live payment with a positive tendered amount, so
        // reprints and historical prints never show them.
        if (PrintingController.IsLivePaymentPrint(__mainWindow) && __mainWindow.lastTendered > 0)
        {
            ReceiptDocumentElements.AddReceiptLine(document, "Tendered", __mainWindow.lastTendered.ToString("C"));
            ReceiptDocumentElements.AddReceiptLine(document, "Change", __mainWindow.lastChange.ToString("C"));
        }
        var paymentRef = PrintingController.CurrentPrintPaymentReference(__mainWindow);
        // Payments come from the historical detail when printing history, else from the reprint
        // selection when a reprint order is chosen, else from the last payment result.
        var cardDetails = MainWindow.ReceiptCardPaymentDetails(
            isHistorical ? historicalDetail?.Payments : (__mainWindow.selectedReprintOrder is not null ? __mainWindow.selectedReprintPayments : __mainWindow.lastPaymentResult?.Payments));

        if (cardDetails.Count > 0)
        {
            foreach (var cardDetail in cardDetails)
            {
                // Each card detail is split at its first space into a label and a value, so "Debit
                // x42" prints label "Debit" and value "x42". Text with no space, or with a leading
                // space, prints under "Card" in full.
                var labelEnd = cardDetail.IndexOf(' ');
                ReceiptDocumentElements.AddReceiptLine(
                    document,
                    labelEnd > 0 ? cardDetail[..labelEnd] : "Card",
                    labelEnd > 0 ? cardDetail[(labelEnd + 1)..] : cardDetail);
            }
        }
        else if (!string.IsNullOrWhiteSpace(paymentRef))
        {
            ReceiptDocumentElements.AddReceiptLine(document, "Auth", paymentRef);
        }

        if (PrintingController.IsLivePaymentPrint(__mainWindow))
        {
            if (!string.IsNullOrWhiteSpace(__mainWindow.lastPaymentResult?.TerminalName))
            {
                ReceiptDocumentElements.AddReceiptLine(document, "Terminal", ProductNavigationPolicy.CompactJoin(__mainWindow.lastPaymentResult.TerminalName, __mainWindow.lastPaymentResult.TerminalStatus));
            }
        }
        // "Paid" is passed for titles containing "receipt" in any case, and "Open" for all other
        // titles.
        ReceiptDocumentElements.AddReceiptLine(document, "Status", PrintingController.CurrentPrintPaymentStatus(__mainWindow, title.Contains("receipt", StringComparison.OrdinalIgnoreCase) ? "Paid" : "Open"));
        ReceiptDocumentElements.AddThermalCustomerSignature(document, "I acknowledge receipt of the services, products, and payment details shown above.");
        ReceiptDocumentElements.AddReceiptRule(document);
        document.Blocks.Add(new Paragraph(new Run("Thank you for choosing " + __mainWindow.PrintBusinessName() + "."))
        {
            TextAlignment = TextAlignment.Center,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 6, 0, 0)
        });
        // The QR block comes before the fine print, which always ends the receipt when it is
        // present.
        if (__mainWindow.ShouldPrintReceiptSocialQr(title))
        {
            __mainWindow.AddReceiptSocialQr(document, thermal: true, border: Brushes.Black, foreground: Brushes.Black);
        }
        if (__mainWindow.ShouldPrintReceiptFinePrint(title))
        {
            __mainWindow.AddThermalReceiptFinePrint(document);
        }
        return document;
    }

    /// <summary>
    /// Takes the business name from the current business, then the configured store name, then
    /// "Business", and uppercases it. The thermal header uppercases it again with the invariant
    /// culture.
    /// </summary>
    internal static string PrintBusinessName(this MainWindow __mainWindow) => OrderInputPolicy.Uppercase(FirstNonBlank(__mainWindow.currentBusinessName, __mainWindow.settings.StoreName, "Business"));

    /// <summary>
    /// Returns between zero and five trimmed header lines: location name, two address lines, the
    /// city/state/postal line, and the phone number.
    /// </summary>
    internal static IReadOnlyList<string> PrintLocationContactLines(this MainWindow __mainWindow)
    {
        var historicalDetail = __mainWindow.historicalVisitPrintContext?.Detail;
        // The historical location is used only for a historical print where either historical
        // source has a name. Otherwise the current location is used, even for historical prints,
        // and the two sources are never mixed field by field.
        var useHistoricalLocation = __mainWindow.IsHistoricalInvoicePrint
            && !string.IsNullOrWhiteSpace(FirstNonBlank(historicalDetail?.LocationName, __mainWindow.vehicleOrderHistoryLocationName));
        var locationName = useHistoricalLocation
            ? FirstNonBlank(historicalDetail?.LocationName, __mainWindow.vehicleOrderHistoryLocationName)
            : FirstNonBlank(__mainWindow.currentLocationName, __mainWindow.settings.StoreName, "Current location");
        // Historical fields prefer the visit detail over the history-screen fields and are trimmed
        // by FirstNonBlank. Current-location fields are taken as stored and trimmed below.
        var address1 = useHistoricalLocation ? FirstNonBlank(historicalDetail?.LocationAddressLine1, __mainWindow.vehicleOrderHistoryLocationAddressLine1) : __mainWindow.currentLocationAddressLine1;
        var address2 = useHistoricalLocation ? FirstNonBlank(historicalDetail?.LocationAddressLine2, __mainWindow.vehicleOrderHistoryLocationAddressLine2) : __mainWindow.currentLocationAddressLine2;
        var city = useHistoricalLocation ? FirstNonBlank(historicalDetail?.LocationCity, __mainWindow.vehicleOrderHistoryLocationCity) : __mainWindow.currentLocationCity;
        var state = useHistoricalLocation ? FirstNonBlank(historicalDetail?.LocationState, __mainWindow.vehicleOrderHistoryLocationState) : __mainWindow.currentLocationState;
        var postal = useHistoricalLocation ? FirstNonBlank(historicalDetail?.LocationPostalCode, __mainWindow.vehicleOrderHistoryLocationPostalCode) : __mainWindow.currentLocationPostalCode;
        var phone = useHistoricalLocation ? FirstNonBlank(historicalDetail?.LocationPhone, __mainWindow.vehicleOrderHistoryLocationPhone) : __mainWindow.currentLocationPhone;
        // Blank parts are dropped before joining. For example, city "Springfield", no state and
        // postal "12345" give "Springfield 12345", while both city and state give "Springfield, ST
        // 12345".
        var cityLine = string.Join(", ", new[] { city.Trim(), state.Trim() }.Where(value => !string.IsNullOrWhiteSpace(value)));
        var cityPostalLine = string.Join(" ", new[] { cityLine, postal.Trim() }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // Blank entries are filtered out, so a missing address line leaves no empty row, and a
        // phone number gets the prefix "Phone ".
        return new[]
        {
            locationName.Trim(),
            address1.Trim(),
            address2.Trim(),
            cityPostalLine,
            string.IsNullOrWhiteSpace(phone) ? "" : "Phone " + phone.Trim()
        }.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
    }

    /// <summary>
    /// Appends the location lines to an existing paragraph, separated by LineBreaks. When the
    /// header style shows the location, the first line is larger and semibold. A "Prepared at"
    /// station line can be added last.
    /// </summary>
    internal static void AppendPrintLocationLines(
        this MainWindow __mainWindow,
        Paragraph paragraph,
        Brush foreground,
        bool startWithBreak,
        bool includeStation,
        double locationFontSize,
        double detailFontSize)
    {
        // When the header style hides the location, the list is filtered through the header
        // policy, and no line gets the larger first-line styling.
        var showLocation = ReceiptHeaderPolicy.ShowLocation(__mainWindow.receiptHeaderStyle);
        var contactLines = __mainWindow.PrintLocationContactLines();
        if (!showLocation)
        {
            contactLines = ReceiptHeaderPolicy.VisibleContactLines(
                contactLines,
                __mainWindow.receiptHeaderStyle);
        }

        for (var index = 0; index < contactLines.Count; index++)
        {
            // Breaks go between lines. A leading break is added only when startWithBreak is set,
            // so the text can follow inlines that the paragraph already has.
            if (startWithBreak || index > 0)
            {
                paragraph.Inlines.Add(new LineBreak());
            }

            paragraph.Inlines.Add(new Run(contactLines[index])
            {
                FontSize = index == 0 && showLocation ? locationFontSize : detailFontSize,
                FontWeight = index == 0 && showLocation ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = foreground
            });
        }

        if (includeStation && ReceiptHeaderPolicy.ShowStation(__mainWindow.receiptHeaderStyle))
        {
            // The station line gets a preceding break whenever anything came before it, either
            // contact lines or a requested leading break.
            if (startWithBreak || contactLines.Count > 0)
            {
                paragraph.Inlines.Add(new LineBreak());
            }

            // When no station name is configured, the machine name is used.
            paragraph.Inlines.Add(new Run("Prepared at " + FirstNonBlank(__mainWindow.settings.StationName, Environment.MachineName))
            {
                FontSize = detailFontSize,
                Foreground = foreground
            });
        }
    }

    /// <summary>
    /// Turns null into empty, converts CRLF and lone CR to LF, trims, and caps the text at 600
    /// characters. For example, a 650-character text keeps its first 600 characters, minus any
    /// trailing whitespace.
    /// </summary>
    internal static string NormalizeReceiptFinePrint(string value)
    {
        var normalized = (value ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();
        return normalized.Length <= 600 ? normalized : normalized[..600].TrimEnd();
    }

    /// <summary>
    /// Accepts only absolute http or https URLs of at most 700 characters after trimming, and
    /// returns the normalized AbsoluteUri form. Text without a scheme, or with any other scheme,
    /// yields an empty string.
    /// </summary>
    internal static string NormalizeReceiptSocialUrl(string value)
    {
        var normalized = (value ?? "").Trim();
        return normalized.Length <= 700 && Uri.TryCreate(normalized, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? uri.AbsoluteUri
            : "";
    }

    /// <summary>
    /// Returns null when no usable URL is configured or when generation fails, so callers can
    /// simply skip the QR block.
    /// </summary>
    internal static BitmapSource? CreateReceiptSocialQrSource(this MainWindow __mainWindow)
    {
        var normalizedUrl = NormalizeReceiptSocialUrl(__mainWindow.receiptSocialUrl);
        if (normalizedUrl == "")
        {
            return null;
        }

        try
        {
            using var qrGenerator = new QRCodeGenerator();
            // Error correction level M keeps the code readable if part of the printed image is
            // damaged.
            using var qrData = qrGenerator.CreateQrCode(normalizedUrl, QRCodeGenerator.ECCLevel.M);
            using var qrCode = new PngByteQRCode(qrData);
            // Ten pixels per module with a quiet zone gives a crisp source image that is later
            // scaled down to a fixed size.
            var pngBytes = qrCode.GetGraphic(pixelsPerModule: 10, drawQuietZones: true);
            using var stream = new MemoryStream(pngBytes, writable: false);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the image during EndInit, so the memory stream can be disposed when
            // the method returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex)
        {
            // Any QRCoder or imaging failure is logged and swallowed, so the receipt still prints
            // without the code.
            FileLogger.Error("Unable to generate the configured receipt social QR code.", ex);
            return null;
        }
    }

    /// <summary>
    /// Adds a centered QR image with a caption above a top border rule. Thermal output uses a
    /// smaller size, a monospaced font and tighter spacing than full-page output.
    /// </summary>
    internal static void AddReceiptSocialQr(
        this MainWindow __mainWindow,
        FlowDocument document,
        bool thermal,
        Brush border,
        Brush foreground)
    {
        var source = __mainWindow.CreateReceiptSocialQrSource();
        if (source is null)
        {
            return;
        }

        // The sizes are device-independent pixels: 112 for thermal paper and 124 for full page.
        var qrSize = thermal ? 112d : 124d;
        var image = new Image
        {
            Source = source,
            Width = qrSize,
            Height = qrSize,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            SnapsToDevicePixels = true
        };
        // Nearest-neighbor scaling keeps the module edges hard instead of blurred, which helps
        // scanners.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);

        var caption = new TextBlock
        {
            Text = "SCAN TO CONNECT WITH US",
            FontFamily = thermal ? new FontFamily("Consolas") : new FontFamily("Segoe UI"),
            FontSize = thermal ? 8 : 9,
            FontWeight = FontWeights.Bold,
            Foreground = foreground,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        };

        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, thermal ? 5 : 8, 0, thermal ? 3 : 7)
        };
        panel.Children.Add(image);
        panel.Children.Add(caption);

        // A BlockUIContainer is needed to place the image and caption, which are UI elements, into
        // the FlowDocument.
        document.Blocks.Add(new BlockUIContainer(panel)
        {
            BorderBrush = border,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, thermal ? 5 : 8, 0, 0),
            Margin = new Thickness(0, 5, 0, 4),
            TextAlignment = TextAlignment.Center
        });
    }

    /// <summary>
    /// Quote is checked first, so a title such as "Quote receipt" gets no fine print. Any title
    /// with "receipt" gets it. Other titles get it only when they contain "invoice" and the order
    /// status, trimmed and lowercased, is closed, paid, complete or completed, so "Invoice" with
    /// status "Paid " prints it and with "open" does not.
    /// </summary>
    internal static bool ShouldPrintReceiptFinePrint(this MainWindow __mainWindow, string title)
    {
        if (title.Contains("quote", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (title.Contains("receipt", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var orderStatus = FirstNonBlank(__mainWindow.historicalVisitPrintContext?.Order.Status, __mainWindow.selectedReprintOrder?.Status).Trim().ToLowerInvariant();
        return title.Contains("invoice", StringComparison.OrdinalIgnoreCase)
            && (orderStatus is "closed" or "paid" or "complete" or "completed");
    }

    /// <summary>
    /// The URL is normalized here and again in CreateReceiptSocialQrSource, so an invalid URL hides
    /// the QR block in both checks.
    /// </summary>
    internal static bool ShouldPrintReceiptSocialQr(this MainWindow __mainWindow, string title) =>
        !title.Contains("quote", StringComparison.OrdinalIgnoreCase) && NormalizeReceiptSocialUrl(__mainWindow.receiptSocialUrl) != "";

    /// <summary>
    /// Full-page variant: 8-point text under a top border in the caller's colors. Blank fine print
    /// adds nothing.
    /// </summary>
    internal static void AddFullPageReceiptFinePrint(this MainWindow __mainWindow, FlowDocument document, Brush border, Brush foreground)
    {
        var finePrint = NormalizeReceiptFinePrint(__mainWindow.receiptFinePrint);
        if (string.IsNullOrWhiteSpace(finePrint))
        {
            return;
        }

        document.Blocks.Add(new Paragraph(new Run(finePrint))
        {
            FontSize = 8,
            FontWeight = FontWeights.Normal,
            Foreground = foreground,
            TextAlignment = TextAlignment.Left,
            BorderBrush = border,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 8, 0, 0),
            Margin = new Thickness(0, 3, 0, 8)
        });
    }

    /// <summary>
    /// Thermal variant: a receipt rule followed by 7-point text, and nothing at all when the fine
    /// print is blank.
    /// </summary>
    internal static void AddThermalReceiptFinePrint(this MainWindow __mainWindow, FlowDocument document)
    {
        var finePrint = NormalizeReceiptFinePrint(__mainWindow.receiptFinePrint);
        if (string.IsNullOrWhiteSpace(finePrint))
        {
            return;
        }

        ReceiptDocumentElements.AddReceiptRule(document);
        document.Blocks.Add(new Paragraph(new Run(finePrint))
        {
            FontSize = 7,
            FontWeight = FontWeights.Normal,
            TextAlignment = TextAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0)
        });
    }

    /// <summary>
    /// Notes come from the first source that applies: historical context, the payment-complete
    /// screen, the order-history detail screen, a reprint order, and finally the paid-order notes.
    /// </summary>
    internal static string CurrentReceiptNotes(this MainWindow __mainWindow)
    {
        var historicalContext = __mainWindow.historicalVisitPrintContext;
        if (historicalContext is not null)
        {
            return historicalContext.Detail.ReceiptNotes.Trim();
        }

        if (__mainWindow.currentScreen == "payment-complete")
        {
            return __mainWindow.PaidReceiptNotesText.Trim();
        }

        if (__mainWindow.currentScreen == "customer-order-history-detail")
        {
            return __mainWindow.vehicleOrderHistoryReceiptNotes.Trim();
        }

        if (__mainWindow.selectedReprintOrder is not null)
        {
            return __mainWindow.selectedReprintOrder.ReceiptNotes.Trim();
        }

        return __mainWindow.PaidReceiptNotesText.Trim();
    }

    /// <summary>
    /// Uses the same source order as the notes. On the payment-complete screen, rows without a
    /// result code are dropped, and an empty list is returned when nothing applies.
    /// </summary>
    internal static IReadOnlyList<OrderInspectionResult> CurrentInspectionResults(this MainWindow __mainWindow)
    {
        var historicalContext = __mainWindow.historicalVisitPrintContext;
        if (historicalContext is not null)
        {
            return historicalContext.Detail.InspectionResults ?? Array.Empty<OrderInspectionResult>();
        }

        if (__mainWindow.currentScreen == "payment-complete")
        {
            return __mainWindow.PaidInspectionRows
                .Where(result => !string.IsNullOrWhiteSpace(result.ResultCode))
                .ToArray();
        }

        if (__mainWindow.currentScreen == "customer-order-history-detail")
        {
            return __mainWindow.vehicleOrderHistoryInspectionResults;
        }

        if (__mainWindow.selectedReprintOrder is not null)
        {
            return __mainWindow.selectedOrderInspectionResults;
        }

        return Array.Empty<OrderInspectionResult>();
    }

    /// <summary>
    /// On payment-complete and for reprints, an already loaded recommendation list wins when it is
    /// non-empty. Otherwise the selected paid rows, or the reprint order's own list, are used. The
    /// final fallback maps the selected paid rows to key and label results.
    /// </summary>
    internal static IReadOnlyList<OrderRecommendationResult> CurrentRecommendationResults(this MainWindow __mainWindow)
    {
        var historicalContext = __mainWindow.historicalVisitPrintContext;
        if (historicalContext is not null)
        {
            return historicalContext.Detail.Recommendations ?? Array.Empty<OrderRecommendationResult>();
        }

        if (__mainWindow.currentScreen == "payment-complete")
        {
            return __mainWindow.selectedOrderRecommendations.Count > 0
                ? __mainWindow.selectedOrderRecommendations
                : __mainWindow.PaidRecommendationRows
                    .Where(result => result.IsSelected)
                    .Select(result => new OrderRecommendationResult(result.ItemKey, result.ItemLabel))
                    .ToArray();
        }

        if (__mainWindow.currentScreen == "customer-order-history-detail")
        {
            return __mainWindow.vehicleOrderHistoryRecommendations;
        }

        if (__mainWindow.selectedReprintOrder is { } selectedOrder)
        {
            return __mainWindow.selectedOrderRecommendations.Count > 0
                ? __mainWindow.selectedOrderRecommendations
                : selectedOrder.Recommendations ?? Array.Empty<OrderRecommendationResult>();
        }

        return __mainWindow.PaidRecommendationRows
            .Where(result => result.IsSelected)
            .Select(result => new OrderRecommendationResult(result.ItemKey, result.ItemLabel))
            .ToArray();
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, so (null, "  ", " Main ")
    /// gives "Main". When every value is blank, or no values are passed, it returns an empty
    /// string.
    /// </summary>
    internal static string FirstNonBlank(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return "";
    }
}
