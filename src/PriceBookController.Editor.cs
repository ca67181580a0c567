/*
 * Drives the Price Book entry editor overlay that creates or edits custom categories and priced
 * items. OpenPriceBookEditor copies the chosen entry into the window's priceBookEditor* fields and
 * CreateCustomServiceEntry* text fields, shows the overlay and raises the binding notifications.
 * The icon picker reads priceBookEditorIconKey and ApplyPriceBookIcon writes it, both only while
 * the editor is active and the overlay is shown. SavePriceBookEditorAsync validates the text,
 * sends it with the stored editor state to the server, closes the overlay and reloads the Price
 * Book level that the navigation stack points at.
 */
using System.Windows;
using System.Windows.Threading;

namespace MelreVo;

internal static partial class PriceBookController
{
    internal static void OpenPriceBookEditor(this MainWindow window, ActionCard entry, string parentId,
        bool isParent, bool existing)
    {
        // Permission is checked before the offline check, so a non-admin who is offline gets the
        // administrator message.
        if (!MainMenuQuickSaleController.IsPricingAdminUser(window))
        {
            window.FooterRight = "Administrator access is required for Price Book."; return;
        }
        if (window.api.IsOfflineMode)
        {
            window.FooterRight = "Connect to edit Price Book."; return;
        }
        // entry may be null or carry another payload type. Each read below falls back from the
        // product to the card and then to a default, so a blank new entry still gets values.
        var product = entry?.Payload as ProductSummary;
        window.priceBookEditorActive = true; window.priceBookEditorExisting = existing;
        // Existing entries prefer the product's custom category id over the card id. New entries
        // store an empty id, which the save call later sends.
        window.priceBookEditorEntryId = existing ? (product?.CustomServiceCategoryId ?? entry?.Id ?? "") : "";
        window.priceBookEditorParentId = parentId; window.priceBookEditorIsParent = isParent;
        // Taxable defaults to true when neither the product nor the card supplies a value.
        window.priceBookEditorTaxable = product?.Taxable ?? entry?.DirectItemTaxable ?? true;
        // New entries resolve an empty key, so they start on whatever the catalog returns for a
        // blank key of that entry type.
        window.priceBookEditorIconKey = PriceBookIconCatalog.Resolve(
            existing ? product?.PriceBookIconKey ?? entry?.PriceBookIconKey : "",
            isParent).Key;
        // parentId must be non-null because its Length is read. Empty means top level; otherwise
        // the label uses the innermost custom category on the navigation stack.
        window.priceBookEditorContext = parentId.Length == 0 ? "Top level · service menu"
            : "Inside: " + (window.priceBookCustomNavigation.LastOrDefault()?.Title ?? "Custom category");
        window.CreateCustomServiceEntryIsParent = isParent;
        window.CreateCustomServiceEntryNameText = existing ? (product?.Name ?? entry?.Title ?? "") : "";
        // Only existing priced items prefill a price, with two decimals: 12.5 becomes "12.50".
        // Categories and new items start empty.
        window.CreateCustomServiceEntryPriceText = !isParent && existing
            ? (product?.Price ?? entry?.DirectItemPrice ?? 0m).ToString("0.00") : "";
        window.CreateCustomServiceEntryMessage = isParent
            ? "Categories organize subcategories and priced items."
            : "Update the text and selling price employees will see.";
        window.showCreateCustomServiceEntryOverlay = true;
        NotifyPriceBookEditorBindings(window);
        // Focus the name box once the overlay's input elements exist.
        window.Dispatcher.BeginInvoke(
            () => window.CreateCustomServiceEntryNameBox?.Focus(),
            DispatcherPriority.Input);
    }

    internal static async Task SavePriceBookEditorAsync(this MainWindow window)
    {
        if (!window.priceBookEditorActive || !window.showCreateCustomServiceEntryOverlay
            || !MainMenuQuickSaleController.IsPricingAdminUser(window)) return;
        var name = window.CreateCustomServiceEntryNameText.Trim();
        // Length is measured after trimming, so "  Oil  " counts as 3 characters and a name of
        // only spaces is rejected.
        if (name.Length == 0 || name.Length > 100) { window.CreateCustomServiceEntryMessage = "Name is required and must be 100 characters or fewer."; return; }
        var price = 0m;
        // Categories skip price parsing and save with 0. Items must parse as a non-negative
        // decimal no larger than 999999.99: "0" passes, "1000000" fails.
        if (!window.priceBookEditorIsParent && (!MainWindow.TryReadNonNegativeDecimal(window.CreateCustomServiceEntryPriceText, out price) || price > 999999.99m))
        {
            window.CreateCustomServiceEntryMessage = "Enter a valid price from $0.00 to $999,999.99."; return;
        }
        // saved is assigned inside the busy callback. If that callback does not complete a save,
        // it stays null and the method returns with the overlay still open.
        CustomServiceEntryResult saved = null;
        try
        {
            await LoginStartupController.WithBusyAsync(window, "Saving Price Book", async () =>
            {
                saved = await window.api.SavePriceBookEntryAsync(window.priceBookEditorEntryId,
                    window.priceBookEditorParentId, window.priceBookEditorIsParent, name, price,
                    window.priceBookEditorTaxable, window.priceBookEditorIconKey, window.lifetime.Token)
                    .ConfigureAwait(true);
                // Workflow settings are fetched again and the product cache is dropped, so later
                // screens read the new entry from the server.
                await window.api.GetStoreWorkflowSettingsAsync(window.lifetime.Token).ConfigureAwait(true);
                window.prefetch.ClearProductCache();
            }, allowWhileBlocked: false);
        }
        catch (Exception exception) { window.CreateCustomServiceEntryMessage = exception.Message; return; }
        if (saved is null) return;
        // The innermost custom category is read before the overlay closes, because it decides
        // which screen to reload.
        var parentCard = window.priceBookCustomNavigation.LastOrDefault();
        CatalogAdministrationController.CloseCreateCustomServiceEntryOverlay(window);
        window.FooterRight = saved.Message;
        // An entry saved under a parent returns to the open custom category when one is on the
        // stack; otherwise the root list reloads.
        if (parentCard is not null && saved.ParentCategoryId.Length > 0)
            await ShowPriceBookCustomCategoryAsync(window, parentCard).ConfigureAwait(true);
        else await ShowPriceBookAsync(window).ConfigureAwait(true);
        // Both reload screens overwrite FooterRight with their own counts, so the save message is
        // set again afterward.
        window.FooterRight = saved.Message;
    }

    /// <summary>
    /// Raises change notifications for the derived CreateCustomServiceEntry* properties the overlay
    /// binds to. These are not notified when the editor fields change, so call this after updating
    /// them and add any new derived property here.
    /// </summary>
    internal static void NotifyPriceBookEditorBindings(this MainWindow window)
    {
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryVisibility));
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryContext));
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryEditorTitle));
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntrySubmitText));
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryNameHint));
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryLegacyHintVisibility));
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryPriceBookHintVisibility));
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryTypeEnabled));
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryTypeSelectorVisibility));
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryTypeSummaryVisibility));
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryTypeLabel));
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryTypeDescription));
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryTypeIcon));
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryIconVisibility));
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryIconGlyph));
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryIconName));
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryPriceEnabled));
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryPriceVisibility));
    }

    internal static void OpenPriceBookIconPicker(this MainWindow window)
    {
        if (!window.priceBookEditorActive || !window.showCreateCustomServiceEntryOverlay) return;
        // Passes the current key and entry type to the picker.
        window.PriceBookIconPickerScreen.Open(
            window.priceBookEditorIconKey, window.priceBookEditorIsParent);
    }

    internal static void ApplyPriceBookIcon(this MainWindow window, string iconKey)
    {
        if (!window.priceBookEditorActive || !window.showCreateCustomServiceEntryOverlay) return;
        // The picked key is resolved for the current entry type before it is stored. Only the
        // glyph and name notifications are raised, since only the icon changed.
        window.priceBookEditorIconKey = PriceBookIconCatalog.Resolve(
            iconKey, window.priceBookEditorIsParent).Key;
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryIconGlyph));
        window.OnPropertyChanged(nameof(window.CreateCustomServiceEntryIconName));
    }
}
