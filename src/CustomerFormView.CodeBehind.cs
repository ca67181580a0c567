/*
 * Code-behind whose constructor only builds the control's XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public partial class CustomerFormView : UserControl
{
    public CustomerFormView()
    {
        InitializeComponent();
    }
}
