/*
 * Builds a read-only supervisor view of today's store activity. A load asks the api for one
 * snapshot, and Render copies it into the window's lists, totals and report fields. Loads start
 * when the window opens, when the user picks a store, or when Refresh is clicked. The loading flag
 * lets only one load run at a time, and closing the window cancels the shared token so an
 * in-flight request ends quietly.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public partial class SupervisorDashboardWindow : Window
{
    private readonly ITechApiClient api;
    /// <summary>
    /// Cancelled from Closed, so a request still running when the window shuts ends in the
    /// swallowed cancellation catch.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// While a load is in flight, any further call returns at once, so a store picked mid-refresh
    /// is dropped rather than queued.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Set while Render fills the picker so its own ItemsSource and SelectedItem assignments are
    /// not taken as a user's store choice.
    /// </summary>
    private bool settingStorePicker;

    public SupervisorDashboardWindow(ITechApiClient api,string userName)
    {
        InitializeComponent();
        this.api=api;
        WelcomeText.Text=$"Signed in as {userName} · Read-only operations view";
        FileLogger.Info("Supervisor dashboard initialized. Mode=isolated-read-only.");
        Loaded += async (_,_) => await LoadDashboardAsync();
        Closed += (_,_) => cancellation.Cancel();
    }

    private async Task LoadDashboardAsync(int? locationId=null)
    {
        if(loading) return;
        loading=true;
        SetStatus("Refreshing today’s store activity…","#123650");
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which Render and SetStatus need to
            // touch controls.
            SupervisorDashboardSnapshot snapshot=await api.GetSupervisorDashboardAsync(locationId,cancellation.Token).ConfigureAwait(true);
            Render(snapshot);
            SetStatus($"Live view · {snapshot.SelectedLocationName} · Today only","#0D514D");
        }
        catch(OperationCanceledException) when(cancellation.IsCancellationRequested)
        {
        }
        catch(Exception exception)
        {
            FileLogger.Warning($"Supervisor dashboard refresh failed. Reason={exception.Message}");
            SetStatus("Supervisor data could not be refreshed. Confirm the connection and select Refresh.","#6B2630");
        }
        finally
        {
            loading=false;
        }
    }

    private void Render(SupervisorDashboardSnapshot snapshot)
    {
        settingStorePicker=true;
        StorePicker.ItemsSource=snapshot.Locations;
        StorePicker.Visibility=snapshot.Locations.Count>1?Visibility.Visible:Visibility.Collapsed;
        // If the selected id is not among the locations, FirstOrDefault yields null and the picker
        // shows no selection.
        StorePicker.SelectedItem=snapshot.Locations.FirstOrDefault(row=>row.LocationId==snapshot.SelectedLocationId);
        settingStorePicker=false;
        ShiftSummary summary=snapshot.Summary;
        SalesTotalText.Text=summary.SalesTotal.ToString("C",CultureInfo.CurrentCulture);
        ServedText.Text=summary.ServedVehicles.ToString("N0",CultureInfo.CurrentCulture);
        OilChangesText.Text=$"{summary.OilChanges:N0} oil services today";
        AverageTicketText.Text=summary.AverageTicket.ToString("C",CultureInfo.CurrentCulture);
        OpenOrdersText.Text=summary.OpenOrders.ToString("N0",CultureInfo.CurrentCulture);
        // The floor of 1 keeps the division below nonzero. For hourly sales of 50 and 200, maximum
        // is 200 and the bars scale to 90 and 360. A bar never drops below 6, so empty hours stay
        // visible.
        decimal maximum=Math.Max(1m,snapshot.HourlySales.Count==0?1m:snapshot.HourlySales.Max(row=>row.Sales));
        HourlySalesList.ItemsSource=snapshot.HourlySales.Select(row=>
        {
            // Hour is added to midnight today only to build a label; hour 14 renders as "2 PM" in
            // an English culture.
            DateTime time=DateTime.Today.AddHours(row.Hour);
            return new HourlySalesDisplay(time.ToString("h tt",CultureInfo.CurrentCulture),row.Sales,Math.Max(6,Math.Round((double)(row.Sales/maximum)*360,0)));
        }).ToList();
        AlertsList.ItemsSource=snapshot.Alerts;
        TopServicesList.ItemsSource=snapshot.TopServices;
        ActivityList.ItemsSource=snapshot.Activity.Select(row=>new ActivityDisplay(FormatTime(row.Time),row.Reference,row.Status,row.Vehicle,row.Total)).ToList();
        CategoriesList.ItemsSource=snapshot.Categories;
        // Parent rows read "Category"; other rows show their price, or "No price" when none is
        // set.
        SubcategoriesList.ItemsSource=snapshot.Subcategories.Select(row=>new SubcategoryDisplay(row.ParentId,row.Title,row.IsParent?"Category":!row.Price.HasValue?"No price":row.Price.Value.ToString("C",CultureInfo.CurrentCulture))).ToList();
        PriceGroupsList.ItemsSource=snapshot.PriceGroups.Select(row=>new PriceGroupDisplay(row.Category,$"{row.PricedItems}/{row.Items} priced",FormatRange(row.MinimumPrice,row.MaximumPrice))).ToList();
        ReportSalesText.Text=summary.SalesTotal.ToString("C",CultureInfo.CurrentCulture);
        // When the invoice count is zero or less, the served-vehicle count is shown instead.
        ReportInvoicesText.Text=(summary.InvoiceCount>0?summary.InvoiceCount:summary.ServedVehicles).ToString("N0",CultureInfo.CurrentCulture);
        ReportSubtotalText.Text=$"Subtotal  {summary.Subtotal.ToString("C",CultureInfo.CurrentCulture)}";
        ReportTaxText.Text=$"Tax collected  {summary.TaxCollected.ToString("C",CultureInfo.CurrentCulture)}";
        ReportDiscountText.Text=$"Discounts  {summary.Discounts.ToString("C",CultureInfo.CurrentCulture)}";
        ReportCashText.Text=$"Cash sales  {summary.CashSales.ToString("C",CultureInfo.CurrentCulture)}";
        GeneratedText.Text=$"Updated {FormatTime(snapshot.GeneratedAt)}";
    }

    private static string FormatRange(decimal? minimum, decimal? maximum)
    {
        if(!minimum.HasValue && !maximum.HasValue) return "Not priced";
        // Lifted equality is false when only one bound is null, and GetValueOrDefault then shows
        // the missing side as zero. For example, null and 20 give a range from $0.00 to $20.00.
        return minimum==maximum ? minimum.Value.ToString("C",CultureInfo.CurrentCulture) : $"{minimum.GetValueOrDefault():C} – {maximum.GetValueOrDefault():C}";
    }

    private static string FormatTime(string value)
    {
        // Text without an offset is read as local time; text that cannot be parsed is shown
        // unchanged.
        if(!DateTimeOffset.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.AssumeLocal,out DateTimeOffset parsed))
            return value;
        return parsed.ToLocalTime().ToString("h:mm tt",CultureInfo.CurrentCulture);
    }

    private void SetStatus(string message,string color)
    {
        StatusText.Text=message;
        // color is a hex string such as "#123650", converted to a solid brush for the banner.
        StatusBanner.Background=new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
    }

    private async void StorePicker_SelectionChanged(object sender,SelectionChangedEventArgs e)
    {
        if(settingStorePicker || StorePicker.SelectedItem is not SupervisorLocation location) return;
        await LoadDashboardAsync(location.LocationId);
    }

    private async void Refresh_Click(object sender,RoutedEventArgs e)
        => await LoadDashboardAsync((StorePicker.SelectedItem as SupervisorLocation)?.LocationId);

    private void Exit_Click(object sender,RoutedEventArgs e) => Close();

    private sealed record HourlySalesDisplay(string Label,decimal Sales,double BarWidth);
    private sealed record ActivityDisplay(string TimeLabel,string Reference,string Status,string Vehicle,decimal Total);
    private sealed record PriceGroupDisplay(string Category,string Coverage,string Range);
    private sealed record SubcategoryDisplay(string ParentId,string Title,string PriceLabel);
}
