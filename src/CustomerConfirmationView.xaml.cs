/*
 * Code-behind for the customer confirmation view, exposing focus on its phone input.
 */
using System.Windows.Controls;

namespace MelreVo;

public partial class CustomerConfirmationView : UserControl
{
    public CustomerConfirmationView()
    {
        InitializeComponent();
    }

    public void FocusPhoneInput()
    {
        ConfirmCustomerPhoneInput.Focus();
    }
}
