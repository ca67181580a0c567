/*
 * Fills in or corrects a vehicle's engine from catalog engine options, and runs the main window's
 * modal choice overlays as awaitable tasks. Each Show...Async method loads the overlay's bound
 * fields, stores a TaskCompletionSource in a window field, raises property-changed notifications
 * and returns that source's task. The matching click handlers call a Complete... method, which
 * clears the field, hides the overlay and sets the result. The two engine workflows fetch options
 * through the window's prefetch service, filter them, await the engine overlay, save the choice
 * through the window's api and merge the returned vehicle with locally held fields. Both workflows
 * give up when requiredEngineChoiceSource is already set, so one engine prompt at most waits at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

/// <summary>
/// Extension methods on MainWindow that read and write its fields directly, so they share state
/// with the window and with each other.
/// </summary>
internal static class VehicleFitmentController
{
    /// <summary>
    /// Returns the vehicle with its engine replaced by the operator's chosen catalog variant, or
    /// null when any of these holds: id, year, make, model or engine is missing; options fail to
    /// load; nothing matches; a prompt is already open; the operator cancels; or the save fails.
    /// Candidates must share the saved engine's size and, where both have one, its cylinder count.
    /// </summary>
    internal static async Task<VehicleSummary?> TryConfirmCatalogEngineVariantAsync(this MainWindow __mainWindow, VehicleSummary vehicle)
    {
        if (vehicle.Id <= 0 || string.IsNullOrWhiteSpace(vehicle.Year) || string.IsNullOrWhiteSpace(vehicle.Make) || string.IsNullOrWhiteSpace(vehicle.Model) || string.IsNullOrWhiteSpace(vehicle.Engine)) return null;
        IReadOnlyList<VehicleCatalogOption> engineOptions;
        try
        {
            // A cancelled lifetime token surfaces here as an exception and also ends in the null
            // return below.
            engineOptions = await __mainWindow.prefetch.GetVehicleCatalogOptionsAsync("engine", vehicle.Make, vehicle.Model, vehicle.Year, "", __mainWindow.lifetime.Token);
        }
        catch (Exception ex)
        {
            FileLogger.Warning("Catalog engine variants could not be loaded for missing oil fitment: " + ex.Message);
            return null;
        }

        // Keeps the first option for each engine string, ignoring case, so "2.0L I4" and "2.0l i4"
        // become one button; catalog order is kept.
        var choices = engineOptions
            .Where(option => EngineChoiceMatchesSavedIdentity(vehicle.Engine, option.Engine))
            .GroupBy(option => option.Engine, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        if (choices.Count == 0) return null;
        // An engine prompt already pending keeps its overlay; replacing its source would leave
        // that workflow waiting forever.
        if (__mainWindow.requiredEngineChoiceSource is not null) return null;

        // Completes only when a click handler sets the result; null means the operator pressed
        // cancel.
        var chosen = await __mainWindow.ShowRequiredEngineChoiceAsync(vehicle, choices);
        if (chosen is null)
        {
            __mainWindow.FooterRight = "Engine variant was not confirmed. Enter capacity manually or verify the vehicle.";
            return null;
        }

        try
        {
            // A blank trim on the chosen option falls back to the vehicle's own trim, and every
            // other identity field is sent unchanged.
            var completed = await __mainWindow.api.CompleteVehicleProfileAsync(
                vehicle,
                vehicle.Year,
                vehicle.Make,
                vehicle.Model,
                string.IsNullOrWhiteSpace(chosen.Trim) ? vehicle.Trim : chosen.Trim,
                chosen.Engine,
                vehicle.DriveType,
                vehicle.Vin,
                __mainWindow.lifetime.Token);
            // The odometer always comes from the vehicle passed in, and the customer id does too
            // when it is positive. Name, plate and plate state are read through FirstNonBlank with
            // the returned value first. Engine is forced to the chosen string.
            var confirmedVehicle = completed with
            {
                Odometer = vehicle.Odometer,
                CustomerId = vehicle.CustomerId > 0 ? vehicle.CustomerId : completed.CustomerId,
                CustomerName = MainWindow.FirstNonBlank(completed.CustomerName, vehicle.CustomerName),
                Plate = MainWindow.FirstNonBlank(completed.Plate, vehicle.Plate),
                PlateState = MainWindow.FirstNonBlank(completed.PlateState, vehicle.PlateState),
                Engine = chosen.Engine
            };
            __mainWindow.ApplySavedDriveToCustomerVehicleChoices(confirmedVehicle);
            __mainWindow.FooterRight = "Engine confirmed as " + chosen.EngineDisplayTitle + ".";
            return confirmedVehicle;
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"Catalog engine correction could not be saved. VehicleId={vehicle.Id}; Reason={ex.Message}");
            __mainWindow.FooterRight = "Engine confirmation could not be saved. Enter capacity manually or try again.";
            return null;
        }
    }
    /// <summary>
    /// True only when both strings yield a size and the sizes are equal ignoring case, and the
    /// layouts are equal or either one is missing. For example, "2.5L I4" against "2.5L 4 Cyl"
    /// gives 2.5/4 on both sides, so true. "2.5L" against "2.5L V6" is also true, because the saved
    /// layout is empty. "2.5L" against "2.50L" is false, because the sizes are compared as text.
    /// </summary>
    internal static bool EngineChoiceMatchesSavedIdentity(string? savedEngine, string? candidateEngine)
    {
        var saved = EngineFitmentIdentityParts(savedEngine);
        var candidate = EngineFitmentIdentityParts(candidateEngine);
        return saved.Size.Length > 0 && candidate.Size.Length > 0
            && string.Equals(saved.Size, candidate.Size, StringComparison.OrdinalIgnoreCase)
            && (saved.Layout.Length == 0 || candidate.Layout.Length == 0
                || string.Equals(saved.Layout, candidate.Layout, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Offers every catalog engine for a selected vehicle whose engine is blank. It returns
    /// NotRequired when the engine is set or the identity is incomplete. It returns Dismissed when
    /// the operator already declined in this context and force is false, and Failed when another
    /// engine prompt is pending. NoOptions covers load errors and empty results, and ContextChanged
    /// means the workspace, vehicle or order moved on. The last outcomes are EditorOpened when
    /// startPendingOnly is set, or the result of the save.
    /// </summary>
    internal static async Task<MissingEngineResolutionOutcome> TryResolveMissingSelectedVehicleEngineAsync(this MainWindow __mainWindow, VehicleSummary vehicle, int? orderId, bool force = false,
        bool startPendingOnly = false, bool persistToOrder = true)
    {
        if (vehicle.Id <= 0 || !string.IsNullOrWhiteSpace(vehicle.Engine)
            || string.IsNullOrWhiteSpace(vehicle.Year) || string.IsNullOrWhiteSpace(vehicle.Make)
            || string.IsNullOrWhiteSpace(vehicle.Model))
            return MissingEngineResolutionOutcome.NotRequired;

        // Vehicle 42 with no order gives "42:0" and with order 7 gives "42:7", so declining on one
        // order does not suppress the prompt on another.
        var contextKey = $"{vehicle.Id}:{orderId ?? 0}";
        if (!force && string.Equals(__mainWindow.missingEnginePromptDismissedKey, contextKey, StringComparison.Ordinal))
            return MissingEngineResolutionOutcome.Dismissed;
        if (__mainWindow.requiredEngineChoiceSource is not null)
            return MissingEngineResolutionOutcome.Failed;

        // Snapshot read atomically so that ContextIsCurrent can later tell whether the workspace
        // was replaced during the awaits.
        var workspaceGeneration = Interlocked.Read(in __mainWindow.activeOrderWorkspaceGeneration);
        IReadOnlyList<VehicleCatalogOption> engineOptions;
        try
        {
            engineOptions = await __mainWindow.prefetch.GetVehicleCatalogOptionsAsync("engine",
                vehicle.Make, vehicle.Model, vehicle.Year, "", __mainWindow.lifetime.Token);
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"Missing vehicle engine choices could not be loaded. VehicleId={vehicle.Id}; Reason={ex.Message}");
            return MissingEngineResolutionOutcome.NoOptions;
        }

        // Unlike the confirm path, no size filter applies: every non-blank engine is offered,
        // de-duplicated on the trimmed string ignoring case and sorted by display title.
        var choices = engineOptions
            .Where(option => !string.IsNullOrWhiteSpace(option.Engine))
            .GroupBy(option => option.Engine.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(option => option.EngineDisplayTitle, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (choices.Count == 0)
            return MissingEngineResolutionOutcome.NoOptions;
        // Checked again because another prompt may have opened while the options were loading.
        if (__mainWindow.requiredEngineChoiceSource is not null)
            return MissingEngineResolutionOutcome.Failed;
        // All three must hold: the same workspace generation, the selected vehicle still has this
        // id, and the active order equals orderId, where null matches only null.
        bool ContextIsCurrent()
            => __mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration)
               && __mainWindow.selectedVehicle?.Id == vehicle.Id
               && __mainWindow.activeOrderId == orderId;
        if (!ContextIsCurrent())
            return MissingEngineResolutionOutcome.ContextChanged;

        // The overlay opens here, before CompleteAsync awaits it, so the pick task exists whether
        // or not the caller waits for the outcome.
        var pick = __mainWindow.ShowRequiredEngineChoiceAsync(vehicle, choices,
            "VEHICLE DETAILS",
            "Choose this vehicle's engine",
            "PitPro found catalog engines for "
            + ProductNavigationPolicy.CompactJoin(new[] { vehicle.Year, vehicle.Make, vehicle.Model })
            + ". Choose the exact engine shown on the vehicle or emissions label. Nothing is guessed, and work can continue if you are not sure.",
            "Not sure — leave engine blank");
        // startPendingOnly opens the prompt and returns at once; the operator's choice is then
        // saved when the prompt closes.
        if (startPendingOnly)
        {
            // The discarded task still runs to the end, and CompleteAsync catches its own save
            // errors.
            _ = CompleteAsync();
            return MissingEngineResolutionOutcome.EditorOpened;
        }
        return await CompleteAsync();

        // Rechecks the context after the pick and after the save, so nothing is written to the
        // window once the operator has moved to another workspace, vehicle or order.
        async Task<MissingEngineResolutionOutcome> CompleteAsync()
        {
            var chosen = await pick;
            if (chosen is null)
            {
                // Recording the key makes later calls without force return Dismissed at once for
                // this vehicle and order.
                __mainWindow.missingEnginePromptDismissedKey = contextKey;
                __mainWindow.FooterRight = "Engine was left blank. Work can continue; choose Engine Edit when the exact variant is known.";
                return MissingEngineResolutionOutcome.Dismissed;
            }
            if (!ContextIsCurrent())
                return MissingEngineResolutionOutcome.ContextChanged;

            try
            {
                var updated = await __mainWindow.api.ConfirmMissingVehicleEngineAsync(vehicle, chosen, __mainWindow.lifetime.Token);
                if (!ContextIsCurrent())
                    return MissingEngineResolutionOutcome.ContextChanged;
                var confirmed = updated with
                {
                    Odometer = vehicle.Odometer,
                    CustomerId = vehicle.CustomerId > 0 ? vehicle.CustomerId : updated.CustomerId,
                    CustomerName = MainWindow.FirstNonBlank(updated.CustomerName, vehicle.CustomerName),
                    Plate = MainWindow.FirstNonBlank(updated.Plate, vehicle.Plate),
                    PlateState = MainWindow.FirstNonBlank(updated.PlateState, vehicle.PlateState),
                    Engine = chosen.Engine
                };
                // The selected vehicle is replaced only after a successful save with the context
                // still current.
                __mainWindow.selectedVehicle = confirmed;
                // persistToOrder false leaves the open order's ribbon as it is.
                if (persistToOrder && orderId is > 0)
                    __mainWindow.UpdateOpenOrderRibbonAfterVehicleIdentityEdit(orderId.Value, confirmed);
                // Cleared so that a later blank engine in any context prompts again.
                __mainWindow.missingEnginePromptDismissedKey = "";
                __mainWindow.ApplySavedDriveToCustomerVehicleChoices(confirmed);
                __mainWindow.FooterRight = "Engine saved as " + chosen.EngineDisplayTitle + ". Vehicle fitments are refreshing.";
                __mainWindow.RefreshShell(false);
                return MissingEngineResolutionOutcome.Saved;
            }
            catch (Exception ex)
            {
                FileLogger.Warning($"Missing vehicle engine could not be saved. VehicleId={vehicle.Id}; Engine={chosen.Engine}; Reason={ex.Message}");
                // A failed save also records the key, so the prompt does not reopen by itself
                // unless force is passed.
                __mainWindow.missingEnginePromptDismissedKey = contextKey;
                __mainWindow.FooterRight = "Engine was not changed. Work can continue; try Engine Edit again.";
                return MissingEngineResolutionOutcome.Failed;
            }
        }

    }
    /// <summary>
    /// Replaces the choice list and texts, then stores a new source in requiredEngineChoiceSource.
    /// Callers check that field beforehand because a source stored earlier would be overwritten
    /// here. The vehicle label is the display name, or else year, make and model joined.
    /// </summary>
    internal static Task<VehicleCatalogOption?> ShowRequiredEngineChoiceAsync(this MainWindow __mainWindow, VehicleSummary vehicle, IReadOnlyList<VehicleCatalogOption> choices,
        string eyebrow = "VEHICLE FITMENT",
        string title = "Confirm engine variant",
        string prompt = "PitPro found more than one catalog engine with the same size. Select the vehicle's exact fuel variant so oil capacity and product fitments are correct.",
        string cancelText = "Not sure — enter capacity manually")
    {
        __mainWindow.RequiredEngineChoices.Clear();
        foreach (var choice in choices)
            __mainWindow.RequiredEngineChoices.Add(choice);
        __mainWindow.requiredEngineChoiceEyebrow = eyebrow;
        __mainWindow.requiredEngineChoiceTitle = title;
        __mainWindow.requiredEngineChoicePrompt = prompt;
        __mainWindow.requiredEngineChoiceCancelText = cancelText;
        __mainWindow.requiredEngineChoiceVehicle = MainWindow.FirstNonBlank(vehicle.DisplayName, ProductNavigationPolicy.CompactJoin(new[] { vehicle.Year, vehicle.Make, vehicle.Model }));
        // RunContinuationsAsynchronously keeps the awaiting workflow from running inline inside
        // TrySetResult, so the click handler's completion code finishes first.
        var completion = new TaskCompletionSource<VehicleCatalogOption?>(TaskCreationOptions.RunContinuationsAsynchronously);
        __mainWindow.requiredEngineChoiceSource = completion;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredEngineChoiceEyebrow));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredEngineChoiceTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredEngineChoicePrompt));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredEngineChoiceCancelText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredEngineChoiceVehicle));
        // Raised last, after the texts and the source are in place.
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredEngineChoiceOverlayVisibility));
        return completion.Task;
    }
    /// <summary>
    /// Only a Button whose Tag holds a VehicleCatalogOption completes the prompt; other senders are
    /// ignored.
    /// </summary>
    internal static void RequiredEngineChoice_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: VehicleCatalogOption option })
            __mainWindow.CompleteRequiredEngineChoice(option);
    }
    internal static void RequiredEngineChoiceCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e) => __mainWindow.CompleteRequiredEngineChoice(null);
    /// <summary>
    /// The field is cleared before the result is set, so a continuation that opens a new prompt
    /// does not find this one pending. A second click finds a null source and does nothing.
    /// </summary>
    internal static void CompleteRequiredEngineChoice(this MainWindow __mainWindow, VehicleCatalogOption? option)
    {
        var source = __mainWindow.requiredEngineChoiceSource;
        __mainWindow.requiredEngineChoiceSource = null;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredEngineChoiceOverlayVisibility));
        source?.TrySetResult(option);
    }
    /// <summary>
    /// Each choice passes through NormalizeOneScreenDriveType, then blank results are dropped and
    /// case-insensitive duplicates collapse to the first. The vehicle label falls back to "Decoded
    /// vehicle".
    /// </summary>
    internal static Task<string?> ShowRequiredDriveChoiceAsync(this MainWindow __mainWindow, VehicleSummary vehicle, IReadOnlyList<string> choices)
    {
        __mainWindow.RequiredDriveChoices.Clear();
        foreach (var choice in choices.Select(value => MainWindow.NormalizeOneScreenDriveType(value)).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase))
            __mainWindow.RequiredDriveChoices.Add(choice);

        __mainWindow.requiredDriveChoiceVehicle = MainWindow.FirstNonBlank(vehicle.DisplayName, "Decoded vehicle");
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        __mainWindow.requiredDriveChoiceSource = completion;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredDriveChoiceVehicle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredDriveChoiceOverlayVisibility));
        return completion.Task;
    }
    internal static void RequiredDriveChoice_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string drive })
            __mainWindow.CompleteRequiredDriveChoice(drive);
    }
    internal static void RequiredDriveChoiceCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e) => __mainWindow.CompleteRequiredDriveChoice(null);
    internal static void CompleteRequiredDriveChoice(this MainWindow __mainWindow, string? driveType)
    {
        var source = __mainWindow.requiredDriveChoiceSource;
        __mainWindow.requiredDriveChoiceSource = null;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredDriveChoiceOverlayVisibility));
        source?.TrySetResult(driveType);
    }
    /// <summary>
    /// The result is true for yes, false for no and null for cancel. The comparison panel is
    /// optional. neutralText and cancelLabel are the other callers' names for cancelText; a subtitle is
    /// shown as the first line of the prompt.
    /// </summary>
    internal static Task<bool?> ShowDriveChoiceAsync(this MainWindow __mainWindow, string prompt, string yesText, string noText,
        string eyebrow = "VEHICLE FITMENT", string title = "Choose vehicle drive type",
        MainWindow.DriveChoiceComparison? comparison = null, string cancelText = "Cancel",
        string? subtitle = null, string? neutralText = null, string? cancelLabel = null)
    {
        // neutralText wins over cancelLabel, which wins over cancelText; only null counts as
        // absent, so an empty neutralText still wins. For example, a null neutralText with
        // cancelLabel "Skip" gives "Skip".
        cancelText = neutralText ?? cancelLabel ?? cancelText;
        // A subtitle "Sedan" with prompt "Pick" becomes "Sedan", a blank line, then "Pick".
        if (!string.IsNullOrWhiteSpace(subtitle)) prompt = subtitle + Environment.NewLine + Environment.NewLine + prompt;
        // Resets the notice mode that ShowDriveNoticeAsync sets on the same overlay.
        __mainWindow.driveChoiceNoticeMode = false;
        __mainWindow.driveChoiceEyebrow = eyebrow;
        __mainWindow.driveChoiceTitle = title;
        __mainWindow.driveChoicePrompt = prompt;
        __mainWindow.driveChoiceYesText = yesText;
        __mainWindow.driveChoiceNoText = noText;
        __mainWindow.driveChoiceCancelText = cancelText;
        __mainWindow.driveChoiceComparison = comparison;
        var completion = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // driveChoiceSource is shared with ShowDriveNoticeAsync, and the one overlay serves both.
        __mainWindow.driveChoiceSource = completion;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceEyebrow));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoicePrompt));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceYesText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceNoText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceCancelText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceSecondaryActionsVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceButtonColumns));
        __mainWindow.NotifyDriveChoiceComparisonBindings();
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceOverlayVisibility));
        return completion.Task;
    }
    /// <summary>
    /// Reuses the drive overlay with "OK" as its only label and awaits the same source; the bool
    /// result is discarded, so any completion just closes the notice.
    /// </summary>
    internal static async Task ShowDriveNoticeAsync(this MainWindow __mainWindow, string prompt, string eyebrow, string title)
    {
        __mainWindow.driveChoiceNoticeMode = true;
        __mainWindow.driveChoiceEyebrow = eyebrow;
        __mainWindow.driveChoiceTitle = title;
        __mainWindow.driveChoicePrompt = prompt;
        __mainWindow.driveChoiceYesText = "OK";
        __mainWindow.driveChoiceNoText = "";
        __mainWindow.driveChoiceCancelText = "";
        __mainWindow.driveChoiceComparison = null;
        var completion = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
        __mainWindow.driveChoiceSource = completion;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceEyebrow));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoicePrompt));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceYesText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceSecondaryActionsVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceButtonColumns));
        __mainWindow.NotifyDriveChoiceComparisonBindings();
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceOverlayVisibility));
        await completion.Task;
    }
    /// <summary>
    /// Called by both show methods after driveChoiceComparison is assigned, so the comparison
    /// panel's bindings refresh as a group.
    /// </summary>
    internal static void NotifyDriveChoiceComparisonBindings(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceComparisonVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceDialogWidth));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceCustomerName));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceCustomerPhone));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceCustomerEmail));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceCustomerAddress));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceVehicleName));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceVehiclePlate));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceVehicleVin));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceVehicleCustomer));
    }
    internal static void DriveChoiceYes_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e) => __mainWindow.CompleteDriveChoice(true);
    internal static void DriveChoiceNo_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e) => __mainWindow.CompleteDriveChoice(false);
    internal static void DriveChoiceCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e) => __mainWindow.CompleteDriveChoice(null);
    /// <summary>
    /// Extracts the size before "L" and a cylinder count, as text. "3.5L V6 DOHC" gives ("3.5",
    /// "6"), "2.0L 4 Cyl" gives ("2.0", "4"), and "Electric" gives ("", "").
    /// </summary>
    internal static (string Size, string Layout) EngineFitmentIdentityParts(string? value)
    {
        string decimalSize(string text) => Regex.Match(text ?? "", @"(?<v>\d+(?:\.\d+)?)\s*L\b",
            RegexOptions.IgnoreCase).Groups["v"].Value;
        string parsedCylinderLayout(string text) => Regex.Match(text ?? "", @"\b(?<v>\d{1,2})\s*CYL(?:INDER)?S?\b",
            RegexOptions.IgnoreCase).Groups["v"].Value;
        string prefixedCylinderLayout(string text) => Regex.Match(text ?? "", @"\b[VILWH]\s*(?<v>\d{1,2})\b",
            RegexOptions.IgnoreCase).Groups["v"].Value;
        // A count written with "cyl" or "cylinder(s)" takes priority over a letter prefix such as
        // V, I, L, W or H.
        var layout = MainWindow.FirstNonBlank(parsedCylinderLayout(value ?? ""), prefixedCylinderLayout(value ?? ""));
        return (decimalSize(value ?? ""), layout);
    }
}
