/*
 * Code-behind for the oil pricing view. Add Rule forwards to the PriceBookOilPricingWorkflow in
 * DataContext, and Save runs the controller's save against the host MainWindow.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreVo
{
    public partial class PriceBookOilPricingView : UserControl
    {
        public PriceBookOilPricingView()
        {
            InitializeComponent();
        }

        private void AddRule_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is PriceBookOilPricingWorkflow workflow) workflow.AddNewRule();
        }

        /// <summary>
        /// Does nothing unless the view is hosted in a MainWindow.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow window) await PriceBookController.SavePriceBookOilPricingAsync(window);
        }
    }
}
