/*
 * Drives the printer, sticker and scanner settings screens of the main window. Each extension
 * method rebuilds the window's immutable settings record with a with-expression, saves it through
 * AppSettingsLoader, sets a status message and then shows a return screen. Sticker template edits
 * pass through the replace and wrap helpers into NotifyStickerPreviewChanged, which raises the
 * preview bindings and re-renders the preview with the same document builder that test prints use.
 * Saving a sticker profile first stores this PC's alignment locally and may then publish the
 * shared design to the store server; the server's reply is applied back over the local settings,
 * keeping the local offsets. Document paper size is read from the Windows print queue only when a
 * format is set to Automatic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
namespace MelreVo;

internal static partial class PrinterSettingsController
{
    /// <summary>
    /// Prints a sample document for one printer role so the operator can check the queue and the
    /// paper.
    /// </summary>
    internal static void PrintPrinterTest(this MainWindow __mainWindow, string kind)
    {
        // Any kind other than receipt or report becomes an invoice test, so an unknown or
        // misspelled kind still prints an invoice sample.
        var normalized = kind switch
        {
            "receipt" => "receipt",
            "report" => "report",
            _ => "invoice"
        };
        // Report tests are fixed to A4. Receipt and invoice tests resolve their paper through
        // ResolveDocumentPaperFormat, which may query the live print queue when the format is
        // Automatic.
        var paperFormat = normalized == "report" ? "A4" : ResolveDocumentPaperFormat(__mainWindow, normalized);
        // The location falls back from the current location name to the store name and then to a
        // fixed label. The station falls back to the Windows machine name, so the sample always
        // carries some identifying text.
        var document = PrinterTestDocuments.Create(normalized, ReceiptDocumentsController.PrintBusinessName(__mainWindow), MainWindow.FirstNonBlank(__mainWindow.currentLocationName, __mainWindow.settings.StoreName, "Current location"), MainWindow.FirstNonBlank(__mainWindow.settings.StationName, Environment.MachineName), paperFormat, DateTime.Now);
        var title = normalized switch { "receipt" => "PitPro POS Receipt Printer Test", "report" => "PitPro POS EOD Printer Test", _ => "PitPro POS Invoice Printer Test" };
        // The normalized kind and the resolved paper format are passed along, so the job goes to
        // the printer assigned to that role.
        PrintingController.PrintDocument(__mainWindow, document, title, normalized, paperFormat, null);
    }
    /// <summary>
    /// Rebuilds the scanner setup screen as two columns of cards: one opens Windows Bluetooth
    /// pairing and four choose a connection mode.
    /// </summary>
    internal static void ShowElmSettings(this MainWindow __mainWindow)
    {
        __mainWindow.currentScreen = "settings-elm"; __mainWindow.HeaderEyebrow = "Devices"; __mainWindow.HeaderTitle = "ELM Scanner"; __mainWindow.ScreenTitle = "OBD2 scanner setup"; __mainWindow.ScreenSubtitle = "Pair the device in Windows, then choose how this station should connect."; __mainWindow.showInput = false; __mainWindow.showInvoice = false; __mainWindow.CardColumns = 2;
        // Cards is cleared first, so opening the screen again replaces the list instead of
        // appending a second copy.
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow,"elm-windows-bluetooth","Open Bluetooth Pairing","Pair an ELM327 Bluetooth scanner in Windows.","Pair",__mainWindow.blue,"\uE702"));
        // The four mode cards share the Id "elm-mode" and are told apart only by their
        // DeviceSelection payload. The Value strings match the cases in ApplyElmSelection, and the
        // empty Value on the last card turns the scanner off.
        __mainWindow.Cards.Add(new ActionCard { Id="elm-mode", Title="Bluetooth ELM327", Subtitle="Use a paired Bluetooth scanner.", Meta="Recommended", Icon="\uE702", Accent=__mainWindow.green, Payload=new DeviceSelection("elm","Bluetooth") });
        __mainWindow.Cards.Add(new ActionCard { Id="elm-mode", Title="Wi-Fi ELM327", Subtitle="Use an ELM Wi-Fi adapter on its local IP.", Meta="Wi-Fi", Icon="\uE968", Accent=__mainWindow.orange, Payload=new DeviceSelection("elm","Wi-Fi") });
        __mainWindow.Cards.Add(new ActionCard { Id="elm-mode", Title="USB / COM ELM327", Subtitle="Use a USB serial COM scanner.", Meta="COM", Icon="\uE950", Accent=__mainWindow.purple, Payload=new DeviceSelection("elm","USB/COM") });
        __mainWindow.Cards.Add(new ActionCard { Id="elm-mode", Title="Not Configured", Subtitle="Do not use a scanner on this station yet.", Meta="Off", Icon="\uE711", Accent=__mainWindow.slate, Payload=new DeviceSelection("elm","") });
        ShellPresentationController.RefreshShell(__mainWindow, true);
    }
    /// <summary>
    /// Stores the printer chosen for one role and then returns to whichever screen opened the
    /// picker.
    /// </summary>
    internal static void ApplyPrinterSelection(this MainWindow __mainWindow, DeviceSelection selection)
    {
        // An unknown Kind updates the invoice printer, matching the default branch of
        // SelectedPrinterForKind, so the two stay consistent. A blank Value is stored as is and
        // means the Windows default queue.
        __mainWindow.settings = selection.Kind switch
        {
            "receipt" => __mainWindow.settings with { ReceiptPrinterName = selection.Value },
            "sticker" => __mainWindow.settings with { StickerPrinterName = selection.Value },
            "report" => __mainWindow.settings with { ReportPrinterName = selection.Value },
            "drawer" => __mainWindow.settings with { CashDrawerPrinterName = selection.Value },
            _ => __mainWindow.settings with { InvoicePrinterName = selection.Value }
        };
        // The save happens before any navigation, so the screen shown next reads the updated
        // assignment.
        AppSettingsLoader.Save(__mainWindow.settings);
        var title = MainWindow.PrinterKindTitle(selection.Kind);
        // Example: Kind "receipt" with Value "" reports that the receipt printer is set to the
        // Windows default; with a queue name, that name is shown instead.
        __mainWindow.FooterRight = string.IsNullOrWhiteSpace(selection.Value) ? $"{title} set to Windows default" : $"{title} set to {selection.Value}";
        // The return-screen checks run in order and each one returns, so exactly one screen is
        // shown. Any other value, including empty, falls through to the main settings screen.
        if (__mainWindow.printerSelectionReturnScreen == "first-setup-printers")
        {
            FirstDeviceSetupController.ShowFirstSetupPrinters(__mainWindow);
            return;
        }
        if (__mainWindow.printerSelectionReturnScreen == "first-setup-sticker")
        {
            FirstDeviceSetupController.ShowFirstSetupStickerCalibration(__mainWindow);
            return;
        }
        if (__mainWindow.printerSelectionReturnScreen == "settings-printer-assignments")
        {
            SettingsWorkspaceController.ShowPrinterAssignments(__mainWindow);
            return;
        }
        SettingsWorkspaceController.ShowSettings(__mainWindow);
    }

    /// <summary>
    /// Inserts a template variable at the caret or over the selected text and leaves the caret just
    /// after it. A null or blank parameter does nothing.
    /// </summary>
    internal static void InsertStickerVariable(this MainWindow __mainWindow, object? parameter)
    {
        var variable = parameter?.ToString();
        if (string.IsNullOrWhiteSpace(variable))
            return;
        ReplaceStickerTemplateSelection(__mainWindow, variable, selectInserted: false);
    }

    /// <summary>
    /// Wraps the selection in bold tags. With nothing selected, it inserts an empty tag pair with
    /// the caret between the tags.
    /// </summary>
    internal static void ApplyStickerSelectionBold(this MainWindow __mainWindow)
    {
        WrapStickerTemplateSelection(__mainWindow, "[b]", "[/b]");
    }

    /// <summary>
    /// Wraps the selection in a size tag taken from the section font size box.
    /// </summary>
    internal static void ApplyStickerSelectionSize(this MainWindow __mainWindow)
    {
        // Text that does not parse is refused with a message. A number that parses but lies
        // outside 5 to 24 is clamped instead of rejected.
        if (!TryParseProfileNumber(__mainWindow.StickerSectionFontSizeText, out var size))
        {
            __mainWindow.PrintProfileMessage = "Enter a section font size between 5 and 24 pt.";
            return;
        }
        // Example: "30" becomes 24 and "4" becomes 5. The clamped value is written back to the
        // box, so the field shows the size that is actually used in the tag.
        size = Math.Clamp(size, 5, 24);
        __mainWindow.StickerSectionFontSizeText = FormatProfileNumber(size);
        WrapStickerTemplateSelection(
            __mainWindow,
            "[size=" + FormatProfileNumber(size) + "]",
            "[/size]");
    }

    /// <summary>
    /// Wraps the selection in a cut tag that carries a character limit. The limit must be a whole
    /// number from 1 to 2000, so decimals such as "10.5" fail int.TryParse and are refused.
    /// </summary>
    internal static void ApplyStickerSelectionCut(this MainWindow __mainWindow)
    {
        if (!int.TryParse(__mainWindow.StickerCutCharactersText, out var limit) || limit < 1 || limit > 2000)
        {
            __mainWindow.PrintProfileMessage = "Enter a character limit from 1 to 2000.";
            return;
        }
        // With no template box attached, the selection counts as empty and passes the bracket
        // check.
        var selectedText = __mainWindow.StickerContentTemplateBox?.SelectedText ?? "";
        // A selection that contains a square bracket is refused, so a cut tag is never wrapped
        // around other formatting tags.
        if (selectedText.Contains('[') || selectedText.Contains(']'))
        {
            __mainWindow.PrintProfileMessage = "Select plain text or a variable, not formatting tags, then apply the character limit.";
            return;
        }
        WrapStickerTemplateSelection(__mainWindow, $"[cut={limit}]", "[/cut]");
    }

    /// <summary>
    /// Replaces the selected template text with the given text and keeps the bound template
    /// property and the text box in step.
    /// </summary>
    internal static void ReplaceStickerTemplateSelection(this MainWindow __mainWindow, string text, bool selectInserted)
    {
        var box = __mainWindow.StickerContentTemplateBox;
        // With no box there is no selection to replace, so the text is appended to the bound
        // template.
        if (box is null)
        {
            __mainWindow.StickerContentTemplate += text;
            return;
        }
        // The box's own text is preferred over the bound property because the selection indexes
        // refer to the box's text.
        var current = box.Text ?? __mainWindow.StickerContentTemplate ?? "";
        // Both selection bounds are clamped to the current text, so a stale SelectionStart past
        // the end inserts at the end instead of throwing.
        var start = Math.Clamp(box.SelectionStart, 0, current.Length);
        var length = Math.Clamp(box.SelectionLength, 0, current.Length - start);

        // Example: for "AB CD" with start 3 and length 2, inserting "{{oil}}" gives "AB " +
        // "{{oil}}" + "" = "AB {{oil}}".
        var updated = current[..start] + text + current[(start + length)..];
        // Both the property and the box are assigned, so the binding and the visible text agree
        // before the selection is restored.
        __mainWindow.StickerContentTemplate = updated;
        box.Text = updated;
        box.Focus();
        // When selectInserted is true the new text stays highlighted; otherwise the caret sits
        // just after it with nothing selected.
        if (selectInserted)
        {
            box.SelectionStart = start;
            box.SelectionLength = text.Length;
        }
        else
        {
            box.SelectionStart = start + text.Length;
            box.SelectionLength = 0;
        }
        // Every edit ends by raising the preview bindings and re-rendering the sticker preview.
        NotifyStickerPreviewChanged(__mainWindow);
    }

    /// <summary>
    /// Surrounds the selected template text with a prefix and a suffix and keeps the same
    /// characters selected inside the new tags.
    /// </summary>
    internal static void WrapStickerTemplateSelection(this MainWindow __mainWindow, string prefix, string suffix)
    {
        var box = __mainWindow.StickerContentTemplateBox;
        if (box is null)
        {
            // With no box there is no selection, so an empty tag pair is appended to the end of
            // the template.
            __mainWindow.StickerContentTemplate = __mainWindow.StickerContentTemplate + prefix + suffix;
            return;
        }
        var current = box.Text ?? __mainWindow.StickerContentTemplate ?? "";
        var start = Math.Clamp(box.SelectionStart, 0, current.Length);
        var length = Math.Clamp(box.SelectionLength, 0, current.Length - start);
        // The selection bounds are clamped as in ReplaceStickerTemplateSelection, so the Substring
        // call stays inside the text.
        var selected = length > 0 ? current.Substring(start, length) : "";
        // Example: for "OIL 5W30" with "5W30" selected (start 4, length 4) and prefix "[b]", the
        // result is "OIL [b]5W30[/b]".
        var updated = current[..start] + prefix + selected + suffix +
                      current[(start + length)..];

        __mainWindow.StickerContentTemplate = updated;
        box.Text = updated;
        box.Focus();
        // Both branches place the caret just after the prefix and differ only in length. In the
        // example above, start becomes 4 + 3 = 7 with length 4, so "5W30" stays highlighted. With
        // an empty selection the caret lands between the tags.
        if (length > 0)
        {
            box.SelectionStart = start + prefix.Length;
            box.SelectionLength = length;
        }
        else
        {
            box.SelectionStart = start + prefix.Length;
            box.SelectionLength = 0;
        }
        NotifyStickerPreviewChanged(__mainWindow);
    }

    /// <summary>
    /// Saves from the enhanced designer: local alignment first, then the shared store design, and
    /// closes the designer only if both succeed.
    /// </summary>
    internal static async Task SaveEnhancedStickerDesignerAsync(this MainWindow __mainWindow)
    {
        // The preview is rendered again first, so the overflow flag reflects the current draft
        // fields and not an earlier state.
        RefreshEnhancedStickerPreviewContent(__mainWindow);
        // Overflowing content blocks the save unless the operator has turned on auto-fit.
        if (__mainWindow.stickerPreviewOverflow && !__mainWindow.StickerAllowAutoFit)
        {
            __mainWindow.PrintProfileMessage = "Sticker content exceeds the printable area. Adjust fonts, text or margins, or explicitly enable Fit whole sticker.";
            return;
        }
        // The local save already persists this PC's settings. If publishing then fails, those
        // settings stay saved, the designer stays open, and the publish error remains in
        // PrintProfileMessage.
        if (!TrySavePrintProfile(__mainWindow))
            return;
        if (!await SaveSharedStickerDesignAsync(__mainWindow))
            return;
        __mainWindow.FooterRight = "Store sticker design published. Printer alignment was saved on this PC.";
        CloseEnhancedStickerDesigner(__mainWindow);
    }

    /// <summary>
    /// Saves the profile overlay. Document mode saves only locally. Sticker mode must also publish
    /// the shared design.
    /// </summary>
    internal static async Task SavePrintProfileAsync(this MainWindow __mainWindow)
    {
        if (!TrySavePrintProfile(__mainWindow))
            return;
        // A failed publish returns with the overlay still open, although the local alignment was
        // already saved by TrySavePrintProfile.
        if (__mainWindow.printProfileMode == "sticker" &&
            !await SaveSharedStickerDesignAsync(__mainWindow))
            return;
        ClosePrintProfileOverlay(__mainWindow);
        // The footer text is chosen by mode after the overlay closes, then control returns to the
        // screen that opened the profile.
        __mainWindow.FooterRight = __mainWindow.printProfileMode == "sticker" ? "Store sticker design published. Printer alignment was saved on this PC." : "Receipt and invoice paper profiles saved on this PC.";
        ReturnFromPrintProfile(__mainWindow);
    }

    /// <summary>
    /// Saves the profile. In sticker mode it also prints an alignment test label and keeps the
    /// overlay open for another round.
    /// </summary>
    internal static async Task SaveAndTestPrintProfileAsync(this MainWindow __mainWindow)
    {
        if (!TrySavePrintProfile(__mainWindow)) return;
        if (__mainWindow.printProfileMode == "sticker")
        {
            var publishMessage = "";
            // Publishing is attempted only when the user is online, signed in and admin-like, so
            // any other user can still calibrate and test print. When publishing fails,
            // SaveSharedStickerDesignAsync has already put the reason in PrintProfileMessage, and
            // that text is carried into the message shown below.
            if (__mainWindow.api.IsAuthenticated && !__mainWindow.api.IsOfflineMode &&
                MainMenuQuickSaleController.IsAdminLikeUser(__mainWindow))
            {
                if (!await SaveSharedStickerDesignAsync(__mainWindow))
                    publishMessage = __mainWindow.PrintProfileMessage + " ";
            }
            else
            {
                // Without publishing rights, the message states that only the local alignment was
                // saved.
                publishMessage = "Printer alignment was saved on this PC; the shared store design was not published. ";
            }
            // The sample is printed from the values saved above. The overlay
            // stays open so the operator can adjust and print another test.
            var sampleDocument = StickerPrintingController.NewStickerDocument(
                __mainWindow, 3000, true);
            // The test label uses the media profile rebuilt from the saved settings, so it
            // reflects what TrySavePrintProfile stored and not any unsaved typing.
            PrintingController.PrintDocument(
                __mainWindow, sampleDocument,
                "PitPro POS Sticker Alignment Test", "sticker",
                null, CurrentStickerMediaProfile(__mainWindow));
            // FooterRight is not set in this branch, so whatever status text it already holds is
            // included in the message.
            __mainWindow.PrintProfileMessage = publishMessage +
                __mainWindow.FooterRight +
                " Adjust the measurements and print another test until the label is aligned.";
            NotifyStickerPreviewChanged(__mainWindow);
            return;
        }
        // Document mode has no test print here. The operator is told to print a real invoice or
        // receipt to check the paper.
        ClosePrintProfileOverlay(__mainWindow);
        __mainWindow.FooterRight = "Document profiles saved. Print an invoice or receipt to verify the selected paper.";
        ReturnFromPrintProfile(__mainWindow);
    }

    // Return to the workspace that initiated designer. First setup,
    // Settings and quick edits share the same validation path.
    internal static void ReturnFromPrintProfile(this MainWindow __mainWindow)
    {
        // Any return screen other than the two named here, including empty, falls back to the main
        // settings screen.
        if (__mainWindow.printProfileReturnScreen == "first-setup-sticker")
        {
            FirstDeviceSetupController.ShowFirstSetupStickerCalibration(__mainWindow);
            return;
        }

        if (__mainWindow.printProfileReturnScreen == "settings-printer-design")
        {
            SettingsWorkspaceController.ShowPrinterDesign(__mainWindow); return;
        }
        SettingsWorkspaceController.ShowSettings(__mainWindow);
    }


    // Persist one printer profile.
    internal static bool TrySavePrintProfile(this MainWindow __mainWindow)
    {
        // Document mode stores only the two paper formats, normalized through PrintLayoutProfile,
        // and always succeeds.
        if (__mainWindow.printProfileMode == "documents")
        {
            __mainWindow.settings = __mainWindow.settings with
            {
                InvoicePaperFormat = PrintLayoutProfile.NormalizePaperFormat(__mainWindow.InvoicePaperFormatText),
                ReceiptPaperFormat = PrintLayoutProfile.NormalizePaperFormat(__mainWindow.ReceiptPaperFormatText)
            };
            AppSettingsLoader.Save(__mainWindow.settings);
            return true;
        }

        // All ten sticker fields must parse as invariant-culture numbers. A comma decimal such as
        // "2,5" fails, and the chain stops at the first bad field, so nothing is saved. The pitch
        // text field is not read here.
        if (!TryParseProfileNumber(__mainWindow.StickerWidthText, out var width) || !TryParseProfileNumber(__mainWindow.StickerHeightText, out var height) || !TryParseProfileNumber(__mainWindow.StickerGapText, out var gap) || !TryParseProfileNumber(__mainWindow.StickerContentTopText, out var top) || !TryParseProfileNumber(__mainWindow.StickerMarginRightText, out var right) || !TryParseProfileNumber(__mainWindow.StickerMarginBottomText, out var bottom) || !TryParseProfileNumber(__mainWindow.StickerMarginLeftText, out var left) || !TryParseProfileNumber(__mainWindow.StickerOffsetXText, out var offsetX) || !TryParseProfileNumber(__mainWindow.StickerOffsetYText, out var offsetY) || !TryParseProfileNumber(__mainWindow.StickerFontSizeText, out var stickerFontSize))
        {
            // The message asks the operator to use 0 for offsets that are not needed, because a
            // blank field fails to parse.
            __mainWindow.PrintProfileMessage = "Enter every sticker measurement in inches. Use 0 for an offset that is not needed.";
            return false;
        }

        // The settings receive the values of the normalized profile, not the raw entries. The font
        // size is clamped to 5 to 24 pt, and an empty stored template is replaced by the built-in
        // default layout before saving.
        var profile = PrintLayoutProfile.NormalizeSticker(width, height, gap, top, right, bottom, left, offsetX, offsetY, __mainWindow.StickerPreprinted, __mainWindow.StickerUpsideDown);
        // This device-specific printer alignment belongs to the registry PC
        // profile. Persist it independently of the shared sticker design.
        __mainWindow.settings = __mainWindow.settings with
        {
            StickerWidthInches = profile.WidthInches,
            StickerPitchInches = profile.PitchInches,
            StickerGapInches = profile.GapInches,
            StickerContentTopInches = profile.ContentTopInches,
            StickerMarginRightInches = profile.ContentRightInches,
            StickerMarginBottomInches = profile.ContentBottomInches,
            StickerMarginLeftInches = profile.ContentLeftInches,
            StickerOffsetXInches = profile.OffsetXInches,
            StickerOffsetYInches = profile.OffsetYInches,
            StickerPreprinted = profile.Preprinted,
            StickerUpsideDown = profile.UpsideDown,
            StickerFontSizePoints = Math.Clamp(stickerFontSize, 5, 24),
            StickerBold = __mainWindow.StickerBold,
            StickerContentTemplate = string.IsNullOrWhiteSpace(__mainWindow.settings.StickerContentTemplate) ? "MILEAGE  {{next_mileage}}\nDATE      {{next_date}}\nOIL       {{oil}}\nFILTER    {{filter}}\n{{vehicle}}\nPLATE {{plate}}" : __mainWindow.settings.StickerContentTemplate
        };
        // After saving, every text field is rewritten from the normalized values, so the form
        // shows exactly what was stored. Example: a font size entered as 30 shows as 24, and 2.50
        // shows as "2.5".
        AppSettingsLoader.Save(__mainWindow.settings);
        __mainWindow.StickerWidthText = FormatProfileNumber(profile.WidthInches);
        __mainWindow.StickerPitchText = FormatProfileNumber(profile.PitchInches);
        __mainWindow.StickerHeightText = FormatProfileNumber(profile.LabelHeightInches);
        __mainWindow.StickerGapText = FormatProfileNumber(profile.GapInches);
        __mainWindow.StickerContentTopText = FormatProfileNumber(profile.ContentTopInches);
        __mainWindow.StickerMarginRightText = FormatProfileNumber(profile.ContentRightInches);
        __mainWindow.StickerMarginBottomText = FormatProfileNumber(profile.ContentBottomInches);
        __mainWindow.StickerMarginLeftText = FormatProfileNumber(profile.ContentLeftInches);
        __mainWindow.StickerOffsetXText = FormatProfileNumber(profile.OffsetXInches);
        __mainWindow.StickerOffsetYText = FormatProfileNumber(profile.OffsetYInches);
        __mainWindow.StickerFontSizeText = FormatProfileNumber(__mainWindow.settings.StickerFontSizePoints);
        return true;
    }

    /// <summary>
    /// Raises change notifications for every computed overlay property so bindings read them again
    /// after the mode or visibility flags change. It then refreshes the sticker preview as well.
    /// </summary>
    internal static void NotifyPrintProfileChanged(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PrintProfileOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.EnhancedStickerDesignerOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PrintDocumentProfileVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PrintStickerProfileVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PrintProfileEyebrow));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PrintProfileTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PrintProfileSubtitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PrintProfileDetectedPrinter));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PrintProfileMessage));
        NotifyStickerPreviewChanged(__mainWindow);
    }

    /// <summary>
    /// Rebuilds a media profile from the saved settings. The settings hold a pitch, so label height
    /// is recovered as pitch minus gap, with a floor of 0.75 in. Example: pitch 2.125 and gap 0.125
    /// give 2.0. Pitch 0.8 and gap 0.125 give 0.675, which is raised to 0.75.
    /// </summary>
    internal static StickerMediaProfile CurrentStickerMediaProfile(this MainWindow __mainWindow) => PrintLayoutProfile.NormalizeSticker(__mainWindow.settings.StickerWidthInches, Math.Max(0.75, __mainWindow.settings.StickerPitchInches - __mainWindow.settings.StickerGapInches), __mainWindow.settings.StickerGapInches, __mainWindow.settings.StickerContentTopInches, __mainWindow.settings.StickerMarginRightInches, __mainWindow.settings.StickerMarginBottomInches, __mainWindow.settings.StickerMarginLeftInches, __mainWindow.settings.StickerOffsetXInches, __mainWindow.settings.StickerOffsetYInches, __mainWindow.settings.StickerPreprinted, __mainWindow.settings.StickerUpsideDown);

    /// <summary>
    /// Publishes the saved sticker design to the store server. It reads the stored settings, not
    /// the form fields, so TrySavePrintProfile must run first for fresh edits to be sent.
    /// </summary>
    internal static async Task<bool> SaveSharedStickerDesignAsync(this MainWindow __mainWindow)
    {
        // Offline, unauthenticated or non-admin users get a message and a false result, and no
        // request is sent.
        if (!__mainWindow.api.IsAuthenticated || __mainWindow.api.IsOfflineMode)
        {
            __mainWindow.PrintProfileMessage = "Connect to the store server before publishing a shared sticker design.";
            return false;
        }
        if (!MainMenuQuickSaleController.IsAdminLikeUser(__mainWindow))
        {
            __mainWindow.PrintProfileMessage = "An owner or store administrator must publish the shared sticker design.";
            return false;
        }
        try
        {
            var profile = CurrentStickerMediaProfile(__mainWindow);
            // The X and Y offsets are not part of the published record, so each PC keeps its own
            // calibration.
            var saved = await __mainWindow.api.SaveStickerDesignAsync(new StickerDesignSettings(
                0, "", profile.WidthInches, profile.LabelHeightInches, profile.GapInches,
                profile.ContentTopInches, profile.ContentRightInches,
                profile.ContentBottomInches, profile.ContentLeftInches, profile.Preprinted,
                0, "", profile.UpsideDown ? "upside_down" : "normal",
                __mainWindow.settings.StickerContentTemplate,
                __mainWindow.settings.StickerFontSizePoints, __mainWindow.settings.StickerBold
            ), __mainWindow.lifetime.Token);
            // The server's reply is applied back locally, so the returned record becomes this PC's
            // design.
            ApplySharedStickerDesign(__mainWindow, saved);
            __mainWindow.PrintProfileMessage = $"Revision {saved.Revision} published for {OrderInputPolicy.Uppercase(saved.LocationName)}.";
            return true;
        }
        catch (Exception exception)
        {
            FileLogger.Error("Could not publish shared sticker design.", exception);
            __mainWindow.PrintProfileMessage = "The store design could not be published: " + exception.Message;
            return false;
        }
    }

    internal static void ApplySharedStickerDesign(this MainWindow __mainWindow, StickerDesignSettings design)
    {
        // Preserve this PC's calibrated offsets; other settings come from the
        // published store-wide design.
        var profile = PrintLayoutProfile.NormalizeSticker(
            design.LabelWidthInches, design.LabelHeightInches, design.GapInches,
            design.MarginTopInches, design.MarginRightInches, design.MarginBottomInches,
            design.MarginLeftInches, __mainWindow.settings.StickerOffsetXInches,
            __mainWindow.settings.StickerOffsetYInches, design.Preprinted,
            string.Equals(design.PrintOrientation, "upside_down", StringComparison.OrdinalIgnoreCase));
        // Every sticker field except the offsets is overwritten from the design. An empty template
        // falls back to the default layout, and the font size is clamped to 5 to 24 pt.
        __mainWindow.settings = __mainWindow.settings with
        {
            StickerWidthInches = profile.WidthInches,
            StickerPitchInches = profile.PitchInches,
            StickerGapInches = profile.GapInches,
            StickerContentTopInches = profile.ContentTopInches,
            StickerMarginRightInches = profile.ContentRightInches,
            StickerMarginBottomInches = profile.ContentBottomInches,
            StickerMarginLeftInches = profile.ContentLeftInches,
            StickerPreprinted = profile.Preprinted,
            StickerUpsideDown = profile.UpsideDown,
            StickerContentTemplate = string.IsNullOrWhiteSpace(design.ContentTemplate) ? "MILEAGE  {{next_mileage}}\nDATE      {{next_date}}\nOIL       {{oil}}\nFILTER    {{filter}}\n{{vehicle}}\nPLATE {{plate}}" : design.ContentTemplate,
            StickerFontSizePoints = Math.Clamp(design.FontSizePoints, 5, 24),
            StickerBold = design.Bold
        };
        AppSettingsLoader.Save(__mainWindow.settings);
        // The template binding and the preview are raised after the save, so the window shows the
        // applied design.
        __mainWindow.OnPropertyChanged(nameof(MainWindow.StickerContentTemplate));
        NotifyStickerPreviewChanged(__mainWindow);
    }
    /// <summary>
    /// Fetches the store design and applies it when online and signed in, and does nothing
    /// otherwise. A failure is only logged as a warning, and the last saved local settings stay in
    /// use.
    /// </summary>
    internal static async Task SyncSharedStickerDesignAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.api.IsAuthenticated || __mainWindow.api.IsOfflineMode) return;
        try { ApplySharedStickerDesign(__mainWindow, await __mainWindow.api.GetStickerDesignAsync(__mainWindow.lifetime.Token)); }
        catch (Exception exception) { FileLogger.Warning("Store sticker design could not be refreshed; using the last saved local copy. Reason=" + exception.Message); }
    }

    // A coordinate-accurate visual model for fixed labels and margins.
    internal static (double Width, double Height, Thickness Margin) StickerPreviewMetrics(this MainWindow __mainWindow)
    {
        // Each dimension comes from the form field when it parses and from the saved settings
        // otherwise, so the preview follows typing without a save.
        var current = CurrentStickerMediaProfile(__mainWindow);
        var width = TryParseProfileNumber(__mainWindow.StickerWidthText, out var parsedWidth) ? parsedWidth : current.WidthInches;
        var height = TryParseProfileNumber(__mainWindow.StickerHeightText, out var parsedHeight) ? parsedHeight : current.LabelHeightInches;
        var top = TryParseProfileNumber(__mainWindow.StickerContentTopText, out var parsedTop) ? parsedTop : current.ContentTopInches;
        var right = TryParseProfileNumber(__mainWindow.StickerMarginRightText, out var parsedRight) ? parsedRight : current.ContentRightInches;
        var bottom = TryParseProfileNumber(__mainWindow.StickerMarginBottomText, out var parsedBottom) ? parsedBottom : current.ContentBottomInches;
        var left = TryParseProfileNumber(__mainWindow.StickerMarginLeftText, out var parsedLeft) ? parsedLeft : current.ContentLeftInches;
        // The scale fits the label into a 280 by 350 area, and sizes below 0.75 in count as 0.75.
        // Example: a 2 by 1.5 in label gives min(140, 233.3) = 140, so the preview is 280 by 210
        // with every margin multiplied by 140.
        var sampleScale = Math.Min(280.0 / Math.Max(0.75, width), 350.0 / Math.Max(0.75, height));
        // The result is never smaller than 120 by 170, and negative margins become 0.
        return (Math.Max(120.0, width * sampleScale), Math.Max(170.0, height * sampleScale), new Thickness(Math.Max(0.0, left * sampleScale), Math.Max(0.0, top * sampleScale), Math.Max(0.0, right * sampleScale), Math.Max(0.0, bottom * sampleScale)));
    }

    /// <summary>
    /// Raises each preview binding and then re-renders the preview content. It runs after every
    /// template edit and profile notification.
    /// </summary>
    internal static void NotifyStickerPreviewChanged(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(MainWindow.StickerPreviewWidth));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.StickerPreviewHeight));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.StickerPreviewContentMargin));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.StickerPreviewPreprintVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.StickerPreviewRotationAngle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.StickerPreviewFontSize));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.StickerPreviewFontWeight));
        RefreshEnhancedStickerPreviewContent(__mainWindow);
    }
    internal static void RefreshEnhancedStickerPreviewContent(this MainWindow __mainWindow)
    {
        // A field that does not parse falls back to its saved value, so a half-typed number keeps
        // the previous layout instead of failing.
        static double Read(string? text, double fallback) =>
            TryParseProfileNumber(text, out var value) ? value : fallback;
        // Nothing happens unless the preview element exists and the designer overlay is shown. In
        // that case stickerPreviewOverflow keeps its previous value.
        if (__mainWindow.EnhancedStickerPreviewText is not { } preview || !__mainWindow.showEnhancedStickerDesignerOverlay) return;
        var current = CurrentStickerMediaProfile(__mainWindow);
        var draft = PrintLayoutProfile.NormalizeSticker(
            Read(__mainWindow.StickerWidthText, current.WidthInches),
            Read(__mainWindow.StickerHeightText, current.LabelHeightInches),
            Read(__mainWindow.StickerGapText, current.GapInches),
            Read(__mainWindow.StickerContentTopText, current.ContentTopInches),
            Read(__mainWindow.StickerMarginRightText, current.ContentRightInches),
            Read(__mainWindow.StickerMarginBottomText, current.ContentBottomInches),
            Read(__mainWindow.StickerMarginLeftText, current.ContentLeftInches),
            Read(__mainWindow.StickerOffsetXText, current.OffsetXInches),
            Read(__mainWindow.StickerOffsetYText, current.OffsetYInches),
            __mainWindow.StickerPreprinted,
            __mainWindow.StickerUpsideDown);

        // Use the exact same renderer as Save and test - never a second layout.
        var document = StickerPrintingController.NewStickerDocument(
            __mainWindow, 3000, true, null, draft,
            __mainWindow.StickerPreviewFontSize, __mainWindow.StickerBold);
        // Only the first page is used. It is measured and arranged at its own size so its layout
        // is final before the overflow tag is read and before it is painted.
        var page = document.Pages[0].Child;
        page.Measure(new Size(page.Width, page.Height));
        page.Arrange(new Rect(0, 0, page.Width, page.Height));
        page.UpdateLayout();
        // The renderer signals overflow by tagging the page "sticker-overflow". The flag set here
        // is what SaveEnhancedStickerDesignerAsync checks before saving.
        __mainWindow.stickerPreviewOverflow = Equals(page.Tag, "sticker-overflow");
        __mainWindow.StickerLayoutMessage = __mainWindow.stickerPreviewOverflow
            ? "OVERFLOW: adjust text, font or margins. No fonts were reduced."
            : __mainWindow.StickerAllowAutoFit
                ? "Fit whole sticker enabled: all fields may shrink together."
                : "Font sizes preserved. Sample preview uses the exact print renderer.";
        // The page is drawn through a VisualBrush whose viewbox covers the whole page in absolute
        // units, stretched to fill the preview element.
        preview.Background = new VisualBrush(page) {
            Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, page.Width, page.Height)
        };
    }

    /// <summary>
    /// Builds a one-line description of the queue and paper for a printer role. Example: media of
    /// 384 by 576 DIPs reads as "4 × 6 in", since 96 DIPs make an inch. A missing width or height
    /// leaves the size out.
    /// </summary>
    internal static string DescribePrinterCapabilities(this MainWindow __mainWindow, string kind)
    {
        var profile = ReadPrinterMedia(__mainWindow, kind);
        // When the queue cannot be inspected, only the configured name or the default-queue
        // wording is shown.
        if (profile is null)
        {
            var selected = SelectedPrinterForKind(__mainWindow, kind);
            return string.IsNullOrWhiteSpace(selected)
                ? "Windows default queue; paper size unavailable"
                : $"{selected}; paper size unavailable";
        }
        var size = (profile.WidthDips is > 0 && profile.HeightDips is > 0)
            ? $" · {profile.WidthDips.Value / 96.0:0.##} × {profile.HeightDips.Value / 96.0:0.##} in"
            : "";
        return $"{profile.QueueName} · {profile.MediaName}{size}";
    }

    /// <summary>
    /// Reads the queue name and current paper size for a printer role. A blank configured name uses
    /// the Windows default queue.
    /// </summary>
    internal static PrinterMediaSnapshot? ReadPrinterMedia(this MainWindow __mainWindow, string kind)
    {
        try
        {
            using var server = new System.Printing.LocalPrintServer();
            var selected = SelectedPrinterForKind(__mainWindow, kind);
            var queue = string.IsNullOrWhiteSpace(selected)
                ? System.Printing.LocalPrintServer.GetDefaultPrintQueue()
                : server.GetPrintQueue(selected);
            // The user's print ticket is preferred over the queue default. A media size with no
            // standard name is reported as custom or driver default.
            var ticket = queue.UserPrintTicket ?? queue.DefaultPrintTicket;
            var media = ticket?.PageMediaSize;
            var mediaName = media?.PageMediaSizeName?.ToString() ?? "Custom / driver default";
            return new PrinterMediaSnapshot(
                queue.FullName,
                mediaName,
                media?.Width,
                media?.Height);
        }
        catch (Exception exception)
        {
            FileLogger.Warning($"Could not inspect {kind} printer capabilities. {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Decides the paper format for receipts and invoices. Any kind other than receipt reads the
    /// invoice setting.
    /// </summary>
    internal static string ResolveDocumentPaperFormat(this MainWindow __mainWindow, string kind)
    {
        var configured = PrintLayoutProfile.NormalizePaperFormat(
            string.Equals(kind, "receipt", StringComparison.OrdinalIgnoreCase)
                ? __mainWindow.settings.ReceiptPaperFormat
                : __mainWindow.settings.InvoicePaperFormat);
        // A configured format other than Automatic wins without touching the printer.
        if (configured != "Automatic")
            return configured;

        // For Automatic, detection uses the live queue's media when it can be read, otherwise only
        // the configured printer name.
        var printer = ReadPrinterMedia(__mainWindow, kind);
        return printer is not null
            ? PrintLayoutProfile.DetectPaperFormat(printer.MediaName, printer.WidthDips, printer.HeightDips, printer.QueueName)
            : PrintLayoutProfile.DetectPaperFormat(null, null, null, __mainWindow.SelectedPrinterForKind(kind));
    }

    /// <summary>
    /// Parses with the invariant culture, so "2.5" means the same under every regional setting.
    /// Thousands separators are rejected, and null or empty text fails.
    /// </summary>
    internal static bool TryParseProfileNumber(string? value, out double number)
    {
        return double.TryParse(value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// Writes up to three decimals without trailing zeros: 2.0 gives "2" and 0.1254 gives "0.125".
    /// </summary>
    internal static string FormatProfileNumber(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Maps a role to its configured queue name. Unknown kinds map to the invoice printer, matching
    /// ApplyPrinterSelection.
    /// </summary>
    internal static string SelectedPrinterForKind(this MainWindow __mainWindow, string kind) => kind switch
    {
        "receipt" => __mainWindow.settings.ReceiptPrinterName,
        "sticker" => __mainWindow.settings.StickerPrinterName,
        "report" => __mainWindow.settings.ReportPrinterName,
        "drawer" => __mainWindow.settings.CashDrawerPrinterName,
        _ => __mainWindow.settings.InvoicePrinterName
    };

    internal static string PrinterSelectionSubtitle(this MainWindow __mainWindow, string kind, string fallback)
    {
        var selected = __mainWindow.SelectedPrinterForKind(kind);
        // A blank name reads as "Windows default " followed by the fallback wording.
        return string.IsNullOrWhiteSpace(selected) ? "Windows default " + fallback : selected;
    }

    /// <summary>
    /// Stores the scanner mode together with a default address text for that mode. Any other value,
    /// including empty, clears the address and is reported as disabled. It always returns to the
    /// main settings screen.
    /// </summary>
    internal static void ApplyElmSelection(this MainWindow __mainWindow, DeviceSelection selection)
    {
        __mainWindow.settings = __mainWindow.settings with
        {
            ElmDeviceMode = selection.Value,
            ElmDeviceAddress = selection.Value switch
            {
                "Wi-Fi" => "192.168.0.10:35000",
                "USB/COM" => "COM port selected in Windows",
                "Bluetooth" => "Paired Windows Bluetooth device",
                _ => ""
            }
        };
        AppSettingsLoader.Save(__mainWindow.settings);
        __mainWindow.FooterRight = string.IsNullOrWhiteSpace(selection.Value)
            ? "ELM scanner disabled"
            : "ELM scanner mode: " + selection.Value;
        SettingsWorkspaceController.ShowSettings(__mainWindow);
    }
    internal static IReadOnlyList<string> DetectPrinterNames()
    {
        // The sorted set ignores case, so names that differ only in case appear once, in
        // alphabetical order.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // Read the installed print queue names from the registry.
        try
        {
            // Installed queue names are read from the subkeys of the local machine's printers key.
            // Blank names are skipped, and any registry error is swallowed, so callers get a
            // possibly empty list instead of an exception.
            using var printers = Registry.LocalMachine.OpenSubKey(
                "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Print\\Printers");
            if (printers is not null)
                foreach (var queueName in printers.GetSubKeyNames())
                    if (!string.IsNullOrWhiteSpace(queueName))
                        names.Add(queueName);
        }
        catch { }
        return names.ToArray();
    }

    internal static void OpenWindowsSettings(this MainWindow __mainWindow, string uri)
    {
        // Opens a settings URI through the shell. On failure only the footer reports the error,
        // and the shell is refreshed to show it.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception exception)
        { __mainWindow.FooterRight = "Could not open Windows settings: " + exception.Message; ShellPresentationController.RefreshShell(__mainWindow, true); }
    }
}
