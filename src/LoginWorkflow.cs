/*
 * Holds the login screen's bindable state and derives the feedback banner's visibility, title,
 * icon and colours from two fields. Editing either credential clears any shown feedback. The
 * notice flag switches the banner between a notice style and a failure style, and Reset returns
 * every field to its empty default.
 */
using System.Windows;

namespace MelreVo;

/// <summary>
/// Observable login-shell state: entered credentials, transient feedback and pending registration credentials.
/// </summary>
public sealed class LoginWorkflow : ObservableViewModel
{
    string username = "";
    string password = "";
    string feedbackMessage = "";
    bool feedbackIsNotice;
    bool isInProgress;
    string pendingRegistrationUsername = "";
    string pendingRegistrationPassword = "";

    /// <summary>
    /// Feedback is cleared only when the value actually changed and a message is currently set.
    /// </summary>
    public string Username { get => username; set { if (SetProperty(ref username, value) && FeedbackMessage.Length > 0) { FeedbackIsNotice = false; FeedbackMessage = ""; } } }
    public string Password { get => password; set { if (SetProperty(ref password, value) && FeedbackMessage.Length > 0) { FeedbackIsNotice = false; FeedbackMessage = ""; } } }
    public string FeedbackMessage { get => feedbackMessage; set { if (SetProperty(ref feedbackMessage, value)) OnPropertyChanged(nameof(FeedbackVisibility)); } }
    /// <summary>
    /// Every banner styling property depends on this flag, so each one is re-announced when it
    /// changes.
    /// </summary>
    public bool FeedbackIsNotice { get => feedbackIsNotice; set { if (SetProperty(ref feedbackIsNotice, value)) { OnPropertyChanged(nameof(FeedbackTitle)); OnPropertyChanged(nameof(FeedbackIcon)); OnPropertyChanged(nameof(FeedbackBorderBrush)); OnPropertyChanged(nameof(FeedbackBackground)); OnPropertyChanged(nameof(FeedbackIconBackground)); OnPropertyChanged(nameof(FeedbackTitleBrush)); OnPropertyChanged(nameof(FeedbackMessageBrush)); } } }
    public bool IsInProgress { get => isInProgress; set { if (SetProperty(ref isInProgress, value)) OnPropertyChanged(nameof(ControlsEnabled)); } }
    public bool ControlsEnabled => !IsInProgress;
    /// <summary>
    /// Null is stored as an empty string, so readers always get a non-null value.
    /// </summary>
    public string PendingRegistrationUsername { get => pendingRegistrationUsername; set => SetProperty(ref pendingRegistrationUsername, value ?? ""); }
    public string PendingRegistrationPassword { get => pendingRegistrationPassword; set => SetProperty(ref pendingRegistrationPassword, value ?? ""); }

    /// <summary>
    /// Whitespace-only messages count as empty and keep the banner collapsed.
    /// </summary>
    public Visibility FeedbackVisibility => string.IsNullOrWhiteSpace(FeedbackMessage) ? Visibility.Collapsed : Visibility.Visible;
    public string FeedbackTitle => FeedbackIsNotice ? "New business day" : "Sign-in failed";
    public string FeedbackIcon => FeedbackIsNotice ? "i" : "!";
    public string FeedbackBorderBrush => FeedbackIsNotice ? "#FDBA74" : "#FCA5A5";
    public string FeedbackBackground => FeedbackIsNotice ? "#FFF7ED" : "#FEF2F2";
    public string FeedbackIconBackground => FeedbackIsNotice ? "#F59E0B" : "#DC2626";
    public string FeedbackTitleBrush => FeedbackIsNotice ? "#9A3412" : "#991B1B";
    public string FeedbackMessageBrush => FeedbackIsNotice ? "#7C2D12" : "#7F1D1D";

    public void Reset()
    {
        Username = "";
        Password = "";
        // Clearing the credentials above clears feedback only if a message was set and a
        // credential actually changed, so both feedback fields are reset explicitly here.
        FeedbackIsNotice = false;
        FeedbackMessage = "";
        IsInProgress = false;
        PendingRegistrationUsername = "";
        PendingRegistrationPassword = "";
    }
}
