/*
 * Extension methods on the main window that open the employee shift report screen and print it as
 * an A4 document. ShowEmployeeShiftDetailAsync checks workforce permission, resets the window's
 * screen state, has the shared EmployeeShiftDetailScreen workflow load the shift, then sets the
 * titles and footer from the loaded detail or its error text. PrintEmployeeShiftReport reads the
 * same workflow's Detail, so it only produces output after a load has succeeded.
 */
using System.Windows;
using System.Windows.Documents;

namespace MelreVo;

internal static class EmployeeShiftDetailController
{
    /// <summary>
    /// timeClockId selects the clock record to fetch; returnRange is handed to the workflow, which
    /// stores it as ReturnRange.
    /// </summary>
    internal static async Task ShowEmployeeShiftDetailAsync(
        this MainWindow window,
        long timeClockId,
        string returnRange)
    {
        // Without workforce rights the user is sent back to the management screen with an
        // explanatory footer, and the shift workflow is never touched.
        if (!ToolsManagementController.CanManageWorkforce(window))
        {
            window.FooterRight = "Manager access is required to review employee shift details.";
            ToolsManagementController.ShowManagement(window);
            return;
        }

        // Screen state is set before the await so the shell shows this screen, with input, invoice
        // and cards hidden, while the fetch runs.
        window.currentScreen = "management-shift-detail";
        window.HeaderTitle = "Shifts";
        window.ScreenTitle = "Employee shift report";
        window.ScreenSubtitle = "Timecard and attributed payment activity.";
        window.showInput = false;
        window.showInvoice = false;
        window.Cards.Clear();
        ShellPresentationController.RefreshShell(window, true);

        // LoadAsync catches fetch failures itself: it leaves Detail null and fills ErrorText,
        // which the else branch below reports.
        await window.EmployeeShiftDetailScreen.LoadAsync(window.api, timeClockId, returnRange, window.lifetime.Token);

        var detail = window.EmployeeShiftDetailScreen.Detail;
        if (detail is not null)
        {
            window.ScreenTitle = detail.UserName + "'s shift";
            window.ScreenSubtitle = "Recorded timecard and payment activity for this shift.";
            // For example, 3 orders and 125.5 net in an en-US culture gives "3 attributed order(s)
            // · $125.50 net activity".
            window.FooterRight = $"{detail.OrderCount:N0} attributed order(s) · {detail.NetPaymentActivity:C} net activity";
        }
        else
        {
            window.FooterRight = "Shift detail unavailable: " + window.EmployeeShiftDetailScreen.ErrorText;
        }

        ShellPresentationController.RefreshShell(window, false);
    }

    internal static void PrintEmployeeShiftReport(this MainWindow window)
    {
        var detail = window.EmployeeShiftDetailScreen.Detail;
        // Detail is null before any load, while a load is running and after a failed one, because
        // LoadAsync clears it first.
        if (detail is null)
        {
            window.FooterRight = "Load an employee shift before printing.";
            return;
        }

        var document = MainWindow.NewA4Document(
            ReceiptDocumentsController.PrintBusinessName(window),
            "Employee Shift Report",
            "A4");
        document.Blocks.Add(new Paragraph(new Run(detail.UserName))
        {
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 2)
        });
        document.Blocks.Add(new Paragraph(new Run($"{detail.Role} · Generated {DateTime.Now.ToString("M/d/yyyy h:mm tt", System.Globalization.CultureInfo.CurrentCulture)}"))
        {
            Foreground = window.slate,
            Margin = new Thickness(0, 0, 0, 10)
        });

        // The timecard table has a single row, and an open shift shows "Clocked In" and "Open"
        // instead of a clock-out time.
        MainWindow.AddReportTable(
            document,
            "Timecard",
            "The exact employee clock record saved by PitPro.",
            ["Clocked In", "Clocked Out", "Duration", "Status"],
            [[
                Compact(detail.ClockIn, detail.ClockInDate),
                detail.IsOpen ? "Clocked In" : Compact(detail.ClockOut, detail.ClockOutDate),
                ShiftLedgerPresentation.FormatMinutes(detail.DurationMinutes),
                detail.IsOpen ? "Open" : "Complete"
            ]]);

        MainWindow.AddReportTable(
            document,
            "Payment Activity",
            detail.AttributionNote,
            ["Metric", "Value"],
            [
                ["Attributed orders", detail.OrderCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)],
                ["Payments", detail.GrossPayments.ToString("C", System.Globalization.CultureInfo.CurrentCulture)],
                ["Refunds processed", detail.RefundsProcessed.ToString("C", System.Globalization.CultureInfo.CurrentCulture)],
                ["Net activity", detail.NetPaymentActivity.ToString("C", System.Globalization.CultureInfo.CurrentCulture)],
                ["Cash taken", detail.CashTotal.ToString("C", System.Globalization.CultureInfo.CurrentCulture)]
            ]);

        // A null tender list is treated as empty, and an empty list produces one placeholder row
        // rather than an empty table.
        var tenders = detail.Tenders ?? [];
        MainWindow.AddReportTable(
            document,
            "Sale Tender",
            "Only persisted employee-attributed payment values are included.",
            ["Tender", "Orders", "Amount"],
            tenders.Count == 0
                ? [["No attributed tenders", "0", "$0.00"]]
                : tenders.Select(row => new[]
                {
                    row.Method,
                    row.Orders.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                    row.Total.ToString("C", System.Globalization.CultureInfo.CurrentCulture)
                }).ToArray());

        document.Blocks.Add(new Paragraph(new Run("Employee tips and employee service charges are not stored separately, so this report does not estimate them."))
        {
            Foreground = window.slate,
            FontSize = 10,
            Margin = new Thickness(0, 10, 0, 0)
        });

        PrintingController.PrintDocument(
            window,
            document,
            detail.UserName + " Shift Report",
            "report");
    }

    /// <summary>
    /// Joins the non-blank parts with " · ". So ("9:00 AM", "Mon") gives "9:00 AM · Mon", ("9:00
    /// AM", "") gives "9:00 AM", and two blanks give an empty string.
    /// </summary>
    private static string Compact(string first, string second)
        => string.Join(" · ", new[] { first, second }.Where(value => !string.IsNullOrWhiteSpace(value)));
}
