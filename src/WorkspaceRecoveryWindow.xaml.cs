/*
 * Offers a choice after a local workspace fails its security check: retry the original workspace,
 * preserve its data and start fresh, or exit. The caller reads Decision once the dialog closes.
 * Preserving needs an acknowledgement checkbox and runs asynchronously through
 * LocalWorkspaceRecovery, while SetWorking locks the buttons. A successful preserve stores
 * recoveryResult, which unlocks continuing and copying the recovery path and keeps preserve and
 * retry disabled. A failed preserve leaves recoveryResult null, so the operator can still retry or
 * exit.
 */
using System.Windows;

namespace MelreVo
{
    public partial class WorkspaceRecoveryWindow : Window
    {
        private readonly LocalWorkspaceSecurityException failure;
        private readonly NativeRuntimeProfile runtimeProfile;
        /// <summary>
        /// Null until a preserve succeeds. The button-enable rules and the Continue and Copy
        /// handlers all test it.
        /// </summary>
        private LocalWorkspaceRecoveryResult? recoveryResult;
        /// <summary>
        /// True while a preserve is running, so the checkbox handler cannot re-enable the preserve
        /// button mid-operation.
        /// </summary>
        private bool working;

        public WorkspaceRecoveryWindow(
            LocalWorkspaceSecurityException failure,
            NativeRuntimeProfile runtimeProfile)
        {
            this.failure = failure;
            this.runtimeProfile = runtimeProfile;
            InitializeComponent();
            // The header joins the upper-cased environment name with the exception's Failure
            // value.
            EnvironmentText.Text = $"{runtimeProfile.EnvironmentName.ToUpperInvariant()} WORKSPACE · {failure.Failure}";
        }

        public WorkspaceRecoveryDecision Decision { get; private set; }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            Decision = WorkspaceRecoveryDecision.RetryOriginal;
            // Setting DialogResult closes the modal dialog, and ShowDialog then returns true.
            DialogResult = true;
        }

        private async void PreserveButton_Click(object sender, RoutedEventArgs e)
        {
            // The checkbox is checked here as well as in the enable rule, so the action never runs
            // without acknowledgement.
            if (PreserveAcknowledgement.IsChecked != true)
            {
                return;
            }

            SetWorking(true);
            ErrorText.Visibility = Visibility.Collapsed;

            try
            {
                recoveryResult = await LocalWorkspaceRecovery.PreserveAndCreateFreshAsync(
                    failure,
                    runtimeProfile);

                FileLogger.Warning(
                    "Protected local workspace preserved after Windows key-access failure. " +
                    $"Environment={runtimeProfile.EnvironmentName}; " +
                    $"Files={recoveryResult.PreservedFileCount}; " +
                    $"Bytes={recoveryResult.PreservedByteCount}; " +
                    $"Recovery={recoveryResult.RecoveryDirectory}");

                // For example, 1234 files and 1536 bytes show as "1,234 files (1.5 KB)" in an
                // English culture, because N0 adds group separators and no decimals.
                ResultText.Text =
                    $"{recoveryResult.PreservedFileCount:N0} files " +
                    $"({FormatBytes(recoveryResult.PreservedByteCount)}) were preserved and verified.\n" +
                    $"Recovery folder: {recoveryResult.RecoveryDirectory}";
                ResultPanel.Visibility = Visibility.Visible;
                PreserveButton.Visibility = Visibility.Collapsed;
                PreserveAcknowledgement.IsEnabled = false;
                // recoveryResult is already set before the finally block calls SetWorking(false),
                // so from here on the preserve and retry enable rules both stay false.
                RetryButton.IsEnabled = false;
            }
            catch (Exception exception)
            {
                FileLogger.Error("Protected local workspace recovery failed without deleting local data.", exception);
                // GetBaseException shows the innermost exception's message instead of a wrapper's.
                ErrorText.Text =
                    "SyviDex POS could not complete the safe backup. The original workspace was not deleted. " +
                    "Exit and send the support log to SyviDex POS before taking any further action.\n\n" +
                    exception.GetBaseException().Message;
                ErrorText.Visibility = Visibility.Visible;
            }
            finally
            {
                SetWorking(false);
            }
        }

        private void PreserveAcknowledgement_Changed(object sender, RoutedEventArgs e)
        {
            // This is the same rule SetWorking applies, checked again each time the checkbox
            // toggles.
            PreserveButton.IsEnabled = PreserveAcknowledgement.IsChecked == true && recoveryResult is null && !working;
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            // Starting fresh is only reported after a preserve has succeeded.
            if (recoveryResult is null)
            {
                return;
            }

            Decision = WorkspaceRecoveryDecision.StartFresh;
            DialogResult = true;
        }

        private void CopyPathButton_Click(object sender, RoutedEventArgs e)
        {
            if (recoveryResult is null)
            {
                return;
            }

            try
            {
                // Clipboard access can throw, for example when another process holds the clipboard
                // open. The error is shown here instead of escaping the event handler.
                Clipboard.SetText(recoveryResult.RecoveryDirectory);
            }
            catch (Exception exception)
            {
                ErrorText.Text = $"Windows could not copy the recovery path: {exception.Message}";
                ErrorText.Visibility = Visibility.Visible;
            }
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            Decision = WorkspaceRecoveryDecision.Exit;
            // This is the only handler that closes with a false dialog result.
            DialogResult = false;
        }

        private void SetWorking(bool isWorking)
        {
            working = isWorking;
            PreserveButton.IsEnabled = !isWorking
                && recoveryResult is null
                && PreserveAcknowledgement.IsChecked == true;
            RetryButton.IsEnabled = !isWorking && recoveryResult is null;
            // Exit is disabled only while work is in progress, and it comes back after success or
            // failure.
            ExitButton.IsEnabled = !isWorking;
            PreserveButton.Content = isWorking
                ? "Preserving and verifying…"
                : "Preserve data & prepare a new workspace";
        }

        private static string FormatBytes(long bytes)
        {
            string[] suffixes = { "B", "KB", "MB", "GB" };
            // Negative sizes are clamped to 0, and division stops at GB, so 3 TB prints as "3072
            // GB". Examples: 1536 gives "1.5 KB", and 1024 gives "1 KB" because "0.##" drops
            // trailing zeros.
            double value = Math.Max(0, bytes);
            int index = 0;
            while (value >= 1024 && index < suffixes.Length - 1)
            {
                value /= 1024;
                index++;
            }

            return $"{value:0.##} {suffixes[index]}";
        }
    }
}
