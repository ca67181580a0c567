/*
 * Pairs the code-behind of a security form with a view model holding current, new and confirm
 * secret text, which never holds null and can be cleared together with Reset.
 */
namespace MelreVo;

public partial class SecurityFormView : System.Windows.Controls.UserControl
{
    public SecurityFormView() { InitializeComponent(); }
}

public sealed class SecurityWorkflow : ObservableViewModel
{
    private string currentSecret = "";
    private string newSecret = "";
    private string confirmSecret = "";
    /// <summary>
    /// Assigning null stores an empty string, so readers never see null.
    /// </summary>
    public string CurrentSecret { get => currentSecret; set => SetProperty(ref currentSecret, value ?? ""); }
    public string NewSecret { get => newSecret; set => SetProperty(ref newSecret, value ?? ""); }
    public string ConfirmSecret { get => confirmSecret; set => SetProperty(ref confirmSecret, value ?? ""); }

    public void Reset()
    {
        CurrentSecret = "";
        NewSecret = "";
        ConfirmSecret = "";
    }
}
