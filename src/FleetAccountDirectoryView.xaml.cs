/*
 * Code-behind that turns directory UI events into calls on CustomerFleetController, passing the
 * hosting MainWindow found when each event fires. Search, Enter in the search box and Clear call
 * LoadFleetAccountDirectoryAsync with true, while View more calls it with false. Add opens the add
 * form, and clicking an account row selects that row's account. Each handler returns without doing
 * anything when the control is not inside a MainWindow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelreVo;

public partial class FleetAccountDirectoryView : UserControl
{
    public FleetAccountDirectoryView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Resolved on each access rather than cached; it is null until the control sits in a
    /// MainWindow, which makes every handler return early.
    /// </summary>
    private MainWindow? WindowHost => Window.GetWindow(this) as MainWindow;

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is { } window)
        {
            await CustomerFleetController.LoadFleetAccountDirectoryAsync(window, true);
        }
    }

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || WindowHost is not { } window)
        {
            return;
        }

        // Marked handled before the await, while the routed event is still being dispatched, so
        // the Enter press goes no further along the route.
        e.Handled = true;
        await CustomerFleetController.LoadFleetAccountDirectoryAsync(window, true);
    }

    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not FleetAccountDirectoryWorkflow workflow ||
            WindowHost is not { } window)
        {
            return;
        }

        // The text is cleared through the workflow's SearchText property, not the TextBox. Focus
        // then returns to the box before the reload.
        workflow.SearchText = "";
        SearchBox.Focus();
        await CustomerFleetController.LoadFleetAccountDirectoryAsync(window, true);
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window)
        {
            return;
        }

        CustomerFleetController.ShowFleetAddForm(window);
    }

    private async void Account_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose DataContext is a FleetAccountDirectoryRow is acted on. The row's
        // underlying summary is passed on, not its formatted display fields.
        if (WindowHost is not { } window ||
            sender is not Button { DataContext: FleetAccountDirectoryRow row })
        {
            return;
        }

        await CustomerFleetController.SelectFleetAccountAsync(
            window,
            row.Account);
    }

    private async void ViewMore_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is { } window)
        {
            await CustomerFleetController.LoadFleetAccountDirectoryAsync(window, false);
        }
    }
}
