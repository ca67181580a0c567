/*
 * Runs the main window's vehicle identification screens: a confirmation screen for a chosen
 * vehicle, and a manual catalog walk from make to model to year to engine. Every method is an
 * extension on MainWindow that changes its screen state (current screen id, titles, card list,
 * focus id) and then refreshes the shell. Each catalog step loads options through the prefetch
 * service, and the option picked fills the manual fields and opens the next step. After the last
 * step, a pending profile completion is saved through the API, or an unsaved vehicle is built and
 * shown for confirmation. ApplyConfirmedVehicleIdentityAsync then merges the plate and VIN typed
 * on that screen into the selected vehicle.
 */
using System.Windows;

namespace MelreVo;

internal static class VehicleIdentityController
{
    internal static void ShowVehicleConfirmation(this MainWindow __mainWindow, VehicleSummary vehicle)
    {
        __mainWindow.selectedVehicle = vehicle;
        // Prefills the editable entries with the vehicle's own values, with whitespace turned into
        // empty strings, so ApplyConfirmedVehicleIdentityAsync later reads what the user kept or
        // typed.
        __mainWindow.ConfirmVehiclePlateEntry = string.IsNullOrWhiteSpace(vehicle.Plate) ? "" : vehicle.Plate;
        __mainWindow.ConfirmVehicleVinEntry = string.IsNullOrWhiteSpace(vehicle.Vin) ? "" : vehicle.Vin;
        __mainWindow.currentScreen = "vehicle-confirm";
        __mainWindow.HeaderTitle = "Confirm Vehicle";
        __mainWindow.ScreenTitle = vehicle.DisplayName;
        // A missing VIN or plate is passed as an empty string instead of a labelled part, so only
        // the values that exist get a "VIN " or "Plate " prefix.
        __mainWindow.ScreenSubtitle = ProductNavigationPolicy.CompactJoin(
            vehicle.Vin.Length > 0 ? "VIN " + vehicle.Vin : "",
            vehicle.Plate.Length > 0 ? "Plate " + vehicle.Plate : "",
            vehicle.Engine);
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        // Confirming a vehicle resets the invoice lines and the order discount, so earlier totals
        // do not stay on screen with the new vehicle.
        __mainWindow.InvoiceLines.Clear();
        PaymentEntryController.ClearOrderDiscount(__mainWindow);
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "vehicle-confirm-use", "Next", "Confirm vehicle and continue to customer.", "Continue", __mainWindow.green, "\uE73E"));
        // The subtitle offers another cache and decoder lookup only while a plate lookup is
        // pending, no plate resolution has been tried yet, and the API is online; otherwise it
        // points to VIN or manual entry.
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "vehicle-another", "Another Vehicle", !__mainWindow.plateResolutionAttempted && !__mainWindow.api.IsOfflineMode && !string.IsNullOrWhiteSpace(__mainWindow.pendingPlateLookup) ? "Check the plate cache and decoder for another match." : "Enter VIN or choose make, model, year, and engine.", "Change", __mainWindow.orange, "\uE8B7"));
        // The Notes card appears only when the selected vehicle yields a note key.
        if (!string.IsNullOrWhiteSpace(VehicleNotesTimingController.SelectedVehicleNoteKey(__mainWindow)))
        {
            __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "vehicle-notes", "Notes", "View saved notes for this vehicle.", "Notes", __mainWindow.purple, "\uE70B"));
        }
        __mainWindow.pendingFocusId = "vehicle-confirm-use";
        ShellPresentationController.RefreshShell(__mainWindow);
    }

    /// <summary>
    /// The load starts before anything is shown. A load that has already finished successfully
    /// skips the loading screen and goes straight to the options.
    /// </summary>
    internal static async Task ShowManualVehicleCatalogStepAsync(this MainWindow __mainWindow, string step)
    {
        var load = __mainWindow.prefetch.GetVehicleCatalogOptionsAsync(step, __mainWindow.manualVehicleMake, __mainWindow.manualVehicleModel, __mainWindow.manualVehicleYear, __mainWindow.lifetime.Token);
        if (!load.IsCompletedSuccessfully)
        {
            ShowManualVehicleCatalogLoading(__mainWindow, step);
        }

        try
        {
            var options = await load;
            // On success the error is cleared, paging goes back to the first page, and the option
            // list is replaced. The filter text is cleared because the renderer filters by
            // InputText.
            __mainWindow.manualVehicleCatalogLoadError = "";
            __mainWindow.manualVehicleCatalogStep = step;
            __mainWindow.manualVehicleCatalogPageIndex = 0;
            __mainWindow.manualVehicleCatalogOptions.Clear();
            __mainWindow.manualVehicleCatalogOptions.AddRange(options);
            __mainWindow.InputText = "";
            // Focus goes to the option cards, which all share one id. With no options it is left
            // blank, so the renderer falls back to the first card.
            __mainWindow.pendingFocusId = __mainWindow.manualVehicleCatalogOptions.Count > 0 ? "manual-vehicle-option" : "";
            RenderManualVehicleCatalogPage(__mainWindow);
        }
        catch (OperationCanceledException) when (__mainWindow.lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Cancellation caused by the window's lifetime token is swallowed above without
            // rendering. Any other failure renders the step with no options, and the stored error
            // makes the renderer show a "catalog unavailable" card.
            FileLogger.Error($"Vehicle catalog {step} load failed.", ex);
            __mainWindow.manualVehicleCatalogLoadError = "Vehicle choices could not be loaded. Check the connection and try again.";
            __mainWindow.manualVehicleCatalogStep = step;
            __mainWindow.manualVehicleCatalogPageIndex = 0;
            __mainWindow.manualVehicleCatalogOptions.Clear();
            __mainWindow.InputText = "";
            __mainWindow.FooterRight = ex.Message;
            RenderManualVehicleCatalogPage(__mainWindow);
        }
    }

    internal static void ShowManualVehicleCatalogLoading(this MainWindow __mainWindow, string step)
    {
        // Unknown steps fall back to a generic plural label.
        var label = step switch
        {
            "make" => "makes",
            "model" => "models",
            "year" => "years",
            "engine" => "engines",
            _ => "vehicle choices"
        };
        __mainWindow.manualVehicleCatalogStep = step;
        // The screen id is set during loading too, so HandleManualVehicleOptionAsync sees the step
        // being loaded.
        __mainWindow.currentScreen = "manual-vehicle-" + step;
        __mainWindow.HeaderTitle = "Correct Vehicle";
        __mainWindow.ScreenTitle = "Preparing " + label;
        __mainWindow.ScreenSubtitle = "SyviDex POS is saving these choices locally for faster vehicle identification.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 3;
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(ProductPageController.InfoCard(__mainWindow, "manual-catalog-loading", "Loading " + label, "This list will open from the local cache next time.", "Caching", __mainWindow.blue, "\uE946"));
        ShellPresentationController.RefreshShell(__mainWindow);
    }

    /// <summary>
    /// With resetFocus true, focus may default to the first card and the whole shell refreshes.
    /// With false, focus is left alone and only the scoped catalog refresh runs, which keeps the
    /// user's place after a failed save.
    /// </summary>
    internal static void RenderManualVehicleCatalogPage(this MainWindow __mainWindow, bool resetFocus = true)
    {
        // A blank step is treated as "make".
        var step = string.IsNullOrWhiteSpace(__mainWindow.manualVehicleCatalogStep) ? "make" : __mainWindow.manualVehicleCatalogStep;
        __mainWindow.currentScreen = "manual-vehicle-" + step;
        __mainWindow.HeaderTitle = "Correct Vehicle";
        __mainWindow.ScreenTitle = step switch
        {
            "make" => "Select make",
            "model" => "Select model",
            "year" => "Select year",
            "engine" => "Select engine",
            _ => "Select vehicle"
        };
        __mainWindow.ScreenSubtitle = step switch
        {
            "make" => "Choose the correct make for this plate.",
            "model" => __mainWindow.manualVehicleMake,
            "year" => ProductNavigationPolicy.CompactJoin(__mainWindow.manualVehicleMake, __mainWindow.manualVehicleModel),
            "engine" => ProductNavigationPolicy.CompactJoin(__mainWindow.manualVehicleYear, __mainWindow.manualVehicleMake, __mainWindow.manualVehicleModel),
            _ => "Choose the correct vehicle information."
        };
        __mainWindow.showInput = true;
        __mainWindow.showInvoice = false;
        __mainWindow.PrimaryButtonText = "Next";
        __mainWindow.CardColumns = 3;
        __mainWindow.Cards.Clear();

        var filter = __mainWindow.InputText.Trim();
        var filtered = VehicleCatalogPresentation.FilterVehicleCatalog(__mainWindow.manualVehicleCatalogOptions, filter);
        var pageSize = ManualVehicleCatalogPageSize(__mainWindow);
        // There is always at least one page. For example, 20 matches at a page size of 9 gives
        // ceil(2.22) = 3 pages, and 0 matches gives 1.
        var pageCount = Math.Max(1, (int)Math.Ceiling(filtered.Count / (double)pageSize));
        // Pulls the page index back when a narrower filter shrinks the list. For example, index 2
        // with only 1 page becomes 0.
        if (__mainWindow.manualVehicleCatalogPageIndex >= pageCount)
        {
            __mainWindow.manualVehicleCatalogPageIndex = pageCount - 1;
        }

        var pageOptions = filtered
            .Skip(__mainWindow.manualVehicleCatalogPageIndex * pageSize)
            .Take(pageSize)
            .ToArray();
        foreach (var option in pageOptions)
        {
            // Every option card carries the same id. The chosen option travels in Payload, which
            // is what HandleManualVehicleOptionAsync receives.
            __mainWindow.Cards.Add(new ActionCard
            {
                Id = "manual-vehicle-option",
                Title = option.Title,
                Subtitle = option.Subtitle,
                Meta = option.Meta,
                Icon = step == "engine" ? "\uE9D9" : "\uE8B7",
                Accent = step == "engine" ? __mainWindow.green : __mainWindow.blue,
                Payload = option
            });
        }

        // With no matches, a stored load error takes priority over the plain "no matching" card.
        // Pagination cards are added only when there are results.
        if (filtered.Count == 0)
        {
            __mainWindow.Cards.Add(string.IsNullOrWhiteSpace(__mainWindow.manualVehicleCatalogLoadError)
                ? ProductPageController.InfoCard(__mainWindow, "manual-empty", "No matching " + step, "Clear the filter or go Back to choose another vehicle path.", "Not found", __mainWindow.orange, "\uE946")
                : ProductPageController.InfoCard(__mainWindow, "manual-load-failed", "Vehicle catalog unavailable", __mainWindow.manualVehicleCatalogLoadError, "Try again", __mainWindow.red, "\uE946"));
        }
        else
        {
            ProductPageController.AddPaginationCards(__mainWindow, "manual-vehicle-page-prev", "manual-vehicle-page-next", __mainWindow.manualVehicleCatalogPageIndex, pageCount, "Vehicle list", __mainWindow.orange, __mainWindow.green);
        }

        // Prefetches the next-level choices for the options on the visible page only, passing the
        // current make and model and an empty year.
        __mainWindow.prefetch.PrefetchVehicleCatalogBranches(step, pageOptions, __mainWindow.manualVehicleMake, __mainWindow.manualVehicleModel, "", __mainWindow.lifetime.Token);

        // The first card is used as the focus default only when no focus id is already pending,
        // such as the one set after a successful load.
        if (resetFocus && string.IsNullOrWhiteSpace(__mainWindow.pendingFocusId))
        {
            __mainWindow.pendingFocusId = __mainWindow.Cards.FirstOrDefault()?.Id ?? "";
        }
        if (resetFocus)
        {
            ShellPresentationController.RefreshShell(__mainWindow);
        }
        else
        {
            ScopedRefreshController.RefreshServiceCatalog(__mainWindow);
        }
    }

    /// <summary>
    /// The page size is columns times item rows. Item rows are the estimated visible rows (card
    /// height 112), capped at 4, minus one, and never below 1. For example, 3 columns and 6 visible
    /// rows give min(6,4)-1 = 3, so 9 items. With 1 visible row the result is 1 row, so 3 items,
    /// and the size is never below the column count.
    /// </summary>
    internal static int ManualVehicleCatalogPageSize(this MainWindow __mainWindow)
    {
        var columns = Math.Max(1, __mainWindow.CardColumns);
        var visibleRows = ProductPageController.EstimateVisibleCardRows(__mainWindow, 112);
        var itemRows = Math.Max(1, Math.Min(visibleRows, 4) - 1);
        return Math.Max(columns, columns * itemRows);
    }

    internal static async Task HandleManualVehicleOptionAsync(this MainWindow __mainWindow, VehicleCatalogOption option)
    {
        // Only non-blank option fields overwrite the manual fields, so values chosen at earlier
        // steps survive options that leave them empty.
        if (!string.IsNullOrWhiteSpace(option.Make))
        {
            __mainWindow.manualVehicleMake = option.Make;
        }
        if (!string.IsNullOrWhiteSpace(option.Model))
        {
            __mainWindow.manualVehicleModel = option.Model;
        }
        if (!string.IsNullOrWhiteSpace(option.Year))
        {
            __mainWindow.manualVehicleYear = option.Year;
        }
        if (!string.IsNullOrWhiteSpace(option.Trim))
        {
            __mainWindow.manualVehicleTrim = option.Trim;
        }
        if (!string.IsNullOrWhiteSpace(option.Engine))
        {
            __mainWindow.manualVehicleEngine = option.Engine;
        }

        // The screen id set by the loading and render methods decides the next step. Any screen
        // other than make, model or year, such as engine, falls through to finishing the vehicle.
        if (__mainWindow.currentScreen == "manual-vehicle-make")
        {
            await ShowManualVehicleCatalogStepAsync(__mainWindow, "model");
            return;
        }
        if (__mainWindow.currentScreen == "manual-vehicle-model")
        {
            await ShowManualVehicleCatalogStepAsync(__mainWindow, "year");
            return;
        }
        if (__mainWindow.currentScreen == "manual-vehicle-year")
        {
            await ShowManualVehicleCatalogStepAsync(__mainWindow, "engine");
            return;
        }

        var year = __mainWindow.manualVehicleYear;
        var make = __mainWindow.manualVehicleMake;
        var model = __mainWindow.manualVehicleModel;
        var engine = __mainWindow.manualVehicleEngine;
        var title = ProductNavigationPolicy.CompactJoin(year, make, model);

        // A pending profile completion sends the collected fields to the API. On success the
        // pending state is cleared and the odometer screen opens. On failure the pending state
        // stays, and the current page is redrawn without moving focus.
        if (__mainWindow.vehicleBeingProfileCompleted is not null)
        {
            try
            {
                var profiled = await __mainWindow.api.CompleteVehicleProfileAsync(
                    __mainWindow.vehicleBeingProfileCompleted,
                    year,
                    make,
                    model,
                    __mainWindow.manualVehicleTrim,
                    engine,
                    __mainWindow.vehicleProfileCompletionVin,
                    __mainWindow.lifetime.Token);
                __mainWindow.selectedVehicle = profiled;
                __mainWindow.vehicleBeingProfileCompleted = null;
                __mainWindow.vehicleProfileCompletionVin = "";
                __mainWindow.FooterRight = __mainWindow.api.IsOfflineMode ? "Vehicle profile saved locally and queued for sync." : "Vehicle profile confirmed.";
                VehicleCompletionController.ShowOdometerForSelectedVehicle(__mainWindow);
            }
            catch (Exception ex)
            {
                __mainWindow.FooterRight = "Vehicle profile was not saved: " + ex.Message;
                FileLogger.Error("Legacy vehicle profile completion failed.", ex);
                RenderManualVehicleCatalogPage(__mainWindow, resetFocus: false);
            }
            return;
        }

        // Plate precedence: the pending plate lookup first, then the input text normalized as a
        // plate if it does not look like a VIN, otherwise empty.
        var plate = !string.IsNullOrWhiteSpace(__mainWindow.pendingPlateLookup)
            ? __mainWindow.pendingPlateLookup
            : !string.IsNullOrWhiteSpace(__mainWindow.InputText) && !ProductNavigationPolicy.LooksLikeVin(__mainWindow.InputText)
            ? OrderInputPolicy.NormalizePlateLookup(__mainWindow.InputText)
            : "";
        // Id 0 marks the vehicle as unsaved, which sends ApplyConfirmedVehicleIdentityAsync down
        // its local VIN path. The title falls back to "Manual Vehicle" when year, make and model
        // join to nothing.
        __mainWindow.pendingDecodedVehicle = new VehicleSummary(
            0,
            string.IsNullOrWhiteSpace(title) ? "Manual Vehicle" : title,
            plate,
            "",
            "",
            __mainWindow.workflowOdometer,
            null,
            "",
            0,
            "",
            year,
            make,
            model,
            __mainWindow.manualVehicleTrim,
            engine);
        __mainWindow.selectedVehicle = __mainWindow.pendingDecodedVehicle;
        ShowVehicleConfirmation(__mainWindow, __mainWindow.pendingDecodedVehicle);
    }

    /// <summary>
    /// Returns false to stop the flow, with a footer message in most cases. Returns true when the
    /// vehicle may continue.
    /// </summary>
    internal static async Task<bool> ApplyConfirmedVehicleIdentityAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedVehicle is null)
        {
            return false;
        }

        // The typed plate fills only a vehicle that has no plate; an existing plate is never
        // replaced here. The pending decoded copy is updated alongside so both records agree.
        if (string.IsNullOrWhiteSpace(__mainWindow.selectedVehicle.Plate))
        {
            var enteredPlate = OrderInputPolicy.NormalizePlate(__mainWindow.ConfirmVehiclePlateEntry);
            if (!string.IsNullOrWhiteSpace(enteredPlate))
            {
                __mainWindow.selectedVehicle = __mainWindow.selectedVehicle with { Plate = enteredPlate };
                if (__mainWindow.pendingDecodedVehicle is not null)
                {
                    __mainWindow.pendingDecodedVehicle = __mainWindow.pendingDecodedVehicle with { Plate = enteredPlate };
                }
            }
        }

        // When the VIN cannot be edited or is left blank, the vehicle passes with its current VIN.
        if (!__mainWindow.ConfirmVehicleVinEditable || string.IsNullOrWhiteSpace(__mainWindow.ConfirmVehicleVinEntry))
        {
            return true;
        }

        var normalizedVin = OrderInputPolicy.NormalizeVin(__mainWindow.ConfirmVehicleVinEntry);
        if (!ProductNavigationPolicy.LooksLikeVin(normalizedVin))
        {
            __mainWindow.FooterRight = "VIN must contain 17 valid characters, or leave it blank.";
            return false;
        }

        // A saved vehicle (Id > 0) needs an online connection to store the VIN. It is then updated
        // through the coordinator and remembered. An unsaved vehicle only gets the VIN set on its
        // in-memory records.
        if (__mainWindow.selectedVehicle.Id > 0)
        {
            if (__mainWindow.api.IsOfflineMode)
            {
                __mainWindow.FooterRight = "Connect online to save this optional VIN, or clear it to continue.";
                return false;
            }

            try
            {
                __mainWindow.selectedVehicle = await __mainWindow.customerVehicleCoordinator.UpdateVehicleVinAsync(__mainWindow.selectedVehicle, normalizedVin);
                await VehicleLookupController.RememberVehicleProfileAsync(__mainWindow, __mainWindow.selectedVehicle);
            }
            catch (Exception ex)
            {
                __mainWindow.FooterRight = "VIN could not be saved: " + ex.Message;
                return false;
            }
        }
        else
        {
            __mainWindow.selectedVehicle = __mainWindow.selectedVehicle with { Vin = normalizedVin };
            if (__mainWindow.pendingDecodedVehicle is not null)
            {
                __mainWindow.pendingDecodedVehicle = __mainWindow.pendingDecodedVehicle with { Vin = normalizedVin };
            }
        }

        return true;
    }
}
