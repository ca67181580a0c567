/*
 * Code-behind for the finder view. Pressing Enter in a text box whose Tag holds a field key asks
 * the bound InvoiceFinderWorkflow to search that field.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelreVo;

public partial class InvoiceFinderView : UserControl
{
    public InvoiceFinderView()
    {
        InitializeComponent();
    }

    private void InvoiceFinderTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is InvoiceFinderWorkflow workflow
            && sender is TextBox textBox
            && textBox.Tag is string field
            && e.Key == Key.Enter)
        {
            // The key is marked handled so Enter goes no further than this search.
            e.Handled = true;
            workflow.RequestSearchAsync(field);
        }
    }
}
