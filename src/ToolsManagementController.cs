/*
 * These extension methods switch MainWindow between its tools, time clock, team access, shifts,
 * management, report and preferred-brand screens, and run the actions offered on those screens. To
 * show a screen, the code asks the window's workflow object for that screen (ToolsScreen,
 * TimeClockScreen, ShiftsScreen and others) for a state or a load, copies titles, flags, column
 * count and cards onto the window, then calls RefreshShell. Async screens draw a placeholder
 * first, await the api with window.lifetime.Token, then replace the cards or write the outcome to
 * FooterRight. Changes such as timecard actions, team access edits and the report cost basis check
 * the role, validate, raise a busy or saving flag that a finally block clears, and reload the
 * affected list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Documents;

namespace MelreVo;

/// <summary>
/// All state lives on MainWindow and its workflow objects, so this class keeps no fields of its
/// own.
/// </summary>
internal static class ToolsManagementController
{
    /// <summary>
    /// ToolsScreen builds the tools menu from the custom-sticker flag and four window colors, and
    /// the result replaces the whole visible screen.
    /// </summary>
    internal static void ShowTools(this MainWindow window)
    {
        window.ApplyToolsWorkspaceState(
            window.ToolsScreen.CreateMenuState(
                window.showCustomSticker,
                window.green,
                window.blue,
                window.purple,
                window.orange));
    }

    internal static void ShowPartsLookup(this MainWindow window)
    {
        // The parts lookup state comes from a static ToolsWorkflow factory, so it takes no window
        // colors, unlike the other tool screens.
        window.ApplyToolsWorkspaceState(ToolsWorkflow.CreatePartsLookupState());
    }

    internal static void ShowMockParts(this MainWindow window, string query)
    {
        // The mock list replaces the current cards rather than adding to them.
        window.Cards.Clear();
        foreach (ProductSummary product in ToolsWorkflow.BuildMockParts())
        {
            // Products in stock get a green card and all others an orange one.
            window.Cards.Add(window.ProductCard("filter-product", product, product.InStock ? window.green : window.orange, null));
        }

        window.RefreshShell(true);
    }

    internal static void ShowObd2Lookup(this MainWindow window)
    {
        window.ApplyToolsWorkspaceState(window.ToolsScreen.CreateObdLookupState(window.orange));
    }

    internal static void ShowObd2Scanner(this MainWindow window)
    {
        window.ApplyToolsWorkspaceState(
            window.ToolsScreen.CreateObdScannerState(window.orange, window.red, window.blue));
    }

    internal static async Task LoadObd2ResultAsync(this MainWindow window, string code)
    {
        // The lookup runs inside WithBusyAsync under the label "Looking up code".
        await window.WithBusyAsync("Looking up code", async () =>
        {
            Obd2CodeResult result = await window.ToolsScreen.LookupObd2Async(
                window.api,
                code,
                window.lifetime.Token);
            // The detail screen opens only after the lookup returns, so a failed lookup never
            // reaches it.
            window.ShowObd2Detail(result);
        }, false, false, false);
    }

    internal static void ShowObd2Detail(this MainWindow window, Obd2CodeResult result)
    {
        window.ApplyToolsWorkspaceState(window.ToolsScreen.CreateObdDetailState(result, window.red));
    }

    internal static void PrintObd2Report(this MainWindow window)
    {
        // Printing needs a stored lookup result. Without one, the footer asks for a lookup and
        // nothing is printed.
        if (window.currentObd2Result is null)
        {
            window.FooterRight = "Lookup a code first.";
            return;
        }

        Obd2CodeResult result = window.currentObd2Result;
        // The title includes the code, so a result for P0300 prints as "Check Engine Diagnostic -
        // P0300" under the store's business name.
        FlowDocument document = MainWindow.NewA4Document(
            window.PrintBusinessName(),
            $"Check Engine Diagnostic - {result.Code}",
            "A4");
        // The page is created first, then the result rows are filled into it, and only then is it
        // sent to the printer.
        ObdReportDocumentBuilder.Populate(document, result);
        window.PrintDocument(document, "PitPro POS OBD2 Diagnostic", "report", null, null);
    }

    internal static void ShowInspection(this MainWindow window)
    {
        window.ApplyToolsWorkspaceState(window.ToolsScreen.CreateInspectionState(window.blue));
    }

    /// <summary>
    /// Every field of the state is copied onto the window, so applying a state fully replaces the
    /// previous screen's text, flags and column count.
    /// </summary>
    internal static void ApplyToolsWorkspaceState(this MainWindow window, ToolsWorkspaceState state)
    {
        window.currentScreen = state.Screen;
        window.HeaderTitle = state.HeaderTitle;
        window.ScreenTitle = state.ScreenTitle;
        window.ScreenSubtitle = state.ScreenSubtitle;
        window.InputText = state.InputText;
        window.PrimaryButtonText = state.PrimaryButtonText;
        window.showInput = state.ShowInput;
        window.showInvoice = state.ShowInvoice;
        window.CardColumns = state.CardColumns;
        // The existing Cards collection is cleared and refilled in place rather than reassigned,
        // so anything holding that collection keeps seeing the same instance.
        window.Cards.Clear();
        foreach (ActionCard card in state.Cards)
        {
            window.Cards.Add(card);
        }

        window.RefreshShell(true);
    }

    internal static async Task ShowTimeClockAsync(this MainWindow window)
    {
        // Titles and flags are set before the await so the header changes at once, even while the
        // status is still loading.
        window.currentScreen = "time-clock";
        window.HeaderTitle = "Time Clock";
        window.ScreenTitle = "Your shift";
        window.ScreenSubtitle = "Clock activity is recorded for the signed-in staff member and this store.";
        window.showInput = false;
        window.showInvoice = false;
        window.CardColumns = 2;
        // The loading card is shown and refreshed before the network call so it is visible during
        // the wait.
        window.ApplyTimeClockWorkspaceState(
            TimeClockWorkflow.CreateLoadingState(window.blue));
        window.RefreshShell(true);
        try
        {
            TimeClockStatus status = await window.TimeClockScreen.LoadAsync(window.api, window.lifetime.Token);
            window.RenderTimeClock(status);
        }
        catch (Exception exception)
        {
            // Any failure replaces the loading card with an unavailable state built from the
            // exception, instead of letting the error propagate.
            window.ApplyTimeClockWorkspaceState(
                window.TimeClockScreen.CreateUnavailableState(exception, window.orange, window.blue));
            window.RefreshShell(true);
        }
    }

    internal static void RenderTimeClock(this MainWindow window, TimeClockStatus status)
    {
        // Four colors go to the status builder, which decides which card gets which color.
        window.ApplyTimeClockWorkspaceState(
            window.TimeClockScreen.CreateStatusState(status, window.green, window.blue, window.orange, window.slate));
        window.RefreshShell(true);
    }

    internal static async Task ToggleTimeClockAsync(this MainWindow window)
    {
        // With no status known yet, the screen is loaded instead of toggling, so a toggle is never
        // sent without a shown state.
        if (window.currentTimeClockStatus is null)
        {
            await window.ShowTimeClockAsync();
            return;
        }

        try
        {
            TimeClockStatus status = await window.TimeClockScreen.ToggleAsync(
                window.api,
                window.lifetime.Token);
            window.RenderTimeClock(status);
            // The shift summary is refreshed only after the new status has been rendered.
            await window.RefreshShiftSummaryAsync();
        }
        catch (Exception exception)
        {
            // On failure, the status shown before the attempt stays on screen and only the footer
            // reports the error.
            window.FooterRight = "Time clock did not change: " + exception.Message;
            window.RefreshShell(true);
        }
    }

    /// <summary>
    /// Only the cards and, when present, the footer are touched here. Titles, flags and
    /// RefreshShell are left to the caller, which is why ShowTimeClockAsync sets them itself.
    /// </summary>
    internal static void ApplyTimeClockWorkspaceState(
        this MainWindow window,
        TimeClockWorkspaceState state)
    {
        window.Cards.Clear();
        foreach (ActionCard card in state.Cards)
        {
            window.Cards.Add(card);
        }

        // A blank or whitespace footer message keeps whatever footer was already showing.
        if (!string.IsNullOrWhiteSpace(state.FooterMessage))
        {
            window.FooterRight = state.FooterMessage;
        }
    }

    internal static async Task ShowOwnerWorkforceAsync(this MainWindow window)
    {
        // Users without workforce access are sent to the management screen, where the footer
        // explains why.
        if (!window.CanManageWorkforce())
        {
            window.FooterRight = "Manager access is required to manage store users.";
            window.ShowManagement();
            return;
        }

        window.currentScreen = "workforce";
        window.HeaderTitle = "Team Access";
        window.ScreenTitle = "Users & POS PINs";
        window.ScreenSubtitle = "Create store users, control access, and set secure POS PINs.";
        window.showInput = false;
        window.showInvoice = false;
        window.Cards.Clear();
        // The user list is emptied before loading, so a failed load shows no users at all rather
        // than an older list.
        window.WorkforceScreen.Clear();
        window.RefreshShell(true);

        try
        {
            int count = await window.WorkforceScreen.LoadAsync(window.api, window.lifetime.Token);
            // N0 adds group separators and no decimals, so 1234 users read "1,234 store user(s)
            // loaded." in an en-US culture.
            window.FooterRight = $"{count:N0} store user(s) loaded.";
        }
        catch (Exception exception)
        {
            window.FooterRight = "Team access unavailable: " + exception.Message;
        }

        // The screen is refreshed after both success and failure, since both paths change the
        // footer.
        window.RefreshShell(true);
    }

    internal static async Task ShowShiftsAsync(
        this MainWindow window,
        string range = "current_week",
        DateTime? customFrom = null,
        DateTime? customTo = null)
    {
        if (!window.CanManageWorkforce())
        {
            window.FooterRight = "Manager access is required to review employee shifts.";
            window.ShowManagement();
            return;
        }

        window.currentScreen = "management-shifts";
        window.HeaderTitle = "Shifts";
        window.ScreenTitle = "Employee shifts";
        window.ScreenSubtitle = "Clock-in and clock-out activity for this store.";
        window.showInput = false;
        window.showInvoice = false;
        window.Cards.Clear();
        window.RefreshShell(true);

        // For a custom range, any date not passed in falls back to the dates the shifts screen
        // already holds, so reloading a custom range without arguments keeps the same window.
        // Other ranges pass the arguments through unchanged.
        if (ShiftsWorkflow.NormalizeRange(range) == "custom")
        {
            customFrom ??= window.ShiftsScreen.CustomFromDate;
            customTo ??= window.ShiftsScreen.CustomToDate;
        }

        // Exceptions from this load are not caught here. They reach the caller and skip the footer
        // update below.
        await window.ShiftsScreen.LoadAsync(
            window.api,
            range,
            window.lifetime.Token,
            customFrom,
            customTo);

        window.FooterRight = window.ShiftsScreen.StatusText;
        window.RefreshShell(false);
    }

    internal static async Task ManageRowTechnicianClockAsync(
        this MainWindow window,
        ShiftLedgerRow row)
    {
        if (!window.CanManageWorkforce())
        {
            window.FooterRight = "Manager access is required to manage technician timecards.";
            return;
        }

        ShiftsWorkflow workflow = window.ShiftsScreen;
        EmployeeTimeClockManagementRequest? request =
            workflow.CreateRowTechnicianRequest(row, out string validationMessage);
        if (request is null)
        {
            workflow.SetManagementMessage(validationMessage);
            window.FooterRight = validationMessage;
            return;
        }

        // The busy flag goes up before the api call and is cleared in the finally block, so the
        // screen unlocks even when the call or the reload throws.
        workflow.SetManagementBusy(true);
        workflow.SetManagementMessage("");

        try
        {
            WorkforceMutationResult result = await window.api.ManageEmployeeTimeClockAsync(
                request,
                window.lifetime.Token);
            // A result that is not Ok becomes an exception, so server refusals share the catch
            // path with network errors and show result.Message.
            if (!result.Ok)
            {
                throw new InvalidOperationException(result.Message);
            }

            // The server's message is preferred, and the fixed text is used only when it is blank.
            string successMessage = string.IsNullOrWhiteSpace(result.Message)
                ? "Technician time clock updated."
                : result.Message;
            // The ledger reloads with its current range and custom dates, so the change appears
            // without moving the user's view.
            await workflow.LoadAsync(
                window.api,
                workflow.CurrentRange,
                window.lifetime.Token,
                workflow.CustomFromDate,
                workflow.CustomToDate);
            workflow.SetManagementMessage(successMessage);
            window.FooterRight = successMessage;
        }
        catch (Exception exception)
        {
            workflow.SetManagementMessage(exception.Message);
            window.FooterRight = "Time-clock action failed: " + exception.Message;
        }
        finally
        {
            workflow.SetManagementBusy(false);
        }
    }

    internal static void OpenShiftCorrection(this MainWindow window, ShiftLedgerRow row)
    {
        // A refused row keeps the editor closed; its reason is shown on the screen and the footer.
        if (!window.ShiftsScreen.OpenCorrectionEditor(row))
        {
            window.FooterRight = window.ShiftsScreen.ManagementMessage;
        }
    }

    internal static void CloseShiftCorrection(this MainWindow window)
    {
        // Closing only resets the shifts workflow's editor, without touching window fields or
        // calling RefreshShell here.
        window.ShiftsScreen.CloseCorrectionEditor();
    }

    internal static async Task SaveShiftCorrectionAsync(this MainWindow window)
    {
        if (!window.CanManageWorkforce())
        {
            window.FooterRight = "Manager access is required to correct technician timecards.";
            return;
        }

        ShiftsWorkflow workflow = window.ShiftsScreen;
        EmployeeTimeClockManagementRequest? request =
            workflow.CreateCorrectionRequest(out string validationMessage);
        if (request is null)
        {
            workflow.SetCorrectionMessage(validationMessage);
            return;
        }

        // While the saving flag is up, the editor can show its saving state. The finally block
        // lowers the flag on every path.
        workflow.SetCorrectionSaving(true);
        workflow.SetCorrectionMessage("");

        try
        {
            WorkforceMutationResult result = await window.api.ManageEmployeeTimeClockAsync(
                request,
                window.lifetime.Token);
            if (!result.Ok)
            {
                throw new InvalidOperationException(result.Message);
            }

            string successMessage = string.IsNullOrWhiteSpace(result.Message)
                ? "Technician timecard corrected."
                : result.Message;
            // The editor closes before the reload. If the reload throws, the editor stays closed
            // and the error goes to the correction message and the footer.
            workflow.CloseCorrectionEditor();
            await workflow.LoadAsync(
                window.api,
                workflow.CurrentRange,
                window.lifetime.Token,
                workflow.CustomFromDate,
                workflow.CustomToDate);
            // The success text goes to the management message, because the correction editor that
            // would show it is already closed.
            workflow.SetManagementMessage(successMessage);
            window.FooterRight = successMessage;
        }
        catch (Exception exception)
        {
            workflow.SetCorrectionMessage(exception.Message);
            window.FooterRight = "Timecard correction failed: " + exception.Message;
        }
        finally
        {
            workflow.SetCorrectionSaving(false);
        }
    }

    internal static void ShowManagement(this MainWindow window)
    {
        window.currentScreen = "management";
        window.HeaderTitle = "Management";
        window.ScreenTitle = "Shift tools";
        window.ScreenSubtitle = "Clock and drawer actions.";
        window.showInput = false;
        window.showInvoice = false;
        window.CardColumns = 3;
        window.Cards.Clear();
        // The card list depends on the store's shift status and on three permission checks, so the
        // same screen shows different cards to different roles.
        foreach (ActionCard card in window.ManagementWorkspace.BuildCards(
                     window.currentStoreShiftStatus,
                     window.IsAdminLikeUser(),
                     window.IsPricingAdminUser(),
                     window.CanManageWorkforce(),
                     window.green,
                     window.blue,
                     window.purple,
                     window.orange,
                     window.red))
        {
            window.Cards.Add(card);
        }

        window.RefreshShell(true);
    }

    internal static void CloseWorkforceEditor(this MainWindow window)
    {
        window.WorkforceScreen.CloseEditor();
    }

    internal static bool CanManageWorkforce(this MainWindow window)
    {
        // The comparison is exact and case-sensitive, so "Admin", an empty role or null all return
        // false.
        return window.currentUserRole is "admin" or "manager";
    }

    internal static async Task SaveWorkforceEditorAsync(this MainWindow window)
    {
        WorkforceWorkflow workflow = window.WorkforceScreen;
        // A save already in progress makes this call return at once, so repeated clicks cannot
        // send a second request.
        if (workflow.Saving)
        {
            return;
        }

        // Any non-blank validation text stops the save before the saving flag or the network is
        // touched.
        string validationMessage = workflow.Validate();
        if (!string.IsNullOrWhiteSpace(validationMessage))
        {
            workflow.Message = validationMessage;
            return;
        }

        workflow.SetSaving(true);
        workflow.Message = "";

        try
        {
            WorkforceMutationResult result;
            // EditorMode chooses the api call. Create trims the name and username but passes the
            // password and PIN as typed, while the pin and enable/disable modes also need a
            // SelectedUser.
            if (workflow.EditorMode == "create")
            {
                result = await window.api.CreateWorkforceUserAsync(
                    workflow.Name.Trim(),
                    workflow.Role,
                    workflow.Username.Trim(),
                    workflow.TemporaryPassword,
                    workflow.Pin,
                    window.lifetime.Token);
            }
            else if (workflow.EditorMode == "pin" && workflow.SelectedUser is { } pinUser)
            {
                result = await window.api.SetWorkforceUserPinAsync(
                    pinUser.UserId,
                    workflow.Pin,
                    window.lifetime.Token);
            }
            else if ((workflow.EditorMode is "enable" or "disable")
                     && workflow.SelectedUser is { } statusUser)
            {
                result = await window.api.SetWorkforceUserStatusAsync(
                    statusUser.UserId,
                    workflow.EditorMode == "enable",
                    window.lifetime.Token);
            }
            else
            {
                // An unknown mode, or a pin or status mode with no selected user, ends here. The
                // finally block still clears the saving flag.
                workflow.Message = "Select a valid team access action.";
                return;
            }

            // The editor closes before the list reloads, and the reloaded count fills the footer
            // when the server sends no message.
            workflow.CloseEditor();
            int count = await workflow.LoadAsync(window.api, window.lifetime.Token);
            window.FooterRight = string.IsNullOrWhiteSpace(result.Message)
                ? $"Team access saved. {count:N0} users loaded."
                : result.Message;
        }
        catch (Exception exception)
        {
            // Errors go only to the editor message. If the failure came after CloseEditor, the
            // editor is already closed.
            workflow.Message = exception.Message;
        }
        finally
        {
            workflow.SetSaving(false);
        }
    }

    internal static Task ShowManagerReportsAsync(this MainWindow window)
    {
        // Entering reports clears the previous summary, closes both overlays and empties the rate
        // text, so nothing from an earlier visit shows before the "today" data loads.
        window.currentShiftSummary = null;
        window.showReportCostSettings = false;
        window.showReportCustomRange = false;
        window.ReportScreen.LaborCostRateText = "";
        return window.LoadManagerReportRangeAsync("today", null, null);
    }

    internal static string NormalizeReportRange(string range)
    {
        // These three helpers forward to ReportWorkflow's static methods unchanged.
        return ReportWorkflow.NormalizeRange(range);
    }

    internal static string ReportRangeLabel(string range)
    {
        return ReportWorkflow.RangeLabel(range);
    }

    internal static string FormatReportMinutes(decimal minutes)
    {
        return ReportWorkflow.FormatMinutes(minutes);
    }

    internal static void ShowReportCostSettings(this MainWindow window)
    {
        // Changing the cost basis needs a pricing administrator who is on the reports screen.
        // Otherwise only the footer changes.
        if (!window.IsPricingAdminUser() || window.currentScreen != "reports")
        {
            window.FooterRight = "Administrator access is required to change the report cost basis.";
            return;
        }

        // The field starts with the current summary's hourly rate, or 0 when there is none. In
        // en-US, 25.5 shows as "25.50", while a comma-decimal culture shows "25,50".
        decimal rate = window.currentShiftSummary?.LaborCostPerHour ?? 0m;
        window.ReportLaborCostRateText = rate.ToString("0.00", CultureInfo.CurrentCulture);
        window.showReportCostSettings = true;
        // ReportCostSettingsVisibility is notified by name after the flag changes, so bindings
        // re-read it.
        window.OnPropertyChanged(nameof(window.ReportCostSettingsVisibility));
        window.FocusOpenedOverlay(window.ReportCostSettingsOverlayRoot);
    }

    internal static void CloseReportCostSettings(this MainWindow window)
    {
        window.showReportCostSettings = false;
        window.OnPropertyChanged(nameof(window.ReportCostSettingsVisibility));
    }

    internal static async Task SaveReportCostSettingsAsync(this MainWindow window)
    {
        // NumberStyles.Number accepts a sign, thousands separators and a decimal point in the
        // current culture. In en-US, "1,000.00" passes as 1000, while "1000.01" and "-5" parse but
        // fail the 0 to 1000 range check.
        if (!decimal.TryParse(
                window.ReportLaborCostRateText,
                NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out decimal hourlyCost)
            || hourlyCost is < 0m or > 1000m)
        {
            window.FooterRight = "Enter an hourly labor cost from $0.00 to $1,000.00.";
            return;
        }

        // saved is set only at the end of the busy action, so it tells whether the api call
        // finished without throwing.
        bool saved = false;
        await window.WithBusyAsync("Saving report cost basis", async () =>
        {
            ReportCostSettings settings = await window.api.SaveReportCostSettingsAsync(
                hourlyCost,
                true,
                window.lifetime.Token);
            // If saving the rate fails, the error is handled inside WithBusyAsync and this method
            // returns with the panel still open and the entered rate kept.
            window.FooterRight = settings.Message;
            saved = true;
        }, false, false, false);

        if (!saved)
        {
            return;
        }

        // The panel closes before the reload, which keeps the current range key and custom dates
        // so the new rate shows in the same report.
        window.CloseReportCostSettings();
        await window.LoadManagerReportRangeAsync(
            window.ReportScreen.CurrentRangeKey,
            window.ReportCustomFromDate,
            window.ReportCustomToDate);
    }

    internal static void ClearReportAnalytics(this MainWindow window)
    {
        window.ReportScreen.Clear();
    }

    internal static void RefreshReportRangeOptions(this MainWindow window)
    {
        window.ReportScreen.RefreshRanges();
    }

    internal static bool IsPreferredBrandsScreen(this MainWindow window)
    {
        // These are the three screen names that ShowPreferredBrandsAsync can set.
        return window.currentScreen is
            "preferred-brands" or
            "first-setup-preferred-brands" or
            "oil-preferred-brands";
    }

    internal static async Task ShowPreferredBrandsAsync(
        this MainWindow window,
        bool firstSetup = false,
        bool oilOnly = false)
    {
        // firstSetup takes priority over oilOnly for the screen name and title, but the header
        // title and subtitle still follow oilOnly.
        window.currentScreen = firstSetup
            ? "first-setup-preferred-brands"
            : oilOnly ? "oil-preferred-brands" : "preferred-brands";
        if (firstSetup)
        {
            // The step number is 6 when the setup flow includes a store terminals step, and 5
            // otherwise, out of FirstSetupStepTotal.
            int stepNumber = window.FirstSetupHasStoreTerminals() ? 6 : 5;
            window.HeaderEyebrow = $"Device setup - {stepNumber} of {window.FirstSetupStepTotal()}";
        }

        window.HeaderTitle = oilOnly ? "Oil Preferred Brands" : "Preferred Brands";
        window.ScreenTitle = firstSetup
            ? "Choose this store's preferred brands"
            : oilOnly ? "Oil product visibility" : "Store product visibility";
        window.ScreenSubtitle = oilOnly
            ? "Loading available oil brands for this store."
            : "Loading every available brand for this store.";
        window.InputText = "";
        window.PrimaryButtonText = firstSetup
            ? "Save & Continue"
            : oilOnly ? "Save Oil Brands" : "Save Preferred Brands";
        window.showInput = true;
        window.showInvoice = false;
        window.CardColumns = 3;
        // An empty settings value is applied before the load, so brands from an earlier load are
        // cleared while the new ones are fetched.
        window.PreferredBrandsScreen.Apply(new PreferredBrandSettings(
            0,
            "CURRENT STORE",
            0,
            Array.Empty<string>(),
            Array.Empty<PreferredBrandOption>()));
        window.Cards.Clear();
        // A single loading card stands in until the brands arrive or the load fails.
        window.Cards.Add(window.InfoCard(
            "preferred-brands-loading",
            "Loading brands",
            oilOnly
                ? "Checking location and global oil brands."
                : "Checking stock, oil, and full catalog brands for this store.",
            "Store setup",
            window.blue,
            "\uE895"));
        window.RefreshShell(false);

        try
        {
            await window.PreferredBrandsScreen.LoadAsync(window.api, oilOnly, window.lifetime.Token);
            // Cards are drawn from the loaded brands only after LoadAsync completes.
            window.RenderPreferredBrandCards(true);
        }
        catch (Exception exception)
        {
            // Any load failure replaces the loading card with an error card that carries the
            // exception's message.
            window.Cards.Clear();
            window.Cards.Add(window.InfoCard(
                "preferred-brands-error",
                "Preferred brands unavailable",
                exception.Message,
                "Try again",
                window.orange,
                "\uE783"));
            window.FooterRight = "Preferred brands could not be loaded.";
            window.RefreshShell(true);
        }
    }
}

/// <summary>
/// InputText and PrimaryButtonText default to empty, so applying a state that omits them clears the
/// window's input text and button label.
/// </summary>
public sealed record ToolsWorkspaceState(
    string Screen,
    string HeaderTitle,
    string ScreenTitle,
    string ScreenSubtitle,
    bool ShowInput,
    bool ShowInvoice,
    int CardColumns,
    IReadOnlyList<ActionCard> Cards,
    string InputText = "",
    string PrimaryButtonText = "");
