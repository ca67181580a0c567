/*
 * Confirms or fills in a vehicle's engine by showing the user catalog engine options in an
 * in-window overlay and saving the pick through the API; the same file drives the drive-type
 * overlays. Each overlay is a TaskCompletionSource stored on the MainWindow. A Show method fills
 * the bound fields, raises property-change notifications and returns the source's task. A click
 * handler later calls a Complete method that clears the field and then sets the result. While
 * requiredEngineChoiceSource is non-null an engine overlay is pending, so both engine paths return
 * early instead of opening a second one.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

internal static class VehicleFitmentController
{
    /// <summary>
    /// Returns the vehicle with a confirmed engine variant, or null when there is nothing to
    /// confirm, the catalog cannot be loaded, the user cancels or the save fails. Callers read null
    /// as "enter capacity manually".
    /// </summary>
    internal static async Task<VehicleSummary?> TryConfirmCatalogEngineVariantAsync(this MainWindow __mainWindow, VehicleSummary vehicle)
    {
        // The saved engine text is what catalog variants are matched against, so a saved id and
        // non-blank year, make, model and engine are all required.
        if (vehicle.Id <= 0 || string.IsNullOrWhiteSpace(vehicle.Year) || string.IsNullOrWhiteSpace(vehicle.Make) ||
            string.IsNullOrWhiteSpace(vehicle.Model) || string.IsNullOrWhiteSpace(vehicle.Engine))
        {
            return null;
        }

        IReadOnlyList<VehicleCatalogOption> engines;
        try
        {
            // Any exception here, including cancellation through the window's lifetime token, is
            // logged and ends the attempt with null rather than propagating.
            engines = await __mainWindow.prefetch.GetVehicleCatalogOptionsAsync("engine", vehicle.Make, vehicle.Model, vehicle.Year, "", __mainWindow.lifetime.Token);
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"Catalog engine variants could not be loaded for missing oil fitment: {ex.Message}");
            return null;
        }

        // Keeps options whose parsed displacement equals the saved one, with cylinders agreeing
        // when both are known, then keeps the first option per engine text ignoring case. Example:
        // a saved "2.0L I4" keeps "2.0L 4 Cyl Gas" and "2.0L I4 Flex" but drops "2.5L I4".
        var variants = engines
            .Where(option => EngineChoiceMatchesSavedIdentity(vehicle.Engine, option.Engine))
            .GroupBy(option => option.Engine, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        if (variants.Count == 0)
        {
            return null;
        }

        // This is checked after the catalog await because another overlay may have opened
        // meanwhile. Showing again would overwrite the pending source, and the first caller's task
        // would then never complete.
        if (__mainWindow.requiredEngineChoiceSource is not null)
        {
            return null;
        }

        var chosen = await __mainWindow.ShowRequiredEngineChoiceAsync(vehicle, variants);
        if (chosen is null)
        {
            __mainWindow.FooterRight = "Engine variant was not confirmed. Enter capacity manually or verify the vehicle.";
            return null;
        }

        try
        {
            // Saves the full profile with the chosen engine. The chosen trim is used only when it
            // is non-blank; otherwise the vehicle's existing trim is kept.
            var saved = await __mainWindow.api.CompleteVehicleProfileAsync(
                vehicle, vehicle.Year, vehicle.Make, vehicle.Model,
                string.IsNullOrWhiteSpace(chosen.Trim) ? vehicle.Trim : chosen.Trim,
                chosen.Engine, vehicle.DriveType, vehicle.Vin, __mainWindow.lifetime.Token);
            // Merges local values into the server copy. Odometer always comes from the local
            // vehicle, and the local customer id wins only when it is positive. Name, plate and
            // plate state prefer the saved non-blank value, and engine is forced to the chosen
            // text.
            var corrected = saved with
            {
                Odometer = vehicle.Odometer,
                CustomerId = vehicle.CustomerId > 0 ? vehicle.CustomerId : saved.CustomerId,
                CustomerName = MainWindow.FirstNonBlank(saved.CustomerName, vehicle.CustomerName),
                Plate = MainWindow.FirstNonBlank(saved.Plate, vehicle.Plate),
                PlateState = MainWindow.FirstNonBlank(saved.PlateState, vehicle.PlateState),
                Engine = chosen.Engine
            };
            OneScreenVehicleIdentityController.ApplySavedDriveToCustomerVehicleChoices(__mainWindow, corrected);
            __mainWindow.FooterRight = $"Engine confirmed as {chosen.EngineDisplayTitle}.";
            return corrected;
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"Catalog engine correction could not be saved. VehicleId={vehicle.Id}; Reason={ex.Message}");
            __mainWindow.FooterRight = "Engine confirmation could not be saved. Enter capacity manually or retry online.";
            return null;
        }
    }

    /// <summary>
    /// Matches only when both strings yield a displacement and the two are textually equal ignoring
    /// case. Cylinders must also agree unless either side has none. The comparison is on text, so
    /// "2.0L" and "2L" do not match, while "2.0L" matches "2.0L V6" because the saved side has no
    /// cylinder count.
    /// </summary>
    internal static bool EngineChoiceMatchesSavedIdentity(string savedEngine, string candidateEngine)
    {
        var saved = ParseEngineIdentity(savedEngine);
        var candidate = ParseEngineIdentity(candidateEngine);
        return saved.Displacement.Length > 0 &&
            candidate.Displacement.Length > 0 &&
            string.Equals(saved.Displacement, candidate.Displacement, StringComparison.OrdinalIgnoreCase) &&
            (saved.Cylinders.Length == 0 || candidate.Cylinders.Length == 0 || string.Equals(saved.Cylinders, candidate.Cylinders, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Runs only for a saved vehicle whose engine is blank and whose year, make and model are
    /// known. It reports each way the attempt ends as an outcome value. force bypasses the
    /// remembered dismissal for the current vehicle and order.
    /// </summary>
    internal static async Task<MissingEngineResolutionOutcome> TryResolveMissingSelectedVehicleEngineAsync(
        this MainWindow __mainWindow, VehicleSummary vehicle, int? orderId, bool force = false)
    {
        if (vehicle.Id <= 0 || !string.IsNullOrWhiteSpace(vehicle.Engine) || string.IsNullOrWhiteSpace(vehicle.Year) ||
            string.IsNullOrWhiteSpace(vehicle.Make) || string.IsNullOrWhiteSpace(vehicle.Model))
        {
            return MissingEngineResolutionOutcome.NotRequired;
        }

        // A null order id becomes 0, so vehicle 42 with no order gives "42:0". A stored key
        // suppresses the prompt for that exact vehicle and order pair.
        var contextKey = $"{vehicle.Id}:{orderId.GetValueOrDefault()}";
        if (!force && string.Equals(__mainWindow.missingEnginePromptDismissedKey, contextKey, StringComparison.Ordinal))
        {
            return MissingEngineResolutionOutcome.Dismissed;
        }
        if (__mainWindow.requiredEngineChoiceSource is not null)
        {
            return MissingEngineResolutionOutcome.Failed;
        }

        IReadOnlyList<VehicleCatalogOption> engines;
        try
        {
            engines = await __mainWindow.prefetch.GetVehicleCatalogOptionsAsync("engine", vehicle.Make, vehicle.Model, vehicle.Year, "", __mainWindow.lifetime.Token);
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"Missing vehicle engine choices could not be loaded. VehicleId={vehicle.Id}; Reason={ex.Message}");
            // A load failure is reported as NoOptions, the same as an empty catalog, not as
            // Failed.
            return MissingEngineResolutionOutcome.NoOptions;
        }

        // Unlike variant confirmation, every non-blank engine is offered. Options are deduplicated
        // by trimmed text ignoring case and sorted by display title.
        var choices = engines
            .Where(option => !string.IsNullOrWhiteSpace(option.Engine))
            .GroupBy(option => option.Engine.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(option => option.EngineDisplayTitle, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (choices.Count == 0)
        {
            return MissingEngineResolutionOutcome.NoOptions;
        }
        // Checked again because an overlay may have opened during the catalog await.
        if (__mainWindow.requiredEngineChoiceSource is not null)
        {
            return MissingEngineResolutionOutcome.Failed;
        }
        // If the user switched vehicle or order during the load, nothing is shown. A null
        // selectedVehicle also counts as changed, because null never equals the id.
        if (__mainWindow.selectedVehicle?.Id != vehicle.Id || __mainWindow.activeOrderId != orderId)
        {
            return MissingEngineResolutionOutcome.ContextChanged;
        }

        var chosen = await __mainWindow.ShowRequiredEngineChoiceAsync(
            vehicle,
            choices,
            eyebrow: "VEHICLE DETAILS",
            title: "Choose this vehicle's engine",
            prompt: $"PitPro found catalog engines for {ProductNavigationPolicy.CompactJoin(vehicle.Year, vehicle.Make, vehicle.Model)}. Choose the exact engine shown on the vehicle or emissions label. Nothing is guessed, and work can continue if you are not sure.",
            cancelText: "Not sure — leave engine blank");
        if (chosen is null)
        {
            // Remembering the key stops this prompt from reappearing for the same vehicle and
            // order unless force is passed.
            __mainWindow.missingEnginePromptDismissedKey = contextKey;
            __mainWindow.FooterRight = "Engine was left blank. Work can continue; choose Engine Edit when the exact variant is known.";
            return MissingEngineResolutionOutcome.Dismissed;
        }
        // The context is checked again after the dialog and again after the save, so a late result
        // is never applied to a different selection.
        if (__mainWindow.selectedVehicle?.Id != vehicle.Id || __mainWindow.activeOrderId != orderId)
        {
            return MissingEngineResolutionOutcome.ContextChanged;
        }

        try
        {
            var saved = await __mainWindow.api.ConfirmMissingVehicleEngineAsync(vehicle, chosen, __mainWindow.lifetime.Token);
            if (__mainWindow.selectedVehicle?.Id != vehicle.Id || __mainWindow.activeOrderId != orderId)
            {
                return MissingEngineResolutionOutcome.ContextChanged;
            }

            var corrected = saved with
            {
                Odometer = vehicle.Odometer,
                CustomerId = vehicle.CustomerId > 0 ? vehicle.CustomerId : saved.CustomerId,
                CustomerName = MainWindow.FirstNonBlank(saved.CustomerName, vehicle.CustomerName),
                Plate = MainWindow.FirstNonBlank(saved.Plate, vehicle.Plate),
                PlateState = MainWindow.FirstNonBlank(saved.PlateState, vehicle.PlateState),
                Engine = chosen.Engine
            };
            // Clearing the dismissed key after a successful save lets later missing-engine prompts
            // show for any context.
            __mainWindow.selectedVehicle = corrected;
            __mainWindow.missingEnginePromptDismissedKey = "";
            OneScreenVehicleIdentityController.ApplySavedDriveToCustomerVehicleChoices(__mainWindow, corrected);
            __mainWindow.FooterRight = $"Engine saved as {chosen.EngineDisplayTitle}. Vehicle fitments are refreshing.";
            ShellPresentationController.RefreshShell(__mainWindow, false);
            return MissingEngineResolutionOutcome.Saved;
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"Missing vehicle engine could not be saved. VehicleId={vehicle.Id}; Engine={chosen.Engine}; Reason={ex.Message}");
            // A failed save also stores the key, so the prompt does not immediately repeat for
            // this vehicle and order.
            __mainWindow.missingEnginePromptDismissedKey = contextKey;
            __mainWindow.FooterRight = "Engine was not changed. Work can continue; retry Engine Edit when online.";
            return MissingEngineResolutionOutcome.Failed;
        }
    }

    /// <summary>
    /// Does not check for an existing pending source; callers do that. The overlay visibility is
    /// raised last, after every bound text is set. The vehicle label falls back to a compact year,
    /// make and model join when DisplayName is blank. RunContinuationsAsynchronously keeps the
    /// awaiting code from running inside TrySetResult on the click handler's stack.
    /// </summary>
    internal static Task<VehicleCatalogOption?> ShowRequiredEngineChoiceAsync(this MainWindow __mainWindow, VehicleSummary vehicle, IReadOnlyList<VehicleCatalogOption> choices, string eyebrow = "VEHICLE FITMENT", string title = "Confirm engine variant", string prompt = "PitPro found more than one catalog engine with the same size. Select the vehicle's exact fuel variant so oil capacity and product fitments are correct.", string cancelText = "Not sure — enter capacity manually")
    {
        __mainWindow.RequiredEngineChoices.Clear();
        foreach (var choice in choices) __mainWindow.RequiredEngineChoices.Add(choice);
        __mainWindow.requiredEngineChoiceEyebrow = eyebrow;
        __mainWindow.requiredEngineChoiceTitle = title;
        __mainWindow.requiredEngineChoicePrompt = prompt;
        __mainWindow.requiredEngineChoiceCancelText = cancelText;
        __mainWindow.requiredEngineChoiceVehicle = MainWindow.FirstNonBlank(vehicle.DisplayName, ProductNavigationPolicy.CompactJoin(vehicle.Year, vehicle.Make, vehicle.Model));
        __mainWindow.requiredEngineChoiceSource = new TaskCompletionSource<VehicleCatalogOption?>(TaskCreationOptions.RunContinuationsAsynchronously);
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredEngineChoiceEyebrow));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredEngineChoiceTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredEngineChoicePrompt));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredEngineChoiceCancelText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredEngineChoiceVehicle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredEngineChoiceOverlayVisibility));
        return __mainWindow.requiredEngineChoiceSource.Task;
    }

    internal static void RequiredEngineChoice_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        // The chosen option travels in the button's Tag; clicks from any other sender are ignored.
        if (sender is Button { Tag: VehicleCatalogOption option })
        {
            __mainWindow.CompleteRequiredEngineChoice(option);
        }
    }

    internal static void RequiredEngineChoiceCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.CompleteRequiredEngineChoice(null);
    }

    /// <summary>
    /// The field is cleared before the result is set, so code resuming from the await sees no
    /// pending overlay and may open a new one. A second click finds a null source and does nothing.
    /// </summary>
    internal static void CompleteRequiredEngineChoice(this MainWindow __mainWindow, VehicleCatalogOption? option)
    {
        var source = __mainWindow.requiredEngineChoiceSource;
        __mainWindow.requiredEngineChoiceSource = null;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredEngineChoiceOverlayVisibility));
        source?.TrySetResult(option);
    }

    /// <summary>
    /// Drive values are normalized, blanks are dropped and duplicates are removed ignoring case,
    /// keeping the first. The label falls back to "Decoded vehicle".
    /// </summary>
    internal static Task<string?> ShowRequiredDriveChoiceAsync(this MainWindow __mainWindow, VehicleSummary vehicle, IReadOnlyList<string> choices)
    {
        __mainWindow.RequiredDriveChoices.Clear();
        foreach (var choice in choices
                     .Select(value => MainWindow.NormalizeOneScreenDriveType(value))
                     .Where(value => !string.IsNullOrWhiteSpace(value))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            __mainWindow.RequiredDriveChoices.Add(choice);
        }
        __mainWindow.requiredDriveChoiceVehicle = MainWindow.FirstNonBlank(vehicle.DisplayName, "Decoded vehicle");
        __mainWindow.requiredDriveChoiceSource = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredDriveChoiceVehicle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredDriveChoiceOverlayVisibility));
        return __mainWindow.requiredDriveChoiceSource.Task;
    }

    internal static void RequiredDriveChoice_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string driveType })
        {
            __mainWindow.CompleteRequiredDriveChoice(driveType);
        }
    }

    internal static void RequiredDriveChoiceCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.CompleteRequiredDriveChoice(null);
    }

    internal static void CompleteRequiredDriveChoice(this MainWindow __mainWindow, string? driveType)
    {
        var source = __mainWindow.requiredDriveChoiceSource;
        __mainWindow.requiredDriveChoiceSource = null;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RequiredDriveChoiceOverlayVisibility));
        source?.TrySetResult(driveType);
    }

    /// <summary>
    /// Resolves to true, false or null for the yes, no and cancel buttons. Completion happens in
    /// OneScreenVehicleIdentityController.CompleteDriveChoice, which the click handlers below call.
    /// Notice mode is turned off so the secondary buttons can show.
    /// </summary>
    internal static Task<bool?> ShowDriveChoiceAsync(
        this MainWindow __mainWindow,
        string prompt,
        string yesText,
        string noText,
        string eyebrow = "VEHICLE FITMENT",
        string title = "Choose vehicle drive type",
        MainWindow.DriveChoiceComparison? comparison = null,
        string cancelText = "Cancel")
    {
        __mainWindow.driveChoiceNoticeMode = false;
        __mainWindow.driveChoiceEyebrow = eyebrow;
        __mainWindow.driveChoiceTitle = title;
        __mainWindow.driveChoicePrompt = prompt;
        __mainWindow.driveChoiceYesText = yesText;
        __mainWindow.driveChoiceNoText = noText;
        __mainWindow.driveChoiceCancelText = cancelText;
        __mainWindow.driveChoiceComparison = comparison;
        __mainWindow.driveChoiceSource = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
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
        return __mainWindow.driveChoiceSource.Task;
    }

    /// <summary>
    /// Reuses the drive-choice overlay as a single OK notice. It blanks the other button texts and
    /// the comparison, and waits on the same source the yes handler completes.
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
        __mainWindow.driveChoiceSource = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceEyebrow));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoicePrompt));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceYesText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceSecondaryActionsVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceButtonColumns));
        __mainWindow.NotifyDriveChoiceComparisonBindings();
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceOverlayVisibility));
        await __mainWindow.driveChoiceSource.Task;
    }

    /// <summary>
    /// Both drive overlays call this after setting driveChoiceComparison, so every binding derived
    /// from it refreshes together.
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

    internal static void DriveChoiceYes_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        OneScreenVehicleIdentityController.CompleteDriveChoice(__mainWindow, true);
    }

    internal static void DriveChoiceNo_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        OneScreenVehicleIdentityController.CompleteDriveChoice(__mainWindow, false);
    }

    internal static void DriveChoiceCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        OneScreenVehicleIdentityController.CompleteDriveChoice(__mainWindow, null);
    }

    /// <summary>
    /// Pulls a displacement from a number followed by "L", and a cylinder count from "N
    /// CYL"/"CYLINDERS" or else from a layout letter followed by digits. Example: "3.5L V6 Gas"
    /// gives ("3.5", "6") and "2.4L 4 Cyl" gives ("2.4", "4"). Parts that are missing, or a null
    /// input, give empty strings.
    /// </summary>
    internal static (string Displacement, string Cylinders) ParseEngineIdentity(string? value)
    {
        var text = value ?? "";
        var displacement = Regex.Match(text, @"(?<v>\d+(?:\.\d+)?)\s*L\b", RegexOptions.IgnoreCase).Groups["v"].Value;
        var cylinderCount = Regex.Match(text, @"\b(?<v>\d{1,2})\s*CYL(?:INDER)?S?\b", RegexOptions.IgnoreCase).Groups["v"].Value;
        var layoutCount = Regex.Match(text, @"\b[VILWH]\s*(?<v>\d{1,2})\b", RegexOptions.IgnoreCase).Groups["v"].Value;
        return (displacement, MainWindow.FirstNonBlank(cylinderCount, layoutCount));
    }
}
