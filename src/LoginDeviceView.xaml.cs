/*
 * Code-behind for the device login view that only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public partial class LoginDeviceView : UserControl
{
    public LoginDeviceView()
    {
        InitializeComponent();
    }
}
