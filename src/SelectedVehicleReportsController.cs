/*
 * Opens specs, in-window history or a printable history report for the window's selected vehicle.
 * Each Show method loads inside WithBusyAsync and refreshes the shell with true once loading
 * returns. OpenSelectedVehicleHistoryAsync chooses between the history panel and the report window
 * from the window's history view setting. The report is an A4 FlowDocument with a location header,
 * a summary table, one table per visit with optional recommendations and public notes, and a
 * closing note.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Win32;

namespace MelreVo;

internal static class SelectedVehicleReportsController
{
    /// <summary>
    /// A null activeCardId falls back to the same default card as an omitted one.
    /// </summary>
    internal static async Task ShowSelectedVehicleSpecsAsync(
        this MainWindow window,
        string? activeCardId = "spec-fitments")
    {
        if (window.selectedVehicle is null)
        {
            window.FooterRight = "No vehicle selected for specs.";
            return;
        }

        // Assigned inside the busy lambda and read after it; it stays null if the lambda never
        // reaches the assignment.
        ActionCard? openedCard = null;
        await LoginStartupController.WithBusyAsync(window, "Loading vehicle specs", async () =>
        {
            VehicleSpecsResult specs = await window.api.GetVehicleSpecsAsync(
                window.selectedVehicle.Id,
                window.lifetime.Token);
            VehicleSpecsController.BuildSpecModalFromNativeSpecs(
                window,
                specs,
                activeCardId ?? "spec-fitments");
            openedCard = window.currentSpecCards.FirstOrDefault(card => card.IsSelected);
        });
        // The shell is refreshed before the detail load, so the modal shows before that card's
        // content arrives.
        ShellPresentationController.RefreshShell(window, true);
        // Opening on Part Fitments or Vehicle History loads it as a click on that card does.
        if (openedCard?.Id is "spec-fitments" or "spec-history")
        {
            await VehicleSpecsController.ShowVehicleSpecDetailAsync(window, openedCard);
        }
    }

    internal static async Task ShowSelectedVehicleHistoryAsync(this MainWindow window)
    {
        VehicleSummary? vehicle = window.selectedVehicle;
        // A missing vehicle or an Id of zero or below stops here with only a footer message.
        if (vehicle is null || vehicle.Id <= 0)
        {
            window.FooterRight = "No vehicle selected for history.";
            return;
        }
        await LoginStartupController.WithBusyAsync(window, "Loading vehicle history", async () =>
        {
            // Clears the spec cards, sections, rows and image left from any earlier specs view
            // before the modal is switched to history.
            window.currentSpecCards.Clear();
            window.currentSpecSections.Clear();
            window.SpecDetailRows.Clear();
            window.SpecHistoryRows.Clear();
            window.SpecImageSource = null;
            window.showSpecCards = false;
            window.showSpecHistory = true;
            window.SpecModalEyebrow = "HISTORY";
            window.SpecModalTitle = "Vehicle History";
            window.SpecModalSubtitle = "Completed service records for this vehicle.";
            // Reads selectedVehicle again at run time instead of the vehicle captured above.
            window.SpecHeaderTitle = window.selectedVehicle!.DisplayName;
            window.SpecHeaderSubtitle = ProductNavigationPolicy.CompactJoin(
                window.selectedVehicle.Plate,
                window.selectedVehicle.Vin,
                window.selectedVehicle.CustomerName);
            await VehicleSpecsController.LoadSpecHistoryIntoModalAsync(window);
            // Applied again after the load returns, so the cards stay hidden whatever the load
            // set.
            window.showSpecCards = false;
        });
        ShellPresentationController.RefreshShell(window, true);
    }

    internal static async Task OpenSelectedVehicleHistoryAsync(this MainWindow window)
    {
        // Only a view that normalizes to "report" opens the report window; any other value shows
        // the in-window history.
        if (VehicleHistoryReportPresentation.NormalizeView(window.vehicleHistoryView) == "report")
        {
            await window.ShowSelectedVehicleHistoryReportAsync();
            return;
        }

        await window.ShowSelectedVehicleHistoryAsync();
    }

    internal static async Task ShowSelectedVehicleHistoryReportAsync(this MainWindow host)
    {
        VehicleSummary? vehicle = host.selectedVehicle;
        if (vehicle is null || vehicle.Id <= 0)
        {
            host.FooterRight = "No vehicle selected for history.";
            return;
        }

        VehicleHistoryReportResult? report = null;
        await LoginStartupController.WithBusyAsync(host, "Preparing vehicle history report", async () =>
        {
            // A customer id is passed only when the selected customer is a server customer;
            // otherwise null is sent.
            report = await host.api.GetVehicleHistoryReportAsync(
                vehicle.Id,
                host.lifetime.Token,
                MainWindow.HasServerCustomer(host.selectedCustomer) ? host.selectedCustomer!.Id : null);
        });
        // Null here means the busy lambda did not complete its assignment, so no window opens.
        if (report is null) return;

        // The print callback builds a new document from this non-null snapshot instead of reusing
        // the one on screen.
        VehicleHistoryReportResult reportSnapshot = report;
        FlowDocument document = host.BuildVehicleHistoryReportDocument(reportSnapshot);
        // Each blank value falls back to the next one, e.g. a blank report vehicle and a blank
        // display name give "Vehicle History - Vehicle".
        string printTitle = "Vehicle History - " + MainWindow.FirstNonBlank(
            reportSnapshot.Vehicle,
            vehicle.DisplayName,
            "Vehicle");
        var dialog = new VehicleHistoryReportWindow(
            document,
            () => PrintingController.PrintDocument(
                host,
                host.BuildVehicleHistoryReportDocument(reportSnapshot),
                printTitle,
                "report",
                "A4"))
        {
            Owner = host
        };
        host.ShowVisitHistoryDialog(dialog);
    }

    internal static FlowDocument BuildVehicleHistoryReportDocument(
        this MainWindow window,
        VehicleHistoryReportResult report)
    {
        var document = MainWindow.NewA4Document(
            ReceiptDocumentsController.PrintBusinessName(window),
            "Vehicle Service History",
            "A4");

        var location = new Paragraph { Margin = new Thickness(0, 0, 0, 12) };
        ReceiptDocumentsController.AppendPrintLocationLines(
            window,
            location,
            window.slate,
            startWithBreak: false,
            includeStation: true,
            locationFontSize: 12,
            detailFontSize: 10);
        document.Blocks.Add(location);
        // Summary table: the vehicle text as its title, the server's generated time or else the
        // local current time, and column widths in a 1:2:1 ratio.
        MainWindow.AddReportTable(
            document,
            report.Vehicle,
            "Generated " + MainWindow.FirstNonBlank(
                report.GeneratedAt,
                DateTime.Now.ToString("M/d/yyyy h:mm tt", CultureInfo.CurrentCulture)),
            ["Plate", "VIN", "Completed visits"],
            [
                [
                    MainWindow.FirstNonBlank(report.Plate, "Not recorded"),
                    MainWindow.FirstNonBlank(report.Vin, "Not recorded"),
                    report.Visits.Count.ToString(CultureInfo.InvariantCulture)
                ]
            ],
            [1.0, 2.0, 1.0]);

        // With no visits the document ends after this message and leaves out the closing note.
        if (report.Visits.Count == 0)
        {
            document.Blocks.Add(new Paragraph(new Run("No completed service visits were found for this vehicle."))
            {
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = window.slate,
                Margin = new Thickness(0, 18, 0, 0)
            });
            return document;
        }

        // Visits are numbered from 1 in the order the report lists them.
        int visitNumber = 0;
        foreach (VehicleHistoryReportVisit visit in report.Visits)
        {
            visitNumber++;
            // A visit with no items still gets a table with one placeholder row.
            string[][] rows = visit.Items.Count == 0
                ? [["No saved service lines", "", ""]]
                : visit.Items.Select(static item =>
                    new[]
                    {
                        MainWindow.FirstNonBlank(item.Name, "Service item"),
                        VehicleHistoryReportPresentation.ItemPrice(item),
                        item.Quantity.ToString("0.##", CultureInfo.CurrentCulture)
                    }).ToArray();

            MainWindow.AddReportTable(
                document,
                $"Visit {visitNumber} · {VehicleHistoryReportPresentation.VisitHeading(visit)}",
                "Oil, services, and installed parts",
                ["Service / part", "Price", "Qty"],
                rows,
                [2.2, 1.5, 0.45]);

            // Recommendations are joined with a bullet separator into one paragraph and appear
            // only when at least one exists.
            if (visit.Recommendations.Count > 0)
            {
                document.Blocks.Add(new Paragraph(new Run("Recommendations"))
                {
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = MainWindow.BrushFrom("#B45309"),
                    Margin = new Thickness(4, 3, 0, 1)
                });
                document.Blocks.Add(new Paragraph(new Run(string.Join("  •  ", visit.Recommendations)))
                {
                    FontSize = 10,
                    Foreground = MainWindow.BrushFrom("#78350F"),
                    Margin = new Thickness(12, 0, 0, 4)
                });
            }

            // Notes appear only when non-blank and are trimmed before display.
            if (!string.IsNullOrWhiteSpace(visit.PublicNotes))
            {
                document.Blocks.Add(new Paragraph(new Run("Public notes"))
                {
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = MainWindow.BrushFrom("#0F766E"),
                    Margin = new Thickness(4, 3, 0, 1)
                });
                document.Blocks.Add(new Paragraph(new Run(visit.PublicNotes.Trim()))
                {
                    FontSize = 10,
                    Foreground = MainWindow.BrushFrom("#334155"),
                    Margin = new Thickness(12, 0, 0, 6)
                });
            }
        }

        // This closing note is reached only when at least one visit was listed.
        document.Blocks.Add(new Paragraph(new Run(
            "This report contains completed service history, customer-visible notes, and recommendations. Private staff comments and payment details are excluded."))
        {
            FontSize = 9,
            Foreground = window.slate,
            Margin = new Thickness(0, 14, 0, 0)
        });
        return document;
    }
}
