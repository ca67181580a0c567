/*
 * Makes the window an INotifyPropertyChanged and gathers internal shorthand properties that
 * forward to screen objects and coordinators, so partials and controllers reach that state through
 * one name. Set and OnPropertyChanged both go through ResponsiveHelpersController, and
 * RaisePropertyChangedCore is where PropertyChanged is actually invoked. The class also derives
 * the one-screen customer action flags and the manual-action button text from the customer search
 * state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace MelreVo;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    #region Shared Presentation State
    /// <summary>
    /// Each partial hands this window on as a MainWindow through here, for example to the
    /// controllers.
    /// </summary>
    internal MainWindow Host => this;
    /// <summary>
    /// These are read-only views of RewardsScreen. An overlay flag is true only when its Visibility
    /// is exactly Visible, so Hidden and Collapsed both read as false.
    /// </summary>
    internal RewardStatus? currentRewardStatus => RewardsScreen.Status;
    internal RewardStatus? pendingRewardStatement => RewardsScreen.PendingStatement;
    internal bool showRewardOverlay => RewardsScreen.OverlayVisibility == Visibility.Visible;
    internal bool showRewardStatementPrompt => RewardsScreen.StatementVisibility == Visibility.Visible;
    internal bool rewardBusy { get => RewardsScreen.Busy; set => RewardsScreen.Busy = value; }
    internal string rewardStatusMessage { get => RewardsScreen.StatusMessage; set => RewardsScreen.StatusMessage = value; }
    internal UpdateManifest? pendingUpdate => updateCoordinator.PendingUpdate;
    internal PreparedUpdate? preparedUpdate => updateCoordinator.PreparedUpdate;
    internal bool showUpdateReadyOverlay => updateCoordinator.ReadyVisible;
    internal bool showUpdateStatusOverlay => updateCoordinator.StatusVisible;
    internal string updateStatusTitle { get => UpdatePresentationScreen.UpdateStatusTitle; set => UpdatePresentationScreen.UpdateStatusTitle = value; }
    internal string updateStatusMessage { get => UpdatePresentationScreen.UpdateStatusMessage; set => UpdatePresentationScreen.UpdateStatusMessage = value; }
    #endregion
    internal string? reprintMode { get => ReprintSearchScreen.Mode; set => ReprintSearchScreen.Mode = value; }
    internal string? reprintPeriod { get => ReprintSearchScreen.Period; set => ReprintSearchScreen.Period = value; }
    internal string? lastReprintQuery { get => ReprintSearchScreen.LastQuery; set => ReprintSearchScreen.LastQuery = value; }
    internal int reprintPageIndex { get => ReprintSearchScreen.PageIndex; set => ReprintSearchScreen.PageIndex = value; }
    internal int reprintPageSize { get => ReprintSearchScreen.PageSize; set => ReprintSearchScreen.PageSize = value; }
    internal bool reprintHasNext { get => ReprintSearchScreen.HasNext; set => ReprintSearchScreen.HasNext = value; }

    internal string busyText { get => ApplicationStatusScreen.BusyText; set => ApplicationStatusScreen.BusyText = value; }
    internal string? pendingRegistrationUsername { get => LoginScreen.PendingRegistrationUsername; set => LoginScreen.PendingRegistrationUsername = value; }
    internal string? pendingRegistrationPassword { get => LoginScreen.PendingRegistrationPassword; set => LoginScreen.PendingRegistrationPassword = value; }
    internal Obd2CodeResult? currentObd2Result { get => ToolsScreen.Result; set => ToolsScreen.Result = value; }
    /// <summary>
    /// With no payment setup coordinator, both lists return an empty array, so callers can
    /// enumerate them without a null check.
    /// </summary>
    internal IReadOnlyList<PaymentMethodSummary> storePaymentMethods => paymentSetupCoordinator?.PaymentMethods ?? Array.Empty<PaymentMethodSummary>();
    internal IReadOnlyList<ValorTerminalSummary> storeValorTerminals => paymentSetupCoordinator?.Terminals ?? Array.Empty<ValorTerminalSummary>();
    internal TimeClockStatus? currentTimeClockStatus { get => TimeClockScreen.CurrentStatus; set => TimeClockScreen.CurrentStatus = value; }
    /// <summary>
    /// Without a coordinator, the getter yields null and the setter drops the value.
    /// </summary>
    internal int? selectedPaymentTerminalId { get => paymentSetupCoordinator?.SelectedTerminalId; set { if (paymentSetupCoordinator != null) { paymentSetupCoordinator.SelectedTerminalId = value; } } }
    internal bool isBusy { get => ApplicationStatusScreen.Busy; set => ApplicationStatusScreen.Busy = value; }
    internal int TerminalPaymentWaitSeconds => TerminalPaymentTimeoutPolicy.ToSeconds(terminalPaymentTimeoutMinutes);

    #region Responsive Presentation Values
    /// <summary>
    /// Both helpers pass this window and the caller's member name on, so a setter that calls
    /// Set(ref field, value) notifies under its own property name.
    /// </summary>
    internal bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null) => ResponsiveHelpersController.Set(this, ref field, value, propertyName);
    #pragma warning disable CS0108
    /// <summary>
    /// CS0108 is the warning for a member hiding an inherited one; it is turned off only around
    /// this declaration.
    /// </summary>
    internal void OnPropertyChanged([CallerMemberName] string? propertyName = null) => ResponsiveHelpersController.OnPropertyChanged(this, propertyName);
    #pragma warning restore CS0108
    /// <summary>
    /// The null-conditional call means nothing happens when there are no subscribers.
    /// </summary>
    internal void RaisePropertyChangedCore(string? propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Using a selection needs both the search and the duplicate check idle, plus a selection.
    /// Opening manual entry needs only both idle. Submitting is blocked only by the duplicate
    /// check.
    /// </summary>
    public bool OneScreenCustomerCanUseSelection => !oneScreenCustomerSearchInProgress
        && !oneScreenCustomerDuplicateCheckInProgress
        && OneScreenCustomerSelection != null;

    public bool OneScreenCustomerCanOpenManual => !oneScreenCustomerSearchInProgress
        && !oneScreenCustomerDuplicateCheckInProgress;

    public bool OneScreenCustomerCanSubmitForm => !oneScreenCustomerDuplicateCheckInProgress;

    public string OneScreenCustomerManualActionText
    {
        get
        {
            // The checks run in order: empty query, search running, failed search, completed
            // search, and otherwise "Search Customers First". Failed and completed count only when
            // the last search text matches the trimmed query, ignoring case. For example, a
            // completed search for "smith" with zero results and a query of "Smith " gives
            // "Continue with New Customer".
            var query = OneScreenCustomerSearchText.Trim();
            if (query.Length == 0)
            {
                return "Add New Customer";
            }

            if (oneScreenCustomerSearchInProgress)
            {
                return "Searching Customers...";
            }

            if (oneScreenCustomerSearchFailed
                && string.Equals(oneScreenCustomerLastSearchText, query, StringComparison.OrdinalIgnoreCase))
            {
                return "Continue Manually";
            }

            if (oneScreenCustomerSearchCompleted
                && string.Equals(oneScreenCustomerLastSearchText, query, StringComparison.OrdinalIgnoreCase))
            {
                return OneScreenCustomerResults.Count == 0
                    ? "Continue with New Customer"
                    : "None Match — Continue New Customer";
            }

            // Reached when the query differs from the last searched text, or when no search has
            // finished for it yet.
            return "Search Customers First";
        }
    }
    #endregion
}
