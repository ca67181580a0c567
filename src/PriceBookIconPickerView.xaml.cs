/*
 * Code-behind for the icon picker. Clicks are forwarded to the PriceBookIconPickerWorkflow held in
 * DataContext, and Apply passes the chosen key to PriceBookController before closing the workflow.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreVo
{
    public partial class PriceBookIconPickerView : UserControl
    {
        public PriceBookIconPickerView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Null when the control sits in no window or in a window that is not a MainWindow, and
        /// then Apply does nothing.
        /// </summary>
        private MainWindow WindowHost => Window.GetWindow(this) as MainWindow;
        private void Icon_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not PriceBookIconPickerWorkflow workflow) return;
            if (sender is FrameworkElement element && element.DataContext is PriceBookIconOption option) workflow.Select(option.Key);
        }
        private void Cancel_Click(object sender, RoutedEventArgs e) { if (DataContext is PriceBookIconPickerWorkflow workflow) workflow.Close(); }
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not PriceBookIconPickerWorkflow workflow || workflow.SelectedOption is null || WindowHost is null) return;
            PriceBookController.ApplyPriceBookIcon(WindowHost, workflow.SelectedOption.Key); workflow.Close();
        }
    }
}
