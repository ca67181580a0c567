/*
 * Code-behind for a payment panel that works against the FleetPaymentWorkflow found in its
 * DataContext. Becoming visible queues focus and select-all on the amount box. Method and
 * full-balance buttons call into the workflow. Cancel and submit clicks are re-raised as events
 * for the hosting view to act on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MelreVo;

public partial class FleetPaymentView : UserControl
{
    public FleetPaymentView()
    {
        InitializeComponent();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                // Deferred at Input priority so focus is set after the visibility change is
                // processed, not during it.
                Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                {
                    AmountBox.Focus();
                    AmountBox.SelectAll();
                });
            }
        };
    }

    public event RoutedEventHandler? CancelRequested;
    public event RoutedEventHandler? SubmitRequested;

    private void PaymentMethod_Click(object sender, RoutedEventArgs e)
    {
        // The method name comes from the button's Tag; clicks without a workflow or a string Tag
        // do nothing.
        if (DataContext is FleetPaymentWorkflow workflow &&
            sender is Button { Tag: string method })
        {
            workflow.SelectMethod(method);
        }
    }

    private void UseFullBalance_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is FleetPaymentWorkflow workflow)
        {
            workflow.UseFullBalance();
            // Focus returns to the amount box, since the click left it on the button, and
            // select-all lets the filled balance be overwritten directly.
            AmountBox.Focus();
            AmountBox.SelectAll();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => CancelRequested?.Invoke(this, e);

    private void Submit_Click(object sender, RoutedEventArgs e) => SubmitRequested?.Invoke(this, e);
}
