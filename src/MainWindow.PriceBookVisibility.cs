/*
 * Derives which price book panel shows from currentScreen. The directory covers three screens, the
 * bulk editor covers items and service charges, and oil has its own screen. The workspace is
 * visible whenever any one of them is. Each value is computed fresh on every read.
 */
using System.Runtime.CompilerServices;
using System.Windows;

namespace MelreVo;

public partial class MainWindow
{
    public Visibility PriceBookDirectoryVisibility => currentScreen is "price-book" or "price-book-custom" or "price-book-read-only" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PriceBookBulkVisibility => currentScreen is "price-book-items" or "price-book-service-charges" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PriceBookOilVisibility => currentScreen == "price-book-oil" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PriceBookWorkspaceVisibility => PriceBookDirectoryVisibility == Visibility.Visible || PriceBookBulkVisibility == Visibility.Visible || PriceBookOilVisibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
}
