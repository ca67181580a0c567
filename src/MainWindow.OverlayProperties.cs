/*
 * Exposes the data-binding surface of the main window's confirmation screens and overlays: vehicle
 * and customer confirmation, cash pay-in/out, terminal and print progress, first technician setup,
 * password and PIN changes, paid-order notes, receipt email, oil reset, support chat, remote
 * support, sync conflicts and notes. Most members are computed getters that read private state
 * such as selectedVehicle, selectedCustomer, currentScreen and the show* flags, and turn it into
 * Visibility values or display text. Settable members store through Set, and several setters also
 * raise change notifications for the computed members that depend on them. Computed members
 * without a setter are re-read only when other code raises a change for their names.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace MelreVo
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The VIN entry box is shown only when ConfirmVehicleVinEditable is true; that flag also
        /// selects the first branch of ConfirmVehicleStatusText below.
        /// </summary>
        public System.Windows.Visibility ConfirmVehicleVinEntryVisibility => ConfirmVehicleVinEditable ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Read-only plate text for the locked view, falling back to "Not provided" when there is
        /// no vehicle or its plate is blank or whitespace.
        /// </summary>
        public string ConfirmVehiclePlateText
        {
            get
            {
                var plate = selectedVehicle?.Plate;
                return !string.IsNullOrWhiteSpace(plate) ? plate! : "Not provided";
            }
        }
        /// <summary>
        /// Has no backing field here; reads and writes go straight to
        /// VehicleFormScreen.ConfirmationPlate, so the typed plate is kept by the form screen.
        /// </summary>
        public string ConfirmVehiclePlateEntry
        {
            get => VehicleFormScreen.ConfirmationPlate;
            set => VehicleFormScreen.ConfirmationPlate = value;
        }
        /// <summary>
        /// The plate can be typed only on the "vehicle-confirm" screen and only when the selected
        /// vehicle has no usable plate. A null selectedVehicle counts as having no plate, so it is
        /// editable on that screen.
        /// </summary>
        public bool ConfirmVehiclePlateEditable =>
            currentScreen == "vehicle-confirm" &&
            string.IsNullOrWhiteSpace(selectedVehicle?.Plate);
        /// <summary>
        /// This property and ConfirmVehiclePlateEntryVisibility below are exact opposites, so
        /// either the locked text or the entry box is shown, never both.
        /// </summary>
        public Visibility ConfirmVehiclePlateLockedVisibility =>
            ConfirmVehiclePlateEditable ? Visibility.Collapsed : Visibility.Visible;
        public Visibility ConfirmVehiclePlateEntryVisibility =>
            ConfirmVehiclePlateEditable ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Formats with "N0", which adds group separators and drops decimals, so 123456 becomes
        /// "123,456" under a culture that uses commas. A missing vehicle or odometer shows "0".
        /// </summary>
        public string ConfirmVehicleOdometerText => selectedVehicle?.Odometer?.ToString("N0") ?? "0";
        /// <summary>
        /// Year, make, model and trim each fall back to "Not found" when null, empty or whitespace
        /// only.
        /// </summary>
        public string ConfirmVehicleYearText => !string.IsNullOrWhiteSpace(selectedVehicle?.Year) ? selectedVehicle.Year! : "Not found";
        public string ConfirmVehicleMakeText => !string.IsNullOrWhiteSpace(selectedVehicle?.Make) ? selectedVehicle.Make! : "Not found";
        public string ConfirmVehicleModelText => !string.IsNullOrWhiteSpace(selectedVehicle?.Model) ? selectedVehicle.Model! : "Not found";
        public string ConfirmVehicleTrimText => !string.IsNullOrWhiteSpace(selectedVehicle?.Trim) ? selectedVehicle.Trim! : "Not found";
        /// <summary>
        /// The engine is first passed through VehicleEnginePresentation.Format, and FirstNonBlank
        /// substitutes "Not found" when that result is blank.
        /// </summary>
        public string ConfirmVehicleEngineText => selectedVehicle is null ? "Not found" : MainWindow.FirstNonBlank(VehicleEnginePresentation.Format(selectedVehicle.Engine), "Not found");
        /// <summary>
        /// A VIN-editable profile is checked first. Otherwise a positive Id means a saved record. A
        /// null vehicle or null Id also takes the saved-vehicle branch, because the lifted
        /// comparison "&lt;= 0" is false and is then negated. An Id of 0 or less takes the
        /// decoded-VIN wording. In each branch the plate-editable flag decides between "add plate"
        /// and "locked".
        /// </summary>
        public string ConfirmVehicleStatusText => ConfirmVehicleVinEditable
            ? "Vehicle profile is ready. Add the optional VIN if it is available."
            : !(selectedVehicle?.Id <= 0)
                ? ConfirmVehiclePlateEditable ? "Saved vehicle found. Add plate if available, then continue." : "Saved vehicle found. Vehicle fields are locked."
                : ConfirmVehiclePlateEditable ? "VIN decoded successfully. Add plate if available, then continue." : "VIN decoded successfully. Vehicle fields are locked.";

        /// <summary>
        /// The customer confirmation panel is tied only to the "customer-confirm" screen and has no
        /// separate show flag.
        /// </summary>
        public Visibility CustomerConfirmVisibility => currentScreen == "customer-confirm" ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// First and last names come from the dedicated fields when present. Otherwise they are
        /// split out of DisplayName, and an empty string is passed when the customer or DisplayName
        /// is null.
        /// </summary>
        public string ConfirmCustomerFirstNameText => !string.IsNullOrWhiteSpace(selectedCustomer?.FirstName) ? selectedCustomer.FirstName! : ProductNavigationPolicy.ExtractFirstName(selectedCustomer?.DisplayName ?? "");
        public string ConfirmCustomerLastNameText => !string.IsNullOrWhiteSpace(selectedCustomer?.LastName) ? selectedCustomer.LastName! : ProductNavigationPolicy.ExtractLastName(selectedCustomer?.DisplayName ?? "");
        /// <summary>
        /// Address, city, zip and state each show "Not provided" when blank.
        /// </summary>
        public string ConfirmCustomerAddressText => !string.IsNullOrWhiteSpace(selectedCustomer?.Address) ? selectedCustomer.Address! : "Not provided";
        public string ConfirmCustomerCityText => !string.IsNullOrWhiteSpace(selectedCustomer?.City) ? selectedCustomer.City! : "Not provided";
        public string ConfirmCustomerZipText => !string.IsNullOrWhiteSpace(selectedCustomer?.PostalCode) ? selectedCustomer.PostalCode! : "Not provided";
        public string ConfirmCustomerStateText => !string.IsNullOrWhiteSpace(selectedCustomer?.State) ? selectedCustomer.State! : "Not provided";
        /// <summary>
        /// Phone and email fall back to parts of the combined Contact string, with index 0 for the
        /// phone and index 1 for the email.
        /// </summary>
        public string ConfirmCustomerPhoneText => !string.IsNullOrWhiteSpace(selectedCustomer?.Phone) ? selectedCustomer.Phone! : ProductNavigationPolicy.ContactPart(selectedCustomer?.Contact ?? "", 0);
        public string ConfirmCustomerEmailText => !string.IsNullOrWhiteSpace(selectedCustomer?.Email) ? selectedCustomer.Email! : ProductNavigationPolicy.ContactPart(selectedCustomer?.Contact ?? "", 1);

        public Visibility CashFormVisibility => showCashForm ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Only the exact value "pay_in" selects pay-in wording. Any other cashEntryType, including
        /// null or empty, shows the pay-out texts here and in the three members below.
        /// </summary>
        public string CashEntryEyebrow => cashEntryType == "pay_in" ? "PAY IN" : "PAY OUT";
        public string CashEntryTitle => cashEntryType == "pay_in" ? "Add cash to the drawer" : "Remove cash from the drawer";
        public string CashEntrySubtitle => cashEntryType == "pay_in" ? "Record cash added outside a customer payment." : "Record cash removed outside a customer refund.";
        public string CashEntryActionText => cashEntryType == "pay_in" ? "Save Pay In" : "Save Pay Out";

        public Visibility FleetFormVisibility => showFleetForm ? Visibility.Visible : Visibility.Collapsed;
        public Visibility FleetSearchOverlayVisibility => showFleetSearchOverlay ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ManualCardBrandOverlayVisibility => showManualCardBrandOverlay ? Visibility.Visible : Visibility.Collapsed;
        public Visibility TerminalSelectionOverlayVisibility => showTerminalSelectionOverlay ? Visibility.Visible : Visibility.Collapsed;
        public Visibility TerminalProcessingOverlayVisibility => showTerminalProcessingOverlay ? Visibility.Visible : Visibility.Collapsed;
        public Visibility PrintProcessingOverlayVisibility => showPrintProcessingOverlay ? Visibility.Visible : Visibility.Collapsed;
        public Visibility PrintErrorOverlayVisibility => showPrintErrorOverlay ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The print and terminal progress texts use internal setters, so the UI binds to them
        /// read-only while code in this assembly updates them through Set.
        /// </summary>
        public string PrintProcessingTitle
        {
            get => printProcessingTitle;
            internal set => Set(ref printProcessingTitle, value);
        }
        public string PrintProcessingMessage
        {
            get => printProcessingMessage;
            internal set => Set(ref printProcessingMessage, value);
        }
        public string PrintErrorTitle
        {
            get => printErrorTitle;
            internal set => Set(ref printErrorTitle, value);
        }
        public string PrintErrorMessage
        {
            get => printErrorMessage;
            internal set => Set(ref printErrorMessage, value);
        }
        public string TerminalProcessingTitle
        {
            get => terminalProcessingTitle;
            internal set => Set(ref terminalProcessingTitle, value);
        }
        public string TerminalProcessingMessage
        {
            get => terminalProcessingMessage;
            internal set => Set(ref terminalProcessingMessage, value);
        }
        public string TerminalProcessingEyebrow
        {
            get => terminalProcessingEyebrow;
            internal set => Set(ref terminalProcessingEyebrow, value);
        }
        public string TerminalProcessingActionText
        {
            get => terminalProcessingActionText;
            internal set => Set(ref terminalProcessingActionText, value);
        }
        public string TerminalProcessingFailureText
        {
            get => terminalProcessingFailureText;
            internal set => Set(ref terminalProcessingFailureText, value);
        }
        public string TerminalProcessingInstructionText
        {
            get => terminalProcessingInstructionText;
            internal set => Set(ref terminalProcessingInstructionText, value);
        }
        /// <summary>
        /// Recomputed on every read from the timeout minutes, seconds remaining and deadline flag.
        /// Because it has no setter, the display only refreshes when the countdown code raises a
        /// change for this name.
        /// </summary>
        public string TerminalProcessingCountdownText => TerminalPaymentTimeoutPolicy.CountdownText(
            terminalProcessingTimeoutMinutes,
            terminalProcessingSecondsRemaining,
            terminalProcessingDeadlineReached);
        public bool TerminalProcessingCancelEnabled
        {
            get => terminalProcessingCancelEnabled;
            internal set => Set(ref terminalProcessingCancelEnabled, value);
        }
        /// <summary>
        /// Unlike most visibilities in this class, the terminal animation, failure, action and
        /// instruction visibilities are stored values set by the payment flow rather than derived
        /// from a flag.
        /// </summary>
        public Visibility TerminalProcessingAnimationVisibility
        {
            get => terminalProcessingAnimationVisibility;
            internal set => Set(ref terminalProcessingAnimationVisibility, value);
        }
        public Visibility TerminalProcessingFailureVisibility
        {
            get => terminalProcessingFailureVisibility;
            internal set => Set(ref terminalProcessingFailureVisibility, value);
        }
        public Visibility TerminalProcessingActionVisibility
        {
            get => terminalProcessingActionVisibility;
            internal set => Set(ref terminalProcessingActionVisibility, value);
        }
        public Visibility TerminalProcessingInstructionVisibility
        {
            get => terminalProcessingInstructionVisibility;
            internal set => Set(ref terminalProcessingInstructionVisibility, value);
        }
        public Visibility FirstSetupTechOverlayVisibility => showFirstSetupTechOverlay ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// firstSetupTechCreated switches the overlay from the entry form to the created panel, and
        /// also changes the button captions below.
        /// </summary>
        public Visibility FirstSetupTechFormVisibility => firstSetupTechCreated ? Visibility.Collapsed : Visibility.Visible;
        public Visibility FirstSetupTechCreatedVisibility => firstSetupTechCreated ? Visibility.Visible : Visibility.Collapsed;
        public string FirstSetupTechNameText
        {
            get => firstSetupTechNameText;
            set => Set(ref firstSetupTechNameText, value);
        }
        public string FirstSetupTechPinText
        {
            get => firstSetupTechPinText;
            set
            {
                // Input is reduced by OrderInputPolicy.DigitsOnly and then cut to its first four
                // characters. For example, if the result is "123456" the stored PIN becomes
                // "1234", while shorter results are stored as they are.
                var digits = OrderInputPolicy.DigitsOnly(value);
                Set(ref firstSetupTechPinText, digits.Length > 4 ? digits.Substring(0, 4) : digits);
            }
        }
        public string FirstSetupTechMessage
        {
            get => firstSetupTechMessage;
            set => Set(ref firstSetupTechMessage, value);
        }
        public string FirstSetupTechCredentials
        {
            get => firstSetupTechCredentials;
            set => Set(ref firstSetupTechCredentials, value);
        }
        /// <summary>
        /// After a technician is created, the primary button offers another creation and the
        /// secondary button finishes instead of cancelling.
        /// </summary>
        public string FirstSetupTechPrimaryText => firstSetupTechCreated ? "Create Another" : "Create Technician";
        public string FirstSetupTechSecondaryText => firstSetupTechCreated ? "Done Adding" : "Cancel";
        /// <summary>
        /// The pattern test binds tighter than "||", so the form shows when showPasswordForm is set
        /// or the current screen is any of the four password or PIN screens.
        /// </summary>
        public Visibility PasswordFormVisibility => showPasswordForm || currentScreen is "password-update" or "password-required" or "staff-pin" or "staff-pin-required" ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Both PIN screens share PIN wording, and an "admin" role gets the manager label. Among
        /// the other screens, "password-required" gets the first-password wording and all the rest
        /// get the plain update wording.
        /// </summary>
        public string SecurityFormTitle => currentScreen is "staff-pin" or "staff-pin-required"
            ? (currentUserRole == "admin" ? "Change Your Manager PIN" : "Change Your Staff PIN")
            : currentScreen == "password-required" ? "Create Your Permanent Password" : "Update Password";
        public string SecurityFormSubtitle => currentScreen is "staff-pin" or "staff-pin-required"
            ? "This four-digit PIN identifies you at this location so every order and sale is attributed to the correct person."
            : currentScreen == "password-required"
                ? "Your temporary password worked. Set a permanent password before using SyviDex POS."
                : "This also refreshes the secure local offline login verifier.";
        /// <summary>
        /// The three field labels switch between password and four-digit PIN wording using the same
        /// two staff PIN screen names as the title.
        /// </summary>
        public string CurrentPasswordLabel => currentScreen is "staff-pin" or "staff-pin-required" ? "Current Login PIN (blank for first setup)" : "Current Password";
        public string NewPasswordLabel => currentScreen is "staff-pin" or "staff-pin-required" ? "New 4-Digit Login PIN" : "New Password";
        public string ConfirmPasswordLabel => currentScreen is "staff-pin" or "staff-pin-required" ? "Confirm Login PIN" : "Confirm New Password";
        public string SecuritySubmitText => currentScreen is "staff-pin" or "staff-pin-required"
            ? "Save Login PIN"
            : currentScreen == "password-required" ? "Set Password and Continue" : "Update Password";
        public Visibility InvoiceEditVisibility => showInvoiceEdit ? Visibility.Visible : Visibility.Collapsed;
        public Visibility PaidReceiptNotesVisibility => showPaidReceiptNotes ? Visibility.Visible : Visibility.Collapsed;
        public string PaidReceiptNotesText
        {
            get => paidReceiptNotesText;
            set => Set(ref paidReceiptNotesText, value);
        }
        public string PaidPrivateCommentsText
        {
            get => paidPrivateCommentsText;
            set => Set(ref paidPrivateCommentsText, value);
        }
        public string PaidReceiptNotesMessage
        {
            get => paidReceiptNotesMessage;
            set => Set(ref paidReceiptNotesMessage, value);
        }
        /// <summary>
        /// The filtered list and the no-matches flag are computed from this text, so when Set
        /// reports a change the setter raises changes for both. Without this the list would not
        /// refilter as the user types.
        /// </summary>
        public string PaidRecommendationFilterText
        {
            get => paidRecommendationFilterText;
            set
            {
                if (Set(ref paidRecommendationFilterText, value))
                {
                    OnPropertyChanged(nameof(FilteredPaidRecommendationRows));
                    OnPropertyChanged(nameof(PaidRecommendationNoMatchesVisibility));
                }
            }
        }
        /// <summary>
        /// Filtering and sorting run again on every read. Nothing is cached, so
        /// PaidRecommendationNoMatchesVisibility triggers a second pass when it reads this.
        /// </summary>
        public IReadOnlyList<RecommendationSelectionRow> FilteredPaidRecommendationRows =>
            RecommendationSelectionPresentation.FilterAndSort(
                PaidRecommendationRows,
                PaidRecommendationFilterText);
        /// <summary>
        /// Shown only when recommendations exist but the current filter hides all of them. An empty
        /// source list keeps this collapsed rather than showing a no-match message.
        /// </summary>
        public Visibility PaidRecommendationNoMatchesVisibility =>
            PaidRecommendationRows.Count > 0 && FilteredPaidRecommendationRows.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        /// <summary>
        /// Both inspection visibilities use the same rule and become visible as soon as any
        /// inspection row exists.
        /// </summary>
        public Visibility PaidInspectionVisibility => PaidInspectionRows.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        public Visibility PaidInspectionAllGoodVisibility => PaidInspectionRows.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        public Visibility PaidRecommendationsVisibility => PaidRecommendationRows.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        /// <summary>
        /// The title and secondary button wording depend on whether inspection rows exist. With
        /// inspections, the secondary action reads as closing with all items N/A instead of a plain
        /// skip.
        /// </summary>
        public string PaidReceiptNotesTitle => PaidInspectionRows.Count > 0
            ? "Complete vehicle closeout"
            : "Complete order notes";
        public string PaidReceiptNotesEyebrow => "BEFORE PAYMENT";
        public string PaidReceiptNotesPrimaryText => "Save & Continue";
        public string PaidReceiptNotesSecondaryText => PaidInspectionRows.Count > 0
            ? "Close · All N/A"
            : "Skip";
        public Visibility ReceiptEmailVisibility => showReceiptEmail ? Visibility.Visible : Visibility.Collapsed;
        public string ReceiptEmailText
        {
            get => receiptEmailText;
            set => Set(ref receiptEmailText, value);
        }
        public string ReceiptEmailMessage
        {
            get => receiptEmailMessage;
            set => Set(ref receiptEmailMessage, value);
        }
        /// <summary>
        /// Receipt email progress and result are driven by private fields. The result title,
        /// message and status are plain pass-throughs that refresh only when other code raises
        /// their names.
        /// </summary>
        public Visibility ReceiptEmailSendingVisibility => isReceiptEmailSending ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ReceiptEmailResultVisibility => showReceiptEmailResult ? Visibility.Visible : Visibility.Collapsed;
        public bool ReceiptEmailResultOk => receiptEmailResultOk;
        public string ReceiptEmailResultTitle => receiptEmailResultTitle;
        public string ReceiptEmailResultMessage => receiptEmailResultMessage;
        public string ReceiptEmailResultStatus => receiptEmailResultStatus;
        /// <summary>
        /// Picks a check mark for a successful send and "!" for any failure.
        /// </summary>
        public string ReceiptEmailResultIcon => receiptEmailResultOk ? "✓" : "!";
        public Visibility OilResetVisibility => showOilReset ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The paid-order oil reset panel needs both its flag and the "payment-complete" screen, so
        /// it hides itself when the screen changes even if the flag stays set.
        /// </summary>
        public Visibility PaidOilResetVisibility =>
            showPaidOilResetPanel && currentScreen == "payment-complete"
                ? Visibility.Visible
                : Visibility.Collapsed;
        public string OilResetVehicle
        {
            get => oilResetVehicle;
            set => Set(ref oilResetVehicle, value);
        }
        public string OilResetTitle
        {
            get => oilResetTitle;
            set => Set(ref oilResetTitle, value);
        }
        public string OilResetSource
        {
            get => oilResetSource;
            set => Set(ref oilResetSource, value);
        }
        public string OilResetProcedure
        {
            get => oilResetProcedure;
            set => Set(ref oilResetProcedure, value);
        }
        /// <summary>
        /// The notes and warning setters raise their matching visibility, which collapses the
        /// section whenever the text is null, empty or whitespace.
        /// </summary>
        public string OilResetNotes
        {
            get => oilResetNotes;
            set { if (Set(ref oilResetNotes, value)) OnPropertyChanged(nameof(OilResetNotesVisibility)); }
        }
        public Visibility OilResetNotesVisibility => string.IsNullOrWhiteSpace(OilResetNotes) ? Visibility.Collapsed : Visibility.Visible;
        public string OilResetWarning
        {
            get => oilResetWarning;
            set { if (Set(ref oilResetWarning, value)) OnPropertyChanged(nameof(OilResetWarningVisibility)); }
        }
        public Visibility OilResetWarningVisibility => string.IsNullOrWhiteSpace(OilResetWarning) ? Visibility.Collapsed : Visibility.Visible;
        public string OilResetMessage
        {
            get => oilResetMessage;
            set => Set(ref oilResetMessage, value);
        }
        public string FeedbackText
        {
            get => feedbackText;
            set => Set(ref feedbackText, value);
        }
        public string FeedbackSubject
        {
            get => feedbackSubject;
            set => Set(ref feedbackSubject, value);
        }
        public string FeedbackCategory
        {
            get => feedbackCategory;
            set => Set(ref feedbackCategory, value);
        }
        public string FeedbackStatusMessage
        {
            get => feedbackStatusMessage;
            set => Set(ref feedbackStatusMessage, value);
        }
        /// <summary>
        /// Changing the unread count also raises FeedbackLinkText, so with a count of 3 the link
        /// reads "Support Chat (3)", and with 0 or less it reads plain "Support Chat".
        /// </summary>
        public int FeedbackUnreadCount
        {
            get => feedbackUnreadCount;
            internal set { if (Set(ref feedbackUnreadCount, value)) OnPropertyChanged(nameof(FeedbackLinkText)); }
        }
        public string FeedbackLinkText => FeedbackUnreadCount > 0
            ? $"Support Chat ({FeedbackUnreadCount})"
            : "Support Chat";
        /// <summary>
        /// Selecting a thread raises changes for the title, the meta line and the message
        /// visibility that are derived from it.
        /// </summary>
        public FeedbackThreadSummary? SelectedFeedbackThread
        {
            get => selectedFeedbackThread;
            set { if (Set(ref selectedFeedbackThread, value)) { OnPropertyChanged(nameof(FeedbackConversationTitle)); OnPropertyChanged(nameof(FeedbackConversationMeta)); OnPropertyChanged(nameof(FeedbackMessagesVisibility)); } }
        }
        /// <summary>
        /// New-conversation mode takes priority over any selected thread for the title, the meta
        /// line and the send button text.
        /// </summary>
        public string FeedbackConversationTitle => feedbackNewConversation
            ? "Start a conversation"
            : (SelectedFeedbackThread?.Subject ?? "Select a conversation");
        /// <summary>
        /// For a selected thread the meta line joins the thread's status, category and
        /// message-count labels with bullet separators.
        /// </summary>
        public string FeedbackConversationMeta => feedbackNewConversation
            ? "SyviDex POS Support will reply here. This conversation is shared with users at this store."
            : (SelectedFeedbackThread is null ? "Choose a conversation from the left." : $"{SelectedFeedbackThread.StatusLabel}  •  {SelectedFeedbackThread.CategoryLabel}  •  {SelectedFeedbackThread.MessageCountText}");
        public Visibility FeedbackNewConversationVisibility => feedbackNewConversation ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The message list needs both conditions: not in new-conversation mode and a thread
        /// selected.
        /// </summary>
        public Visibility FeedbackMessagesVisibility => !feedbackNewConversation && SelectedFeedbackThread is not null ? Visibility.Visible : Visibility.Collapsed;
        public string FeedbackSendText => feedbackNewConversation ? "Start Conversation" : "Send Reply";
        /// <summary>
        /// Sending stays disabled while a submission is in flight.
        /// </summary>
        public bool FeedbackCanSend => !feedbackSubmitInFlight;
        public Visibility FeedbackVisibility => showFeedback ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// A non-blank status message alone keeps the panel visible even when the session is
        /// neither waiting nor sharing.
        /// </summary>
        public Visibility RemoteSupportPanelVisibility { get {
            return remoteSupportWaiting
                || remoteSupportSharing
                || !string.IsNullOrWhiteSpace(remoteSupportStatusMessage)
                ? Visibility.Visible
                : Visibility.Collapsed;
        } }
        public Visibility RemoteSupportSharingVisibility =>
            remoteSupportSharing ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// A new request is blocked while a request is waiting or a session is sharing. The button
        /// text below checks waiting before sharing.
        /// </summary>
        public bool RemoteSupportCanRequest => !remoteSupportWaiting && !remoteSupportSharing;
        public string RemoteSupportButtonText => remoteSupportWaiting
            ? "Waiting for Support"
            : remoteSupportSharing ? "Screen Sharing Active" : "Request Remote Support";
        public string RemoteSupportStatusTitle { get { return remoteSupportStatusTitle; } }
        public string RemoteSupportStatusMessage { get { return remoteSupportStatusMessage; } }
        public string RemoteSupportAgentName { get { return remoteSupportAgentName; } }
        /// <summary>
        /// Negative remaining seconds are clamped to 0, and "00" pads to two digits, so 7 shows as
        /// "07s remaining". The text is empty when the session is neither waiting nor sharing.
        /// </summary>
        public string RemoteSupportCountdownText =>
            remoteSupportWaiting
            ? $"{Math.Max(0, remoteSupportSecondsRemaining):00}s remaining"
            : remoteSupportSharing ? "View-only session" : "";
        public Visibility RemoteScreenshotConsentVisibility =>
            showRemoteScreenshotConsent ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The screenshot consent texts read private fields directly and have no notification of
        /// their own.
        /// </summary>
        public string RemoteScreenshotRequesterName => remoteScreenshotRequesterName;
        public string RemoteScreenshotDeviceName => remoteScreenshotDeviceName;
        public string RemoteScreenshotStationName => remoteScreenshotStationName;
        public string RemoteScreenshotMessage => remoteScreenshotMessage;

        public Visibility SyncConflictVisibility => showSyncConflict ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Underscores in the conflict code become spaces and the entity key is appended after a
        /// middle dot, so "a_b" with key "K" reads "a b · K".
        /// </summary>
        public string SyncConflictTitle => selectedSyncConflict is null
            ? "Sync conflict"
            : selectedSyncConflict.ConflictCode.Replace('_', ' ') + " · " + selectedSyncConflict.EntityKey;
        /// <summary>
        /// The message and payload fall back to an empty string when no conflict is selected.
        /// </summary>
        public string SyncConflictMessage => selectedSyncConflict?.Message ?? "";
        public string SyncConflictPayload => selectedSyncConflict?.PayloadSummary ?? "";
        public string SyncConflictNote
        {
            get => syncConflictNote;
            set => Set(ref syncConflictNote, value);
        }
        public Visibility NotesOverlayVisibility => showNotesOverlay ? Visibility.Visible : Visibility.Collapsed;
        public string NotesEntryText
        {
            get => notesEntryText;
            set => Set(ref notesEntryText, value);
        }
        public string NotesOverlayTitle
        {
            get => notesOverlayTitle;
            set => Set(ref notesOverlayTitle, value);
        }
        public string NotesOverlaySubtitle
        {
            get => notesOverlaySubtitle;
            set => Set(ref notesOverlaySubtitle, value);
        }
        /// <summary>
        /// Changing the selected detail also raises NotesSelectedDetailVisibility, which hides the
        /// detail line when it is blank.
        /// </summary>
        public string NotesSelectedDetail
        {
            get => notesSelectedDetail;
            set { if (Set(ref notesSelectedDetail, value)) OnPropertyChanged(nameof(NotesSelectedDetailVisibility)); }
        }
        public Visibility NotesSelectedDetailVisibility => string.IsNullOrWhiteSpace(NotesSelectedDetail) ? Visibility.Collapsed : Visibility.Visible;
        public Visibility OrderAdjustmentVisibility => showOrderAdjustment ? Visibility.Visible : Visibility.Collapsed;
    }
}
