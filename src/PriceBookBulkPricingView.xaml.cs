/*
 * Commits pending grid edits before saving or deleting, then hands the hosting MainWindow to
 * PriceBookController; Clear Filters resets the workflow held as DataContext.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public partial class PriceBookBulkPricingView : UserControl
{
    public PriceBookBulkPricingView() => InitializeComponent();

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Cell first, then row, so a value still being edited is pushed into the bound row before
        // the save reads it.
        BulkPricingGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        BulkPricingGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (Window.GetWindow(this) is MainWindow host)
        {
            await PriceBookController.SavePriceBookBulkPricingAsync(host);
        }
    }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is PriceBookBulkPricingWorkflow workflow)
        {
            workflow.ClearFilters();
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        BulkPricingGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        BulkPricingGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // The row comes from the clicked element's DataContext; without a MainWindow host or a
        // price row nothing happens.
        if (Window.GetWindow(this) is MainWindow host && sender is FrameworkElement { DataContext: PriceBookEditablePriceRow row })
        {
            await PriceBookController.DeletePriceBookProductAsync(host, row);
        }
    }
}
