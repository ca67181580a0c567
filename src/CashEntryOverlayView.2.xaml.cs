/*
 * Code-behind for a WPF control that builds its XAML layout and lets callers move keyboard focus
 * into the amount box.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace MelreVo
{
    public partial class CashEntryOverlayView : UserControl
    {
        public CashEntryOverlayView()
        {
            InitializeComponent();
        }

        public void FocusAmountInput()
        {
            CashAmountBox.Focus();
            Keyboard.Focus(CashAmountBox);
            // Selecting all text lets the next typed amount replace the current one.
            CashAmountBox.SelectAll();
        }
    }
}
