/*
 * Code-behind whose Print button prints the shift report through its hosting MainWindow, and does
 * nothing when hosted in any other window.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public partial class EmployeeShiftDetailView : UserControl
{
    public EmployeeShiftDetailView()
    {
        InitializeComponent();
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window)
        {
            EmployeeShiftDetailController.PrintEmployeeShiftReport(window);
        }
    }
}
