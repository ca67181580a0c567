/*
 * Binds the discount amount and percent text to DiscountScreen. Before each write, the screen is
 * reconfigured with the current invoice subtotal, order tax and coupon mode, so the new text is
 * applied against up-to-date totals.
 */
using System.Windows;

namespace MelreVo;

public partial class MainWindow
{
    public string DiscountAmountText
    {
        get => DiscountScreen.AmountText;
        set
        {
            DiscountScreen.Configure(PaymentEntryController.InvoiceSubtotal(Host), orderTaxAmount, orderDiscountCouponMode);
            DiscountScreen.AmountText = value;
        }
    }

    public string DiscountPercentText
    {
        get => DiscountScreen.PercentText;
        set
        {
            DiscountScreen.Configure(PaymentEntryController.InvoiceSubtotal(Host), orderTaxAmount, orderDiscountCouponMode);
            DiscountScreen.PercentText = value;
        }
    }
}
