using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public partial class LoginDeviceView : UserControl
{
    /// <summary>
    /// Loads the sign-in and device-registration form; its texts and commands bind to the window.
    /// </summary>
    public LoginDeviceView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Password is not a dependency property, so each change is copied into the window's
    /// PasswordText, which sign-in reads.
    /// </summary>
    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindow mainWindow)
        {
            mainWindow.PasswordText = ((PasswordBox)sender).Password;
        }
    }
}
