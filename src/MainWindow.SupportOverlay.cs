using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

/// <summary>
/// Window members of the order recall and support jobs: the recall's return screen, the click
/// handlers of the code-built support overlay, and the writes of the support state whose fields
/// the window keeps private (each raises the properties that read it).
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The screen the recall was opened from; leaving the recall goes back to that order detail.
    /// </summary>
    internal string orderRecallReturnScreen = "";

    #region Support overlay click handlers, reached through SupportController
    internal async void FeedbackOpen_Click(object sender, RoutedEventArgs e) => await this.OpenFeedbackAsync();
    internal void FeedbackCancel_Click(object sender, RoutedEventArgs e) => this.CloseFeedback();
    internal async void FeedbackRefresh_Click(object sender, RoutedEventArgs e) => await this.RefreshFeedbackThreadsAsync(force: true);
    internal void FeedbackNewThread_Click(object sender, RoutedEventArgs e) => this.StartNewFeedbackThread();
    internal async void FeedbackSubmit_Click(object sender, RoutedEventArgs e) => await this.SubmitFeedbackAsync();
    internal async void RemoteSupportRequest_Click(object sender, RoutedEventArgs e) => await this.RequestRemoteSupportAsync();
    internal async void RemoteSupportStop_Click(object sender, RoutedEventArgs e) => await this.StopRemoteSupportAsync();

    /// <summary>
    /// Reloading the list re-raises the selection; only a different conversation is loaded.
    /// </summary>
    internal async void FeedbackThreadSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is FeedbackThreadSummary thread && thread.Id != SelectedFeedbackThread?.Id)
        {
            await this.SelectFeedbackThreadAsync(thread);
        }
    }
    #endregion

    #region Support state
    internal string RemoteSupportClientToken => remoteSupportClientToken;

    internal void SetFeedbackNewConversation(bool value)
    {
        feedbackNewConversation = value;
        OnPropertyChanged(nameof(FeedbackConversationTitle));
        OnPropertyChanged(nameof(FeedbackConversationMeta));
        OnPropertyChanged(nameof(FeedbackNewConversationVisibility));
        OnPropertyChanged(nameof(FeedbackMessagesVisibility));
        OnPropertyChanged(nameof(FeedbackSendText));
    }

    internal void SetRemoteSupportSession(string clientToken, string agentName)
    {
        remoteSupportClientToken = clientToken ?? "";
        remoteSupportAgentName = agentName;
        OnPropertyChanged(nameof(RemoteSupportAgentName));
    }

    /// <summary>
    /// Also re-raises the panel, button and countdown, which follow the waiting and sharing flags
    /// the caller has just set.
    /// </summary>
    internal void SetRemoteSupportStatus(string title, string message)
    {
        remoteSupportStatusTitle = title;
        remoteSupportStatusMessage = message;
        OnPropertyChanged(nameof(RemoteSupportStatusTitle));
        OnPropertyChanged(nameof(RemoteSupportStatusMessage));
        OnPropertyChanged(nameof(RemoteSupportPanelVisibility));
        OnPropertyChanged(nameof(RemoteSupportSharingVisibility));
        OnPropertyChanged(nameof(RemoteSupportCanRequest));
        OnPropertyChanged(nameof(RemoteSupportButtonText));
        OnPropertyChanged(nameof(RemoteSupportCountdownText));
    }
    #endregion
}
