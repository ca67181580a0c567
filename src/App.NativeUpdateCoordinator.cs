/*
 * Takes a native application update from check through background download, prompt and install. It
 * keeps the flow's state in a few fields and shows it through an UpdatePresentationWorkflow and
 * host callbacks. CheckAsync asks the update service for a newer manifest, stages it into
 * PreparedUpdate and queues a prompt, and RunTimerAsync later re-offers that prompt or re-checks
 * once the interval has passed. TryShowPreparedPrompt shows prompts only when the shell is idle,
 * not on the payment screen and has no modal open. A mandatory update ignores dismissal and
 * postponement and installs itself after a ten-second countdown, while an optional update can be
 * dismissed for the session or postponed for an hour through a stored preference.
 */
using System.Globalization;

namespace MelreVo
{
    /// <summary>
    /// Owns staged update preparation, prompt policy, and installation without
    /// turning the shell into a second update-state machine.
    /// </summary>
    public sealed class NativeUpdateCoordinator
    {
        /// <summary>
        /// Seconds a staged mandatory prompt stays on screen before installation starts; copied
        /// into mandatoryCountdownSeconds when the automatic countdown begins.
        /// </summary>
        private const int MandatoryReadDelaySeconds = 10;

        /// <summary>
        /// The service and API are factories invoked on every use, so each call reaches whatever
        /// instance the factory returns at that moment.
        /// </summary>
        private readonly Func<UpdateService> service;
        private readonly Func<ITechApiClient> api;
        private readonly LocalSecureStore localStore;
        private readonly CancellationToken cancellationToken;
        private readonly UpdatePresentationWorkflow presentation;
        /// <summary>
        /// Host queries that TryShowPreparedPrompt reads each time it decides whether a prompt may
        /// appear now.
        /// </summary>
        private readonly Func<string> currentScreen;
        private readonly Func<bool> shellBusy;
        private readonly Func<bool> modalActive;
        private readonly Action<string> setFooter;
        private readonly Action notifyHost;
        private readonly Action focusPrompt;
        /// <summary>
        /// Runs the given work under a busy caption; used for manual checks, retries and the
        /// install itself.
        /// </summary>
        private readonly Func<string, Func<Task>, Task> withBusy;
        private readonly Func<string> appVersion;
        private readonly Action shutdown;

        /// <summary>
        /// Re-entrancy guard: while set, another CheckAsync returns at once and ShowOrPrepareAsync
        /// only reports that a check is in progress.
        /// </summary>
        private bool preparationRunning;
        /// <summary>
        /// Marks a requested prompt that may still be waiting for the shell to become idle; cleared
        /// when shown, dismissed, postponed or installing.
        /// </summary>
        private bool promptPending;
        /// <summary>
        /// Lets the mandatory countdown start at most once per update found by a check; reset each
        /// time a check returns an update.
        /// </summary>
        private bool mandatoryAutomaticAttempted;
        /// <summary>
        /// Set during any install run, mandatory or not, so a second RunUpdateAsync call or the
        /// countdown cannot start another install.
        /// </summary>
        private bool mandatoryInstallRunning;
        private int mandatoryCountdownSeconds;
        private string lastCheckError = "";
        /// <summary>
        /// Version dismissed for this session, compared case-insensitively; cleared when the user
        /// opens the update explicitly or postpones it.
        /// </summary>
        private string declinedVersion = "";
        /// <summary>
        /// MinValue makes the first RunTimerAsync call check immediately.
        /// </summary>
        private DateTimeOffset lastCheckUtc = DateTimeOffset.MinValue;
        public NativeUpdateCoordinator(
            Func<UpdateService> service,
            Func<ITechApiClient> api,
            LocalSecureStore localStore,
            CancellationToken cancellationToken,
            UpdatePresentationWorkflow presentation,
            Func<string> currentScreen,
            Func<bool> shellBusy,
            Func<bool> modalActive,
            Action<string> setFooter,
            Action notifyHost,
            Action focusPrompt,
            Func<string, Func<Task>, Task> withBusy,
            Func<string> appVersion,
            Action shutdown)
        {
            this.service = service;
            this.api = api;
            this.localStore = localStore;
            this.cancellationToken = cancellationToken;
            this.presentation = presentation;
            this.currentScreen = currentScreen;
            this.shellBusy = shellBusy;
            this.modalActive = modalActive;
            this.setFooter = setFooter;
            this.notifyHost = notifyHost;
            this.focusPrompt = focusPrompt;
            this.withBusy = withBusy;
            this.appVersion = appVersion;
            this.shutdown = shutdown;
        }

        /// <summary>
        /// Manifest from the latest successful check; null when nothing newer was found or
        /// suppression dropped the update.
        /// </summary>
        public UpdateManifest? PendingUpdate { get; private set; }

        /// <summary>
        /// Staged download; can stay null for a mandatory update whose staging failed, in which
        /// case the prompt offers a retry instead of an install.
        /// </summary>
        public PreparedUpdate? PreparedUpdate { get; private set; }

        public bool ReadyVisible => presentation.ReadyVisible;

        public bool StatusVisible => presentation.StatusVisible;

        public bool MandatoryReady => PendingUpdate?.Mandatory == true;

        public bool HasPendingUpdate => PendingUpdate is not null;

        /// <summary>
        /// A background check leaves earlier error text in place and keeps "nothing newer" and
        /// errors out of the footer; a manual one reports both.
        /// </summary>
        public async Task CheckAsync(bool background)
        {
            if (!App.AllowsNativeUpdates)
            {
                FileLogger.Info(
                    "Native update check skipped for isolated " +
                    App.RuntimeProfile.EnvironmentName +
                    " channel.");
                return;
            }

            if (!background)
                lastCheckError = "";

            // Sits after the error reset, so a manual call during a running check still clears the
            // old error text.
            if (preparationRunning)
                return;

            preparationRunning = true;
            bool checkSucceeded = false;
            // Stamped before the request, so a failed check also waits a full interval before the
            // timer tries again.
            lastCheckUtc = DateTimeOffset.UtcNow;
            try
            {
                PendingUpdate = await service().CheckAsync(cancellationToken);
                // Separates a failed manifest request from a failed download in the catch block
                // below.
                checkSucceeded = true;
                Notify();
                if (PendingUpdate is not null)
                {
                    mandatoryAutomaticAttempted = false;
                    setFooter("Downloading PitPro POS " + PendingUpdate.Version + " in the background");
                    PreparedUpdate = await service().PrepareUpdateAsync(PendingUpdate, cancellationToken);
                    await ReportActivitySafelyAsync("downloaded", PendingUpdate.Version);
                    setFooter("PitPro POS " + PendingUpdate.Version + " is ready to install");

                    RefreshPresentation();
                    // Mandatory releases always prompt; optional ones prompt only if not postponed
                    // in the local store and not declined this session. Declining 2.4.1, for
                    // example, blocks its prompt until the user opens the update, while 2.4.2
                    // prompts normally.
                    bool eligibleForPrompt = PreparedUpdate.Manifest.Mandatory ||
                        (!await IsPostponedAsync(PreparedUpdate.Manifest.Version) &&
                        !string.Equals(
                            declinedVersion,
                            PreparedUpdate.Manifest.Version,
                            StringComparison.OrdinalIgnoreCase));
                    if (eligibleForPrompt)
                        ShowPreparedPrompt();
                    return;
                }
                else if (!background)
                {
                    // A suppression reason from the service separates a paused recovery from
                    // simply having nothing newer.
                    setFooter(string.IsNullOrWhiteSpace(service().LastUpdateSuppressionReason)
                        ? "No newer verified update is available"
                        : "Update recovery paused to prevent a restart loop");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the check quietly; the finally block still clears the guard.
                return;
            }
            catch (Exception ex)
            {
                FileLogger.Warning("Update check or background staging skipped: " + ex.Message);
                // The failure is recorded against PendingUpdate only when the check succeeded
                // and staging failed.
                if (checkSucceeded && PendingUpdate is not null)
                {
                    // Each staging failure is recorded; once the transaction store reports that
                    // this update should be suppressed, the update is dropped so neither the timer
                    // nor a mandatory prompt keeps retrying it.
                    NativeUpdateTransactionStore.RecordPreparationFailure(
                        App.RuntimeProfile,
                        PendingUpdate,
                        ex.ToString());
                    if (NativeUpdateTransactionStore.ShouldSuppress(
                        App.RuntimeProfile,
                        PendingUpdate,
                        out string suppressionReason))
                    {
                        lastCheckError = suppressionReason;
                        // With PreparedUpdate null, RunTimerAsync goes back to interval checks
                        // instead of re-offering a prompt.
                        PendingUpdate = null;
                        PreparedUpdate = null;
                        promptPending = false;
                        presentation.ReadyVisible = false;
                        setFooter("Update repair paused safely");
                        RefreshPresentation();
                        ShowStatus("Required update retry paused", suppressionReason);
                        return;
                    }
                }
                if (PendingUpdate?.Mandatory ?? false)
                {
                    // A required release that could not be prepared still shows
                    // the update prompt so it can be retried.
                    lastCheckError = ex.Message;
                    setFooter("Required update could not be prepared");
                    RefreshPresentation();
                    ShowPreparedPrompt();
                }
                // On a manual check this overwrites any mandatory-path message, and
                // ShowOrPrepareAsync reads the result to choose its status text.
                if (!background)
                {
                    lastCheckError = ex.Message;
                    setFooter("Update check skipped: " + ex.Message);
                }
            }
            finally
            {
                // Cleared in finally so a later check can run after success, failure or
                // cancellation.
                preparationRunning = false;
                Notify();
            }
        }

        /// <summary>
        /// With a staged update it only re-offers a hidden, still-eligible prompt and runs no new
        /// check; otherwise it checks once UpdateCheckInterval has elapsed since lastCheckUtc.
        /// </summary>
        public async Task RunTimerAsync()
        {
            if (PreparedUpdate is not null)
            {
                // The declined-version comparison runs first, so a declined version skips the
                // store read.
                if (!presentation.ReadyVisible &&
                    (PreparedUpdate.Manifest.Mandatory ||
                        (!string.Equals(
                            declinedVersion,
                            PreparedUpdate.Manifest.Version,
                            StringComparison.OrdinalIgnoreCase) &&
                        !await IsPostponedAsync(PreparedUpdate.Manifest.Version))))
                    ShowPreparedPrompt();
                return;
            }

            if (DateTimeOffset.UtcNow - lastCheckUtc >= BackgroundWorkPolicy.UpdateCheckInterval)
                await CheckAsync(background: true);
        }

        /// <summary>
        /// User-initiated entry point: it shows an existing staged update at once, or else runs a
        /// manual check under the busy caption and reports the outcome.
        /// </summary>
        public async Task ShowOrPrepareAsync()
        {
            if (!App.AllowsNativeUpdates)
            {
                ShowStatus(
                    "Demo updates use a fresh download",
                    "This isolated Demo workstation does not replace itself. Download the newest Demo EXE from the PitPro POS website; Production workstations continue using signed in-app updates.");
                return;
            }

            if (preparationRunning)
            {
                ShowStatus(
                    "Update check in progress",
                    "PitPro POS is already checking and preparing any newer signed build in the background. You will be notified as soon as it is ready.");
                return;
            }

            if (PreparedUpdate is not null)
            {
                // Opening the update explicitly lifts a session dismissal of that version.
                declinedVersion = "";
                ShowPreparedPrompt();
                return;
            }

            await withBusy("Checking for update", () => CheckAsync(background: false));
            // Outcomes are reported in this order: staged prompt, check error, service suppression
            // reason, then up to date.
            if (PreparedUpdate is not null)
            {
                declinedVersion = "";
                ShowPreparedPrompt();
            }
            else if (!string.IsNullOrWhiteSpace(lastCheckError))
            {
                ShowStatus(
                    "Update check could not complete",
                    "PitPro POS could not reach or verify the update service. Confirm the internet connection and try again. Details: " + lastCheckError);
            }
            else if (!string.IsNullOrWhiteSpace(service().LastUpdateSuppressionReason))
            {
                ShowStatus(
                    "Automatic update safely paused",
                    service().LastUpdateSuppressionReason);
            }
            else
            {
                ShowStatus("PitPro POS is up to date", "No newer signed and verified update is available. This workstation is running " + appVersion() + ".");
            }
        }

        /// <summary>
        /// Accepts a staged update or an unstaged mandatory one (the retry prompt); it sets
        /// promptPending first so a deferred display can happen later.
        /// </summary>
        public void ShowPreparedPrompt()
        {
            if (PreparedUpdate is null && PendingUpdate?.Mandatory != true)
                return;

            promptPending = true;
            TryShowPreparedPrompt();
        }

        public void TryShowPreparedPrompt()
        {
            // True for any pending mandatory update, staged or not; when one is also staged it
            // selects the automatic countdown path below.
            bool requiredPreparationUnavailable =
                PendingUpdate?.Mandatory ?? false;
            // A deferred prompt keeps promptPending set, so a later call such as CloseStatus can
            // still show it.
            if (!promptPending ||
                (PreparedUpdate is null && !requiredPreparationUnavailable) ||
                currentScreen() == "payment-pos" ||
                shellBusy() ||
                modalActive())
            {
                return;
            }

            promptPending = false;
            presentation.ReadyVisible = true;
            RefreshPresentation();
            // Only the first display of a staged mandatory update starts the countdown, and that
            // path skips focusPrompt.
            if (requiredPreparationUnavailable &&
                PreparedUpdate is not null &&
                !mandatoryAutomaticAttempted)
            {
                mandatoryAutomaticAttempted = true;
                mandatoryCountdownSeconds = MandatoryReadDelaySeconds;
                RefreshPresentation();
                // Not awaited, so this method returns while the countdown runs on its own.
                _ = RunMandatoryUpdateAfterRenderAsync();
                return;
            }

            focusPrompt();
        }

        public void ShowStatus(string title, string message)
        {
            presentation.UpdateStatusTitle = title;
            presentation.UpdateStatusMessage = message;
            presentation.StatusVisible = true;
            Notify();
            focusPrompt();
        }

        public void CloseStatus()
        {
            presentation.StatusVisible = false;
            Notify();
            // Re-attempts any prompt deferred while the status panel was open.
            TryShowPreparedPrompt();
        }

        public void DismissForSession()
        {
            // Mandatory updates cannot be dismissed.
            if (MandatoryReady)
                return;

            // With nothing staged the declined version becomes empty and only the panel is hidden.
            declinedVersion = PreparedUpdate?.Manifest.Version ?? "";
            promptPending = false;
            presentation.ReadyVisible = false;
            Notify();
            setFooter(PreparedUpdate is null
                ? "Update dismissed"
                : "PitPro POS " + PreparedUpdate.Manifest.Version + " is ready when you choose Update");
        }

        public async Task PostponeAsync()
        {
            if (PreparedUpdate is null)
                return;
            if (PreparedUpdate.Manifest.Mandatory)
                return;

            // The expiry is stored as round-trip ("O") text under a per-version key, which
            // IsPostponedAsync parses back; the session dismissal is cleared because the
            // postponement now governs.
            var untilUtc = DateTimeOffset.UtcNow.AddHours(1);
            await localStore.SavePreferenceAsync(
                PostponePreferenceKey(PreparedUpdate.Manifest.Version),
                untilUtc.ToString("O", CultureInfo.InvariantCulture),
                cancellationToken);
            declinedVersion = "";
            promptPending = false;
            presentation.ReadyVisible = false;
            Notify();
            setFooter($"Update postponed until {untilUtc.ToLocalTime():t}");
        }

        /// <summary>
        /// A staged update installs directly; otherwise the mandatory check is re-run and the retry
        /// prompt returns if the update is still unstaged.
        /// </summary>
        public async Task RetryOrRunPreparedAsync()
        {
            if (PreparedUpdate is not null)
            {
                await RunUpdateAsync();
                return;
            }

            presentation.ReadyVisible = false;
            promptPending = false;
            RefreshPresentation();
            await withBusy(
                "Retrying required PitPro POS update",
                () => CheckAsync(background: false));
            if (PendingUpdate?.Mandatory == true && PreparedUpdate is null)
                ShowPreparedPrompt();
        }

        public async Task RunUpdateAsync()
        {
            if (PendingUpdate is null || PreparedUpdate is null || mandatoryInstallRunning)
                return;

            // Captured so the busy callback and the finally block act on the update this install
            // started with, even if the properties change meanwhile.
            var update = PendingUpdate;
            var prepared = PreparedUpdate;
            bool mandatory = prepared.Manifest.Mandatory;
            bool updaterStarted = false;
            mandatoryInstallRunning = true;
            presentation.ReadyVisible = false;
            promptPending = false;
            RefreshPresentation();
            FileLogger.Info("Starting prepared update install. Version=" + update.Version + "; StagedExe=" + prepared.DownloadedExePath);
            try
            {
                await ReportActivitySafelyAsync("install_started", update.Version);
                await withBusy("Updating PitPro POS to version " + update.Version + ". The app will restart automatically.", async () =>
                {
                    // The relaunch and in-process shutdown must stay together.
                    await service().ApplyPreparedUpdateAndRestartAsync(prepared, cancellationToken);
                    // Set only after the apply call returns, so an exception from it leaves this
                    // false.
                    updaterStarted = true;
                    shutdown();
                });
            }
            finally
            {
                mandatoryInstallRunning = false;
                // A failed mandatory install re-queues the prompt, while an optional one leaves it
                // hidden; in both cases the exception still reaches the caller.
                if (mandatory && !updaterStarted)
                {
                    setFooter("Required update failed. Retry is required to continue.");
                    ShowPreparedPrompt();
                }
            }
        }

        /// <summary>
        /// Counts down once a second, so with the 10-second delay it waits ten ticks and then
        /// installs. It stops early if the prompt is hidden, the update is no longer mandatory, or
        /// an install is already running.
        /// </summary>
        private async Task RunMandatoryUpdateAfterRenderAsync()
        {
            try
            {
                while (mandatoryCountdownSeconds > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                    if (!presentation.ReadyVisible ||
                        PreparedUpdate?.Manifest.Mandatory != true ||
                        mandatoryInstallRunning)
                    {
                        return;
                    }

                    mandatoryCountdownSeconds--;
                    RefreshPresentation();
                }

                // Checked again after the last tick, since the prompt or update may have changed
                // during the final delay.
                if (presentation.ReadyVisible &&
                    PreparedUpdate?.Manifest.Mandatory == true &&
                    !mandatoryInstallRunning)
                {
                    await RunUpdateAsync();
                }
            }
            catch (OperationCanceledException)
            {
                // Shutdown was already requested before the countdown completed.
            }
        }

        /// <summary>
        /// A missing or unparsable preference counts as not postponed, and RoundtripKind keeps the
        /// offset written in the "O" form.
        /// </summary>
        private async Task<bool> IsPostponedAsync(string version)
        {
            return DateTimeOffset.TryParse(
                    await localStore.LoadPreferenceAsync(PostponePreferenceKey(version), cancellationToken),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var until) &&
                until > DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// Reports an update event without blocking the flow: a linked token caps it at two
        /// seconds, and cancellation from either source or any other error is logged rather than
        /// thrown, so staging and install carry on.
        /// </summary>
        private async Task ReportActivitySafelyAsync(string eventType, string targetVersion)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(2));
                await api().ReportUpdateActivityAsync(eventType, targetVersion, timeout.Token);
            }
            catch (OperationCanceledException)
            {
                FileLogger.Warning(
                    "Native update activity report timed out. Event=" +
                    eventType +
                    "; Version=" +
                    targetVersion);
            }
            catch (Exception ex)
            {
                FileLogger.Warning(
                    $"Native update activity report skipped. Event={eventType}; Version={targetVersion}; Error={ex.Message}");
            }
        }

        private void RefreshPresentation()
        {
            // The version falls back from the staged manifest to the pending one to empty; the
            // countdown and last error go along for display.
            presentation.ConfigureReady(
                PendingUpdate?.Mandatory == true,
                PreparedUpdate is not null,
                PreparedUpdate?.Manifest.Version ?? PendingUpdate?.Version ?? "",
                PreparedUpdate?.Manifest.SigningStatus ?? "",
                mandatoryCountdownSeconds,
                lastCheckError);
            Notify();
        }

        private void Notify()
        {
            notifyHost();
        }

        private static string PostponePreferenceKey(string version)
        {
            // Trimmed so versions differing only in surrounding whitespace share a key; null maps
            // to the bare prefix.
            return "native-update-postpone:" + (version ?? "").Trim();
        }
    }
}
