/*
 * Enter in a text box whose Tag is a string field name starts a search on the bound workflow.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace MelreVo;

public partial class InvoiceFinderView : UserControl
{
    public InvoiceFinderView() => InitializeComponent();

    private void InvoiceFinderTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not InvoiceFinderWorkflow workflow || sender is not TextBox { Tag: string field }) return;
        if (e.Key != Key.Enter) return;
        // The search task is started without being awaited.
        e.Handled = true;
        _ = workflow.RequestSearchAsync(field);
    }
}
