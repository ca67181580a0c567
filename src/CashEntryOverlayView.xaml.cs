/*
 * Code-behind for a cash amount entry control that can move keyboard focus to its amount box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MelreVo;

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
        // Selecting all the text means typing replaces the old amount instead of adding to it.
        CashAmountBox.SelectAll();
    }
}
