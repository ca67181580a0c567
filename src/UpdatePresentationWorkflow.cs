/*
 * Holds the presentation state for a status overlay and an update-ready overlay. The two
 * visibility flags raise change notices for their matching Visibility properties. Every
 * ready-overlay text, visibility and enabled flag is computed from six private fields. Those
 * fields are written only by ConfigureReady, which then notifies each dependent property, so
 * callers must go through it for bindings to refresh. The mandatory and prepared flags together
 * choose the wording: retry guidance when a mandatory update is not prepared, and a countdown once
 * it is.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

/// <summary>Presentation state for ready and mandatory-update surfaces.</summary>
public sealed class UpdatePresentationWorkflow : ObservableViewModel
{
    private bool readyVisible;
    private bool statusVisible;
    private string statusTitle = "";
    private string statusMessage = "";
    private bool mandatory;
    private bool prepared;
    private string version = "";
    private string signingStatus = "";
    private int countdownSeconds;
    private string preparationError = "";

    public bool ReadyVisible
    {
        get => readyVisible;
        set
        {
            // The dependent Visibility is re-announced only when SetProperty reports that the flag
            // actually changed.
            if (SetProperty(ref readyVisible, value))
                OnPropertyChanged(nameof(UpdateReadyOverlayVisibility));
        }
    }

    public bool StatusVisible
    {
        get => statusVisible;
        set
        {
            if (SetProperty(ref statusVisible, value))
                OnPropertyChanged(nameof(UpdateStatusOverlayVisibility));
        }
    }

    /// <summary>
    /// Null is stored as an empty string, so bindings never receive null.
    /// </summary>
    public string UpdateStatusTitle { get => statusTitle; set => SetProperty(ref statusTitle, value ?? ""); }
    public string UpdateStatusMessage { get => statusMessage; set => SetProperty(ref statusMessage, value ?? ""); }
    
    public Visibility UpdateReadyOverlayVisibility => ReadyVisible ? Visibility.Visible : Visibility.Collapsed;
    public Visibility UpdateStatusOverlayVisibility => StatusVisible ? Visibility.Visible : Visibility.Collapsed;

    public bool MandatoryUpdateReady => mandatory;
    
    public Visibility UpdateReadyOptionalActionsVisibility => mandatory ? Visibility.Collapsed : Visibility.Visible;
    public Visibility UpdateReadyMandatoryActionVisibility => mandatory ? Visibility.Visible : Visibility.Collapsed;

    public string UpdateReadyEyebrow => mandatory ? "MANDATORY UPDATE" : "UPDATE READY";

    public string MandatoryUpdateCountdownText
    {
        get
        {
            // A countdown only makes sense for a prepared mandatory update; every other
            // combination shows retry guidance.
            if (!prepared || !mandatory)
                return "The required update is not ready. Check the connection and use the retry button.";

            // Zero or a negative count means the automatic install is starting.
            if (countdownSeconds <= 0)
                return "PitPro POS is starting the required update now. It will reopen automatically.";

            // For example, 1 gives "1 second" and 5 gives "5 seconds".
            return $"Please read this notice. PitPro POS will close and install the update automatically in {countdownSeconds} second{(countdownSeconds == 1 ? "" : "s")}.";
        }
    }

    public string MandatoryUpdateActionText
    {
        get
        {
            // This uses the same condition as MandatoryUpdateActionEnabled, so the button reads
            // "install now" exactly when it can be clicked.
            if (!prepared || !mandatory || countdownSeconds <= 0)
                return "Install required update now";

            return $"Installing automatically in {countdownSeconds}s";
        }
    }

    /// <summary>
    /// While a prepared mandatory countdown is above zero, the button is disabled and shows the
    /// remaining seconds.
    /// </summary>
    public bool MandatoryUpdateActionEnabled => !prepared || !mandatory || countdownSeconds <= 0;

    public string UpdateReadyTitle
    {
        get
        {
            // A blank or whitespace-only version falls back to the generic titles below.
            if (!string.IsNullOrWhiteSpace(version))
            {
                if (!prepared && mandatory)
                    return "PitPro POS " + version + " is required";

                return "PitPro POS " + version + " is ready";
            }

            return !prepared && mandatory
                ? "A required PitPro POS update must be installed"
                : "PitPro POS update";
        }
    }

    public string UpdateReadyMessage
    {
        get
        {
            if (prepared)
            {
                if (!mandatory)
                    return "The signed update has been fully downloaded and verified. Update now will close PitPro POS, replace this workstation version, and reopen the app.";

                return "This signed release is required for this workstation. PitPro POS will close, install the verified update, and reopen automatically.";
            }

            // The error details are appended only when they are not blank.
            if (mandatory)
                return "This required release could not be fully downloaded and verified. PitPro POS cannot continue until the update succeeds. Check the connection, then retry." + (string.IsNullOrWhiteSpace(preparationError) ? "" : " Details: " + preparationError);

            return "The update is being prepared.";
        }
    }

    public string UpdateReadySigningText
    {
        get
        {
            if (prepared)
            {
                var status = signingStatus ?? "";
                // A case-insensitive match picks the managed-workstation wording; any other value,
                // including empty, gives the signing-service wording.
                if (string.Equals(status, "self_signed", StringComparison.OrdinalIgnoreCase))
                    return "Verified PitPro POS managed-workstation signature";
                return "Verified trusted signing-service signature";
            }

            // An optional update that is still being prepared shows no signing line.
            if (!mandatory)
                return "";

            return "Signed package download and verification required";
        }
    }

    /// <summary>
    /// Fields are assigned before any notification, so each handler reads the complete new state.
    /// Seconds are not range-checked, and a negative value behaves like zero.
    /// </summary>
    public void ConfigureReady(bool isMandatory, bool isPrepared, string releaseVersion, string releaseSigningStatus, int seconds, string error)
    {
        mandatory = isMandatory;
        prepared = isPrepared;
        version = releaseVersion ?? "";
        signingStatus = releaseSigningStatus ?? "";
        countdownSeconds = seconds;
        preparationError = error ?? "";

        // Notify all properties that depend on the ready state
        OnPropertyChanged(nameof(MandatoryUpdateReady));
        OnPropertyChanged(nameof(UpdateReadyOptionalActionsVisibility));
        OnPropertyChanged(nameof(UpdateReadyMandatoryActionVisibility));
        OnPropertyChanged(nameof(UpdateReadyEyebrow));
        OnPropertyChanged(nameof(MandatoryUpdateCountdownText));
        OnPropertyChanged(nameof(MandatoryUpdateActionText));
        OnPropertyChanged(nameof(MandatoryUpdateActionEnabled));
        OnPropertyChanged(nameof(UpdateReadyTitle));
        OnPropertyChanged(nameof(UpdateReadyMessage));
        OnPropertyChanged(nameof(UpdateReadySigningText));
    }
}
