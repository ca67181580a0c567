/*
 * Extension methods on the main window that cover four areas: app updates, host configuration,
 * customer rewards and store-level session rules. The update methods pass straight through to the
 * window's update coordinator, and they re-raise change notifications for the bound update
 * properties. The host-config refresh and the workflow-preference methods pull settings from the
 * server, normalize them into window fields, and persist only the values that changed. The reward
 * methods share a busy flag and a status message, and each call ends by refreshing the reward
 * bindings. The subscription, midnight-logout and offline-blink methods are driven by window
 * timers and can reset the session.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace MelreVo;

/// <summary>
/// All members are extension methods on the main window, so they read and write its fields directly
/// and have no state of their own.
/// </summary>
internal static class UpdateRewardsPreferencesController
{
    /// <summary>
    /// Forwards to the update coordinator after folding the silent flag into the background flag.
    /// </summary>
    internal static async Task CheckForUpdateAsync(this MainWindow __mainWindow, bool background = false, bool silent = false)
    {
        // A silent check is a background check.
        background |= silent;
        // Passing true here covers both a background call and a silent call.
        await __mainWindow.updateCoordinator.CheckAsync(background);
    }

    /// <summary>
    /// Hands the update timer loop to the coordinator, and the returned task completes when that
    /// loop does.
    /// </summary>
    internal static async Task RunUpdateTimerAsync(this MainWindow __mainWindow)
    {
        await __mainWindow.updateCoordinator.RunTimerAsync();
    }

    /// <summary>
    /// Lets the coordinator choose between showing an update that is already prepared and preparing
    /// one.
    /// </summary>
    internal static async Task ShowOrPrepareUpdateAsync(this MainWindow __mainWindow)
    {
        await __mainWindow.updateCoordinator.ShowOrPrepareAsync();
    }

    /// <summary>
    /// Forwards to the coordinator to show the prompt for an update that has already been prepared.
    /// </summary>
    internal static void ShowPreparedUpdatePrompt(this MainWindow __mainWindow)
    {
        __mainWindow.updateCoordinator.ShowPreparedPrompt();
    }

    /// <summary>
    /// Forwards to the coordinator's conditional version of the prepared-update prompt.
    /// </summary>
    internal static void TryShowPreparedUpdatePrompt(this MainWindow __mainWindow)
    {
        __mainWindow.updateCoordinator.TryShowPreparedPrompt();
    }

    /// <summary>
    /// Raises the same full set of update notifications as the two wrappers below.
    /// </summary>
    internal static void NotifyUpdateReadyPresentation(this MainWindow __mainWindow)
    {
        NotifyUpdateCoordinatorState(__mainWindow);
    }

    /// <summary>
    /// The countdown text lives in the shared notification set, so this wrapper needs nothing
    /// extra.
    /// </summary>
    internal static void NotifyMandatoryUpdateCountdown(this MainWindow __mainWindow)
    {
        NotifyUpdateCoordinatorState(__mainWindow);
    }

    /// <summary>
    /// Uses the same shared notification set as the other update wrappers.
    /// </summary>
    internal static void RefreshUpdatePresentation(this MainWindow __mainWindow)
    {
        NotifyUpdateCoordinatorState(__mainWindow);
    }

    /// <summary>
    /// Raises a change for every bound property that depends on update state, whether or not it
    /// changed, and then asks the update command to re-check whether it can run.
    /// </summary>
    internal static void NotifyUpdateCoordinatorState(this MainWindow __mainWindow)
    {
        // A property added to the update presentation must be listed here, or the UI will not
        // refresh it when the coordinator changes state.
        __mainWindow.OnPropertyChanged(nameof(MainWindow.UpdateVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.UpdateReadyOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.MandatoryUpdateReady));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.UpdateReadyOptionalActionsVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.UpdateReadyMandatoryActionVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.UpdateReadyEyebrow));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.UpdateReadyTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.UpdateReadyMessage));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.UpdateReadySigningText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.MandatoryUpdateCountdownText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.MandatoryUpdateActionText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.MandatoryUpdateActionEnabled));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.UpdateStatusOverlayVisibility));
        (__mainWindow.UpdateCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Forwards the status title and message to the coordinator.
    /// </summary>
    internal static void ShowUpdateStatus(this MainWindow __mainWindow, string title, string message)
    {
        __mainWindow.updateCoordinator.ShowStatus(title, message);
    }

    /// <summary>
    /// Forwards to the coordinator to close the status display.
    /// </summary>
    internal static void CloseUpdateStatus(this MainWindow __mainWindow)
    {
        __mainWindow.updateCoordinator.CloseStatus();
    }

    /// <summary>
    /// Forwards to the coordinator to dismiss the prepared update for the current session.
    /// </summary>
    internal static void DismissPreparedUpdateForSession(this MainWindow __mainWindow)
    {
        __mainWindow.updateCoordinator.DismissForSession();
    }

    /// <summary>
    /// Forwards to the coordinator to postpone the prepared update.
    /// </summary>
    internal static async Task PostponePreparedUpdateAsync(this MainWindow __mainWindow)
    {
        await __mainWindow.updateCoordinator.PostponeAsync();
    }

    /// <summary>
    /// Fetches the public host config and, when it points somewhere new, saves the new app and
    /// manifest URLs and rebuilds the backend clients. Cancellation is ignored without logging, and
    /// any other failure is logged only as a warning.
    /// </summary>
    internal static async Task RefreshPublicNativeConfigAsync(this MainWindow __mainWindow)
    {
        try
        {
            // The public-config endpoint is tried first. When it yields null, the config carried
            // by the update manifest is used instead.
            var config = await __mainWindow.updateService.FetchPublicConfigAsync(__mainWindow.lifetime.Token);
            config ??= await __mainWindow.updateService.FetchManifestPublicConfigAsync(__mainWindow.lifetime.Token);
            // If neither source returns a config, the current settings are kept.
            if (config is null)
            {
                return;
            }

            // Either taken directly from the app URL, or rebuilt from the API URL by
            // NormalizePublicAppUrl.
            var appUrl = NormalizePublicAppUrl(config);
            // When the config names no manifest URL, the default manifest path is appended to the
            // app URL with its trailing slash removed.
            var manifestUrl = string.IsNullOrWhiteSpace(config.UpdateManifestUrl)
                ? appUrl.TrimEnd('/') + "/storage/native-tech/update-manifest.json"
                : config.UpdateManifestUrl.Trim();

            // An empty app URL means neither an app URL nor a usable API URL came back, so nothing
            // is saved. The default manifest URL built above is discarded in that case.
            if (string.IsNullOrWhiteSpace(appUrl))
            {
                return;
            }

            // Both current values are trimmed the same way as the incoming ones so that a trailing
            // slash alone does not count as a change.
            var currentAppUrl = __mainWindow.settings.BaseUrl.TrimEnd('/');
            var currentManifestUrl = __mainWindow.settings.UpdateManifestUrl.Trim();
            // The comparison ignores case. If both URLs match, the save and the client rebuild are
            // skipped.
            if (appUrl.Equals(currentAppUrl, StringComparison.OrdinalIgnoreCase)
                && manifestUrl.Equals(currentManifestUrl, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The settings are replaced with a copy. The mock-data fallback is switched off
            // because a real host is now configured.
            __mainWindow.settings = __mainWindow.settings with
            {
                BaseUrl = appUrl,
                UpdateManifestUrl = manifestUrl,
                UseMockDataWhenApiFails = false
            };
            // The settings are saved before the clients are rebuilt, so the clients pick up the
            // new base URL.
            AppSettingsLoader.Save(__mainWindow.settings);
            __mainWindow.ConfigureBackendClients();
            __mainWindow.FooterRight = "Host config updated";
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            FileLogger.Warning("Public native config refresh failed.");
        }
    }

    /// <summary>
    /// Works out the app base URL without a trailing slash. An explicit app URL wins over the API
    /// URL, and an empty string is returned when neither is usable.
    /// </summary>
    internal static string NormalizePublicAppUrl(NativePublicConfig config)
    {
        if (!string.IsNullOrWhiteSpace(config.AppUrl))
        {
            return config.AppUrl.TrimEnd('/');
        }

        // Only an absolute API URL is used here; a relative or malformed one falls through to the
        // empty result.
        if (!string.IsNullOrWhiteSpace(config.ApiUrl) && Uri.TryCreate(config.ApiUrl, UriKind.Absolute, out var apiUri))
        {
            var path = apiUri.AbsolutePath;
            // Removes the known endpoint suffix, ignoring case. For example, a path of
            // /pos/api/native-tech.php becomes /pos, and a path of exactly /api/native-tech.php
            // becomes empty.
            if (path.EndsWith("/api/native-tech.php", StringComparison.OrdinalIgnoreCase))
            {
                path = path[..^"/api/native-tech.php".Length];
            }

            // The URI builder keeps the scheme, host and port, sets the trimmed path and drops any
            // query.
            var builder = new UriBuilder(apiUri)
            {
                Path = path,
                Query = ""
            };
            // For an empty path the URI string ends in a single slash, which is trimmed here so
            // the result matches the form of the explicit app URL.
            return builder.Uri.ToString().TrimEnd('/');
        }

        return "";
    }

    /// <summary>
    /// Forwards to the coordinator, which decides whether to retry or run the prepared update.
    /// </summary>
    internal static async Task RetryOrRunPreparedUpdateAsync(this MainWindow __mainWindow)
    {
        await __mainWindow.updateCoordinator.RetryOrRunPreparedAsync();
    }

    /// <summary>
    /// Forwards the update run to the coordinator.
    /// </summary>
    internal static async Task RunUpdateAsync(this MainWindow __mainWindow)
    {
        await __mainWindow.updateCoordinator.RunUpdateAsync();
    }

    /// <summary>
    /// Opens the rewards screen only for a regular rewards customer with a positive id, then forces
    /// a fresh status load even if this customer was loaded before.
    /// </summary>
    internal static async Task OpenRewardsAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.HasRegularRewardsCustomer() ||
            __mainWindow.selectedCustomer is not { Id: > 0 })
        {
            return;
        }

        // The screen is opened and the bindings refreshed before the load starts, so the overlay
        // can show its busy state during the request.
        __mainWindow.RewardsScreen.Open();
        __mainWindow.RefreshRewardBindings();
        await __mainWindow.LoadCustomerRewardAsync(__mainWindow.selectedCustomer.Id, force: true);
    }

    internal static void CloseRewards(this MainWindow __mainWindow)
    {
        __mainWindow.RewardsScreen.Close();
        __mainWindow.RefreshRewardBindings();
    }

    /// <summary>
    /// Loads reward status for a customer. Without force, a repeat call for the customer already
    /// loaded does nothing. Ids of zero or below are ignored.
    /// </summary>
    internal static async Task LoadCustomerRewardAsync(this MainWindow __mainWindow, int customerId, bool force)
    {
        if (customerId <= 0 || (!force && __mainWindow.rewardLoadedCustomerId == customerId))
        {
            return;
        }

        // The loaded id is recorded before the request, so an unforced call for the same customer
        // made while this one runs returns at once.
        __mainWindow.rewardLoadedCustomerId = customerId;
        __mainWindow.rewardBusy = true;
        if (force)
        {
            // Only a forced load clears the previous message. An unforced load keeps whatever
            // message was showing.
            __mainWindow.rewardStatusMessage = "";
        }

        __mainWindow.RefreshRewardBindings();
        try
        {
            // The current vehicle and the open order go with the request, and either can be null.
            var status = await __mainWindow.api.GetRewardStatusAsync(
                customerId,
                __mainWindow.selectedVehicle?.Id,
                __mainWindow.activeOrderId,
                __mainWindow.lifetime.Token);
            // If the user switched customers while the request ran, the response belongs to
            // someone else and is dropped. The finally block still clears the busy flag.
            if (__mainWindow.selectedCustomer?.Id != customerId)
            {
                return;
            }

            __mainWindow.ApplyRewardStatus(status);
        }
        catch (OperationCanceledException) when (__mainWindow.lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            FileLogger.Error($"Reward status could not be loaded. CustomerId={customerId}", ex);
            // The message tells staff that checkout can go ahead even when rewards fail.
            __mainWindow.rewardStatusMessage = "Rewards are temporarily unavailable. Checkout is not affected.";
        }
        finally
        {
            // Runs on every path, including the stale-customer return, so the busy indicator
            // cannot stay on.
            __mainWindow.rewardBusy = false;
            __mainWindow.RefreshRewardBindings();
        }
    }

    /// <summary>
    /// Hands the status to the rewards screen and then refreshes every reward binding. The enroll,
    /// apply and unapply flows all go through here.
    /// </summary>
    internal static void ApplyRewardStatus(this MainWindow __mainWindow, RewardStatus status)
    {
        __mainWindow.RewardsScreen.ApplyStatus(status);
        __mainWindow.RefreshRewardBindings();
    }

    /// <summary>
    /// Enrolls the selected customer in the program passed as the command parameter. It does
    /// nothing unless the parameter is a program summary and a customer with a positive id is
    /// selected.
    /// </summary>
    internal static async Task EnrollRewardAsync(this MainWindow __mainWindow, object? parameter)
    {
        if (parameter is not RewardProgramSummary program ||
            __mainWindow.selectedCustomer is not { Id: > 0 } customer)
        {
            return;
        }

        __mainWindow.rewardBusy = true;
        __mainWindow.rewardStatusMessage = "Enrolling customer...";
        __mainWindow.RefreshRewardBindings();
        try
        {
            // The fourth argument is true only when the current reward status already says the
            // customer is enrolled. A null status counts as not enrolled.
            var status = await __mainWindow.api.EnrollRewardAsync(
                customer.Id,
                __mainWindow.selectedVehicle?.Id,
                program.Id,
                __mainWindow.currentRewardStatus?.Enrolled == true,
                __mainWindow.activeOrderId,
                __mainWindow.lifetime.Token);
            __mainWindow.ApplyRewardStatus(status);
            // The success message replaces the status message set during the apply step and is
            // also shown in the footer.
            __mainWindow.rewardStatusMessage = $"Enrolled in {program.Name}.";
            __mainWindow.FooterRight = __mainWindow.rewardStatusMessage;
        }
        catch (Exception ex)
        {
            FileLogger.Error("Reward enrollment failed.", ex);
            // The exception text is shown to the user as the reward status message.
            __mainWindow.rewardStatusMessage = ex.Message;
        }
        finally
        {
            __mainWindow.rewardBusy = false;
            __mainWindow.RefreshRewardBindings();
        }
    }

    /// <summary>
    /// Applies the customer's current reward to the open order. It needs a selected customer and an
    /// active order id above zero; otherwise it leaves a hint and makes no call.
    /// </summary>
    internal static async Task ApplyCurrentRewardAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedCustomer is not { Id: > 0 } || __mainWindow.activeOrderId is not > 0)
        {
            __mainWindow.rewardStatusMessage = "Add an item to this invoice before applying the reward.";
            __mainWindow.RefreshRewardBindings();
            return;
        }

        __mainWindow.rewardBusy = true;
        __mainWindow.rewardStatusMessage = "Applying reward...";
        __mainWindow.RefreshRewardBindings();
        try
        {
            var result = await __mainWindow.api.ApplyRewardAsync(
                __mainWindow.selectedCustomer.Id,
                __mainWindow.selectedVehicle?.Id,
                __mainWindow.activeOrderId.Value,
                __mainWindow.lifetime.Token);
            // The server may renumber the order, so the displayed number is rebuilt from the
            // response's invoice and order numbers. A blank order number in the response keeps the
            // existing one.
            __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(
                result.InvoiceNumber,
                MainWindow.FirstNonBlank(result.OrderNumber, __mainWindow.activeOrderNumber));
            __mainWindow.ApplyRewardStatus(result.RewardStatus);
            // The totals are reloaded with force, so they are fetched again after the server
            // changed the reward on this order.
            await __mainWindow.LoadOrderTotalsAsync(__mainWindow.activeOrderId.Value, null, force: true);
            // The server's message is shown both in the rewards panel and in the footer.
            __mainWindow.rewardStatusMessage = result.Message;
            __mainWindow.FooterRight = result.Message;
        }
        catch (Exception ex)
        {
            FileLogger.Error("Reward application failed.", ex);
            __mainWindow.rewardStatusMessage = ex.Message;
        }
        finally
        {
            __mainWindow.rewardBusy = false;
            __mainWindow.RefreshRewardBindings();
        }
    }

    /// <summary>
    /// Mirrors the apply flow, with the same preconditions, number handling and totals reload, but
    /// calls the unapply endpoint.
    /// </summary>
    internal static async Task UnapplyCurrentRewardAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedCustomer is not { Id: > 0 } || __mainWindow.activeOrderId is not > 0)
        {
            __mainWindow.rewardStatusMessage =
                "Open the rewarded invoice before unapplying the reward.";
            __mainWindow.RefreshRewardBindings();
            return;
        }

        __mainWindow.rewardBusy = true;
        __mainWindow.rewardStatusMessage = "Saving reward for a later visit...";
        __mainWindow.RefreshRewardBindings();
        try
        {
            var result = await __mainWindow.api.UnapplyRewardAsync(
                __mainWindow.selectedCustomer.Id,
                __mainWindow.selectedVehicle?.Id,
                __mainWindow.activeOrderId.Value,
                __mainWindow.lifetime.Token);
            // Handles the order number the same way as the apply flow, so a blank order number in
            // the response keeps the current one.
            __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(
                result.InvoiceNumber,
                MainWindow.FirstNonBlank(result.OrderNumber, __mainWindow.activeOrderNumber));
            __mainWindow.ApplyRewardStatus(result.RewardStatus);
            await __mainWindow.LoadOrderTotalsAsync(__mainWindow.activeOrderId.Value, null, force: true);
            __mainWindow.rewardStatusMessage = result.Message;
            __mainWindow.FooterRight = result.Message;
        }
        catch (Exception ex)
        {
            FileLogger.Error("Reward unapply failed.", ex);
            __mainWindow.rewardStatusMessage = ex.Message;
        }
        finally
        {
            __mainWindow.rewardBusy = false;
            __mainWindow.RefreshRewardBindings();
        }
    }

    /// <summary>
    /// After an order is closed, asks the server whether a milestone statement should be offered.
    /// Offline mode, a missing id or an id of zero or below skips the check.
    /// </summary>
    internal static async Task OfferRewardStatementAsync(this MainWindow __mainWindow, int? orderId)
    {
        if (!orderId.HasValue ||
            orderId.Value <= 0 ||
            __mainWindow.api.IsOfflineMode)
        {
            return;
        }

        try
        {
            var status = await __mainWindow.api.GetRewardVisitResultAsync(
                orderId.Value,
                __mainWindow.lifetime.Token);
            // Most visits end here, with no prompt shown.
            if (!status.ShouldOfferPrint)
            {
                return;
            }

            __mainWindow.RewardsScreen.OfferStatement(status);
            __mainWindow.RefreshRewardBindings();
        }
        catch (Exception ex)
        {
            FileLogger.Error($"Reward milestone statement check failed. OrderId={orderId}", ex);
        }
    }

    /// <summary>
    /// Closes the statement prompt on the rewards screen and refreshes the bindings so the prompt
    /// hides.
    /// </summary>
    internal static void CloseRewardStatementPrompt(this MainWindow __mainWindow)
    {
        __mainWindow.RewardsScreen.CloseStatement();
        __mainWindow.RefreshRewardBindings();
    }

    /// <summary>
    /// Prints the pending milestone statement on receipt paper and then closes the prompt. When
    /// nothing is pending, it only closes the prompt.
    /// </summary>
    internal static void PrintPendingRewardStatement(this MainWindow __mainWindow)
    {
        if (__mainWindow.pendingRewardStatement is not { } status)
        {
            CloseRewardStatementPrompt(__mainWindow);
            return;
        }

        // The stored paper format is normalized first, and the same value drives both the page
        // width and the print call.
        var paperFormat = PrintLayoutProfile.NormalizePaperFormat(__mainWindow.settings.ReceiptPaperFormat);
        var pageSize = PrintLayoutProfile.PageSizeDips(paperFormat);
        // Item1 of the page size is used as the width. An infinite column width keeps the flow
        // document in a single column across the page.
        var document = new FlowDocument
        {
            PagePadding = new Thickness(10),
            PageWidth = pageSize.Item1,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 11,
            ColumnWidth = double.PositiveInfinity,
            TextAlignment = TextAlignment.Center
        };
        // The business name is printed in upper case as the heading.
        document.Blocks.Add(new Paragraph(new Run(ReceiptDocumentsController.PrintBusinessName(__mainWindow).ToUpperInvariant()))
        {
            FontSize = 17,
            FontWeight = FontWeights.Black,
            Margin = new Thickness(0, 0, 0, 3)
        });
        document.Blocks.Add(new Paragraph(new Run("REWARDS MILESTONE"))
        {
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(124, 58, 237)),
            Margin = new Thickness(0, 4, 0, 10)
        });
        // Uses the same message text that the on-screen prompt is bound to.
        document.Blocks.Add(new Paragraph(new Run(__mainWindow.RewardStatementMessage))
        {
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        });
        // When the status carries no program, a fixed label text is printed instead.
        document.Blocks.Add(new Paragraph(new Run(
            status.Program?.RewardLabel ?? "$10 reward discount every 3 visits"))
        {
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 8)
        });
        // A blank order number in the status falls back to the last closed order's number. The
        // timestamp is the local time in the short general format.
        document.Blocks.Add(new Paragraph(new Run(
            $"Order {MainWindow.FirstNonBlank(status.OrderNumber, __mainWindow.lastClosedOrderNumber)} · " +
            DateTime.Now.ToString("g")))
        {
            FontSize = 9,
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0)
        });

        // The document is sent with a job title and the receipt printer role.
        PrintingController.PrintDocument(
            __mainWindow,
            document,
            "Reward Milestone Statement",
            "receipt",
            paperFormat);
        // The prompt is closed after the print call returns.
        CloseRewardStatementPrompt(__mainWindow);
    }

    /// <summary>
    /// Raises a change for every reward-bound property and re-checks the four reward commands. Each
    /// reward flow calls this after it changes state, including in finally blocks.
    /// </summary>
    internal static void RefreshRewardBindings(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenRewardsText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenRewardsMeta));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenRewardsActionText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenRewardsBrush));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenRewardsCardBackground));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenRewardsCardBorderBrush));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RewardsOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RewardBusyVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RewardProgramListVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RewardEmptyVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RewardEnrollmentVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RewardApplyVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RewardUnapplyVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RewardApplyButtonText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RewardModalTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RewardModalSubtitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RewardProgressText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RewardProgressPercent));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RewardStatusMessage));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RewardStatusMessageVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RewardStatementPromptVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RewardStatementTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RewardStatementMessage));
        (__mainWindow.OneScreenRewardsCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (__mainWindow.EnrollRewardCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (__mainWindow.ApplyRewardCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (__mainWindow.UnapplyRewardCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Persists the store's receipt auto-print choice, and writes to disk only when the value
    /// differs from what is saved.
    /// </summary>
    internal static void ApplyStoreReceiptPreference(this MainWindow __mainWindow, bool enabled)
    {
        if (__mainWindow.settings.AutoPrintReceipt == enabled)
        {
            return;
        }

        __mainWindow.settings = __mainWindow.settings with { AutoPrintReceipt = enabled };
        AppSettingsLoader.Save(__mainWindow.settings);
    }

    /// <summary>
    /// Saves the server's one-screen order setting so that it is available as the offline override.
    /// An unchanged value is not written again.
    /// </summary>
    internal static void CacheAuthoritativeOneScreenOrderPreference(this MainWindow __mainWindow, bool enabled)
    {
        if (__mainWindow.settings.OfflineOneScreenOrderOverride == enabled)
        {
            return;
        }

        __mainWindow.settings = __mainWindow.settings with
        {
            OfflineOneScreenOrderOverride = enabled
        };
        AppSettingsLoader.Save(__mainWindow.settings);
    }

    /// <summary>
    /// Copies the store preferences from a login result into window fields, normalizing each one.
    /// It also refreshes the support-phone bindings and the command states.
    /// </summary>
    internal static void ApplyStoreWorkflowPreferences(this MainWindow __mainWindow, LoginResult result)
    {
        // Any value other than 1 becomes 2, so 0, 3 or a missing value all give two copies.
        __mainWindow.receiptCopies = result.ReceiptCopies == 1 ? 1 : 2;
        __mainWindow.receiptFinePrint = MainWindow.NormalizeReceiptFinePrint(result.ReceiptFinePrint);
        __mainWindow.receiptHeaderStyle = ReceiptHeaderPolicy.Normalize(result.ReceiptHeaderStyle);
        __mainWindow.receiptSocialUrl = MainWindow.NormalizeReceiptSocialUrl(result.ReceiptSocialUrl);
        __mainWindow.supportPhone = (result.SupportPhone ?? "").Trim();
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SupportPhoneDisplay));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SupportPhoneVisibility));
        // Tells WPF to re-query command availability, because commands may depend on the values
        // just set.
        CommandManager.InvalidateRequerySuggested();
        // Combines the server value, the saved offline override, the preview override,
        // live-preview mode and the offline state into the effective setting.
        __mainWindow.oneScreenOrderEnabled = OneScreenOrderPreferencePolicy.Resolve(
            result.OneScreenOrder,
            __mainWindow.settings.OfflineOneScreenOrderOverride,
            __mainWindow.settings.DeploymentPreviewOneScreenOrderOverride,
            App.IsProductionLivePreview,
            __mainWindow.api.IsOfflineMode);
        // The server value is cached only when it came from a live, non-preview session, so an
        // offline or preview login does not overwrite it.
        if (!__mainWindow.api.IsOfflineMode && !App.IsProductionLivePreview)
        {
            __mainWindow.CacheAuthoritativeOneScreenOrderPreference(result.OneScreenOrder);
        }
        StickerPrintingController.ApplyCustomStickerVisibility(
            __mainWindow,
            result.ShowCustomSticker);
        __mainWindow.externalPlateVinEnabled = result.ExternalPlateVinEnabled;
        // Only overwritten when the login result carries a value. A null leaves the previous
        // readiness flag as it was.
        if (result.CarfaxQuickvinReady.HasValue)
        {
            __mainWindow.carfaxQuickvinReady = result.CarfaxQuickvinReady.Value;
        }
        __mainWindow.couponCheckoutActionEnabled = result.CouponCheckoutActionEnabled;
        __mainWindow.forceCloseOpenOrdersOnShiftClose =
            result.ForceCloseOpenOrdersOnShiftClose;
        __mainWindow.creditSurchargeEnabled = result.CreditSurchargeEnabled;
        __mainWindow.creditSurchargePercent =
            PaymentSurchargePolicy.NormalizePercent(result.CreditSurchargePercent);
        __mainWindow.debitSurchargeEnabled = result.DebitSurchargeEnabled;
        __mainWindow.debitSurchargePercent =
            PaymentSurchargePolicy.NormalizePercent(result.DebitSurchargePercent);
        __mainWindow.oilCapacityRoundingStrategy =
            OilServicePolicy.NormalizeOilCapacityRoundingStrategy(result.OilCapacityRoundingStrategy);
        __mainWindow.oilSelectionSequence =
            OilServicePolicy.NormalizeOilSelectionSequence(result.OilSelectionSequence);
        __mainWindow.stickerDateStrategy =
            MainWindow.NormalizeStickerDateStrategy(result.StickerDateStrategy);
        __mainWindow.stickerOilIntervals =
            StickerOilIntervalPolicy.Normalize(result.StickerOilIntervals);
        // A null list becomes empty. Items with a blank key or label are dropped, and the rest are
        // sorted by sort order; OrderBy is stable, so ties keep their server order.
        __mainWindow.storeRecommendationChecklist = (result.RecommendationItems ?? [])
            .Where(item =>
                !string.IsNullOrWhiteSpace(item.ItemKey) &&
                !string.IsNullOrWhiteSpace(item.ItemLabel))
            .OrderBy(item => item.SortOrder)
            .ToArray();
        __mainWindow.ApplyStoreDiscountReasons(result.DiscountReasons);
        __mainWindow.vehicleHistoryView =
            VehicleHistoryReportPresentation.NormalizeView(result.VehicleHistoryView);
        // Clearing the signature makes the next live refresh treat any server signature, other
        // than an empty one, as a change.
        __mainWindow.storeWorkflowSignature = "";
    }

    /// <summary>
    /// Polls the store's workflow settings while signed in and online. It applies them to the
    /// window and refreshes the service screens and the shell only when something changed. Failures
    /// are logged as warnings and the current values are kept.
    /// </summary>
    internal static async Task RefreshStoreWorkflowSettingsAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.api is null ||
            !__mainWindow.api.IsAuthenticated ||
            __mainWindow.api.IsOfflineMode)
        {
            return;
        }

        try
        {
            // The returned signature is compared with the stored one to tell whether the store's
            // configuration changed on the server.
            var store = await __mainWindow.api.GetStoreWorkflowSettingsAsync(__mainWindow.lifetime.Token);
            var settingsChanged = !string.Equals(
                __mainWindow.storeWorkflowSignature,
                store.Signature,
                StringComparison.Ordinal);
            // The last argument is false because the guard above already returned in offline mode.
            var effectiveOneScreenOrder = OneScreenOrderPreferencePolicy.Resolve(
                store.OneScreenOrder,
                __mainWindow.settings.OfflineOneScreenOrderOverride,
                __mainWindow.settings.DeploymentPreviewOneScreenOrderOverride,
                App.IsProductionLivePreview,
                false);
            // Groups changes to the support phone, location phone, vehicle-history view and
            // discount reasons. Each new value is normalized the same way as when it is stored, so
            // formatting alone does not register as a change.
            var discountReasonsChanged =
                !string.Equals(
                    __mainWindow.supportPhone,
                    (store.SupportPhone ?? "").Trim(),
                    StringComparison.Ordinal) ||
                !string.Equals(
                    __mainWindow.currentLocationPhone,
                    (store.LocationPhone ?? "").Trim(),
                    StringComparison.Ordinal) ||
                !string.Equals(
                    __mainWindow.vehicleHistoryView,
                    VehicleHistoryReportPresentation.NormalizeView(store.VehicleHistoryView),
                    StringComparison.Ordinal) ||
                !__mainWindow.storeDiscountReasons.SequenceEqual(
                    DiscountReasonPresentation.Normalize(store.DiscountReasons),
                    StringComparer.Ordinal);
            // Compares receipt-related values, including the terminal payment timeout, in their
            // normalized form.
            var receiptPoliciesChanged =
                __mainWindow.receiptCopies != (store.ReceiptCopies == 1 ? 1 : 2) ||
                __mainWindow.terminalPaymentTimeoutMinutes !=
                    TerminalPaymentTimeoutPolicy.NormalizeMinutes(store.TerminalPaymentTimeoutMinutes) ||
                !string.Equals(
                    __mainWindow.receiptFinePrint,
                    MainWindow.NormalizeReceiptFinePrint(store.ReceiptFinePrint),
                    StringComparison.Ordinal) ||
                __mainWindow.receiptHeaderStyle !=
                    ReceiptHeaderPolicy.Normalize(store.ReceiptHeaderStyle) ||
                !string.Equals(
                    __mainWindow.receiptSocialUrl,
                    MainWindow.NormalizeReceiptSocialUrl(store.ReceiptSocialUrl),
                    StringComparison.Ordinal);
            // All change flags are worked out before any field is assigned below, because they
            // compare the old values with the new ones. Moving the assignments earlier would make
            // every flag false.
            var workflowPreferencesChanged =
                __mainWindow.receiptCopies != (store.ReceiptCopies == 1 ? 1 : 2) ||
                __mainWindow.oneScreenOrderEnabled != effectiveOneScreenOrder ||
                __mainWindow.orderRecallEnabled != store.OrderRecallEnabled ||
                __mainWindow.showCustomSticker != store.ShowCustomSticker ||
                __mainWindow.externalPlateVinEnabled != store.ExternalPlateVinEnabled ||
                __mainWindow.couponCheckoutActionEnabled != store.CouponCheckoutActionEnabled ||
                __mainWindow.forceCloseOpenOrdersOnShiftClose !=
                    store.ForceCloseOpenOrdersOnShiftClose ||
                __mainWindow.creditSurchargeEnabled != store.CreditSurchargeEnabled ||
                __mainWindow.creditSurchargePercent !=
                    PaymentSurchargePolicy.NormalizePercent(store.CreditSurchargePercent) ||
                __mainWindow.debitSurchargeEnabled != store.DebitSurchargeEnabled ||
                __mainWindow.debitSurchargePercent !=
                    PaymentSurchargePolicy.NormalizePercent(store.DebitSurchargePercent) ||
                !string.Equals(
                    __mainWindow.oilCapacityRoundingStrategy,
                    OilServicePolicy.NormalizeOilCapacityRoundingStrategy(
                        store.OilCapacityRoundingStrategy),
                    StringComparison.Ordinal) ||
                !string.Equals(
                    __mainWindow.oilSelectionSequence,
                    OilServicePolicy.NormalizeOilSelectionSequence(store.OilSelectionSequence),
                    StringComparison.Ordinal) ||
                !string.Equals(
                    __mainWindow.stickerDateStrategy,
                    MainWindow.NormalizeStickerDateStrategy(store.StickerDateStrategy),
                    StringComparison.Ordinal) ||
                __mainWindow.stickerOilIntervals !=
                    StickerOilIntervalPolicy.Normalize(store.StickerOilIntervals) ||
                discountReasonsChanged ||
                receiptPoliciesChanged;

            // From here on, the new values are stored with the same normalizers used in the
            // comparisons, so the next poll with identical data reports no change.
            __mainWindow.receiptCopies = store.ReceiptCopies == 1 ? 1 : 2;
            __mainWindow.terminalPaymentTimeoutMinutes =
                TerminalPaymentTimeoutPolicy.NormalizeMinutes(
                    store.TerminalPaymentTimeoutMinutes);
            __mainWindow.receiptFinePrint =
                MainWindow.NormalizeReceiptFinePrint(store.ReceiptFinePrint);
            __mainWindow.receiptHeaderStyle =
                ReceiptHeaderPolicy.Normalize(store.ReceiptHeaderStyle);
            __mainWindow.receiptSocialUrl =
                MainWindow.NormalizeReceiptSocialUrl(store.ReceiptSocialUrl);
            __mainWindow.supportPhone = (store.SupportPhone ?? "").Trim();
            __mainWindow.currentLocationPhone = (store.LocationPhone ?? "").Trim();
            __mainWindow.OnPropertyChanged(nameof(MainWindow.SupportPhoneDisplay));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.SupportPhoneVisibility));
            CommandManager.InvalidateRequerySuggested();
            __mainWindow.oneScreenOrderEnabled = effectiveOneScreenOrder;
            __mainWindow.orderRecallEnabled = store.OrderRecallEnabled;
            // Unlike the login path, this one has no offline check because the guard at the top
            // already excluded offline mode.
            if (!App.IsProductionLivePreview)
            {
                __mainWindow.CacheAuthoritativeOneScreenOrderPreference(store.OneScreenOrder);
            }
            StickerPrintingController.ApplyCustomStickerVisibility(
                __mainWindow,
                store.ShowCustomSticker);
            __mainWindow.externalPlateVinEnabled = store.ExternalPlateVinEnabled;
            __mainWindow.couponCheckoutActionEnabled = store.CouponCheckoutActionEnabled;
            __mainWindow.forceCloseOpenOrdersOnShiftClose =
                store.ForceCloseOpenOrdersOnShiftClose;
            __mainWindow.creditSurchargeEnabled = store.CreditSurchargeEnabled;
            __mainWindow.creditSurchargePercent =
                PaymentSurchargePolicy.NormalizePercent(store.CreditSurchargePercent);
            __mainWindow.debitSurchargeEnabled = store.DebitSurchargeEnabled;
            __mainWindow.debitSurchargePercent =
                PaymentSurchargePolicy.NormalizePercent(store.DebitSurchargePercent);
            __mainWindow.oilCapacityRoundingStrategy =
                OilServicePolicy.NormalizeOilCapacityRoundingStrategy(
                    store.OilCapacityRoundingStrategy);
            __mainWindow.oilSelectionSequence =
                OilServicePolicy.NormalizeOilSelectionSequence(store.OilSelectionSequence);
            __mainWindow.stickerDateStrategy =
                MainWindow.NormalizeStickerDateStrategy(store.StickerDateStrategy);
            __mainWindow.stickerOilIntervals =
                StickerOilIntervalPolicy.Normalize(store.StickerOilIntervals);
            __mainWindow.storeRecommendationChecklist = (store.RecommendationItems ?? [])
                .Where(item =>
                    !string.IsNullOrWhiteSpace(item.ItemKey) &&
                    !string.IsNullOrWhiteSpace(item.ItemLabel))
                .OrderBy(item => item.SortOrder)
                .ToArray();
            __mainWindow.ApplyStoreDiscountReasons(store.DiscountReasons);
            __mainWindow.vehicleHistoryView =
                VehicleHistoryReportPresentation.NormalizeView(store.VehicleHistoryView);
            // The signature is stored last. A null from the server is stored as an empty string.
            __mainWindow.storeWorkflowSignature = store.Signature ?? "";

            // When the signature changed while a service category's product page is open, the page
            // header is refreshed from that category's new data.
            if (settingsChanged &&
                __mainWindow.currentScreen == "service-products" &&
                ProductNavigationPolicy.IsServiceCategoryId(__mainWindow.productPageCategory))
            {
                // Ids are matched after normalizing both sides, so formatting differences in the
                // id do not break the lookup.
                var changedCategory = (store.Services ?? [])
                    .FirstOrDefault(category => MainWindow.NormalizeServiceCategory(category.Id) ==
                        MainWindow.NormalizeServiceCategory(__mainWindow.productPageCategory));
                // The open category no longer exists, so the view goes back to service selection.
                // Returning here also skips the logging and shell refresh below for this pass.
                if (changedCategory is null)
                {
                    ServiceNavigationController.ShowServiceSelection(__mainWindow);
                    return;
                }
                else
                {
                    __mainWindow.ScreenTitle = changedCategory.Title;
                    __mainWindow.productPageDefaultTitle = MainWindow.FirstNonBlank(
                        changedCategory.DefaultTitle,
                        changedCategory.Title);
                    __mainWindow.serviceCategoryDisplayNameText = changedCategory.DisplayNameOverride;
                }
            }

            // On the service selection screen, the cards are rebuilt from the new service list and
            // paging starts again at the first page.
            if (settingsChanged && __mainWindow.currentScreen == "services")
            {
                __mainWindow.servicePageIndex = 0;
                __mainWindow.serviceSelectionCards.Clear();
                foreach (var category in store.Services ?? [])
                {
                    // Each category becomes an action card. A blank accent colour falls back to a
                    // fixed default colour.
                    __mainWindow.serviceSelectionCards.Add(ServiceNavigationController.ServiceCardVisual(__mainWindow, new ActionCard
                    {
                        Id = category.Id,
                        Title = category.Title,
                        DefaultTitle = category.DefaultTitle,
                        DisplayNameOverride = category.DisplayNameOverride,
                        Subtitle = category.Subtitle,
                        Meta = category.Meta,
                        Accent = MainWindow.BrushFrom(MainWindow.FirstNonBlank(category.Accent, "#C91820")),
                        Icon = category.Icon,
                        DirectCustomItem = category.DirectCustomItem,
                        CustomServiceCategory = category.CustomServiceCategory,
                        PromptForCustomName = category.PromptForCustomName,
                        DirectItemPrice = category.DirectItemPrice,
                        DirectItemTaxable = category.DirectItemTaxable
                    }));
                }

                // Marks the card list as coming from the server before the extra card is ensured
                // and the page is rendered.
                __mainWindow.serviceCategoryResponseAuthoritative = true;
                ServiceNavigationController.EnsureSkidPlateRemovalServiceCard(__mainWindow);
                ServiceNavigationController.RenderServiceSelectionPage(__mainWindow);
                ServiceNavigationController.ScheduleServicePageViewportRefresh(__mainWindow);
            }

            // The shell is refreshed only when the signature changed or a tracked value changed,
            // so an unchanged poll does not redraw.
            if (settingsChanged || workflowPreferencesChanged)
            {
                __mainWindow.OnPropertyChanged(nameof(MainWindow.CouponOrStickerActionText));
                FileLogger.Info(
                    $"Applied live store workflow settings. OneScreen={__mainWindow.oneScreenOrderEnabled}; ShowCustomSticker={__mainWindow.showCustomSticker}; OilSelectionSequence={__mainWindow.oilSelectionSequence}; ReceiptCopies={__mainWindow.receiptCopies}; TerminalPaymentTimeoutMinutes={__mainWindow.terminalPaymentTimeoutMinutes}; ExternalPlateVin={__mainWindow.externalPlateVinEnabled}; ForceCloseOpenOrders={__mainWindow.forceCloseOpenOrdersOnShiftClose}; Services={store.Services?.Count ?? 0}");
                ShellPresentationController.RefreshShell(__mainWindow);
            }
        }
        catch (Exception ex)
        {
            FileLogger.Warning("Live store workflow refresh skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// Normalizes the store's discount reasons and pushes them to the discount screen. If the
    /// discount overlay is open in dropdown mode and the typed reason is not in the new list, the
    /// first reason is selected instead.
    /// </summary>
    internal static void ApplyStoreDiscountReasons(this MainWindow __mainWindow, IEnumerable<string>? reasons)
    {
        __mainWindow.storeDiscountReasons = DiscountReasonPresentation.Normalize(reasons);
        __mainWindow.DiscountScreen.SetReasons(__mainWindow.storeDiscountReasons);
        // Membership is checked case-sensitively, so a reason that differs only in case is
        // replaced.
        if (__mainWindow.showDiscountOverlay &&
            DiscountReasonPresentation.UseDropdown(
                __mainWindow.DiscountScreen.Mode,
                __mainWindow.storeDiscountReasons) &&
            !__mainWindow.storeDiscountReasons.Contains(
                __mainWindow.DiscountReasonText,
                StringComparer.Ordinal))
        {
            __mainWindow.DiscountReasonText = __mainWindow.storeDiscountReasons[0];
        }

        // These are raised whether or not the overlay is open, so the dropdown or the text box
        // switches to match the new list.
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DiscountReasonOptions));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DiscountReasonDropdownVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DiscountReasonTextBoxVisibility));
    }

    /// <summary>
    /// Persists the store's sticker auto-print choice, and writes to disk only when the value
    /// differs from what is saved.
    /// </summary>
    internal static void ApplyStoreStickerPreference(this MainWindow __mainWindow, bool enabled)
    {
        if (__mainWindow.settings.AutoPrintSticker == enabled)
        {
            return;
        }

        __mainWindow.settings = __mainWindow.settings with { AutoPrintSticker = enabled };
        AppSettingsLoader.Save(__mainWindow.settings);
    }

    /// <summary>
    /// Updates the window's location profile from a login result. For each field, a blank incoming
    /// value keeps the current one, except after a change of location, when it clears it.
    /// </summary>
    internal static void ApplyLoginLocationProfile(this MainWindow __mainWindow, LoginResult result)
    {
        // The first non-blank of the result's name, the current name and the saved store name is
        // used.
        var locationName = MainWindow.FirstNonBlank(
            result.LocationName,
            __mainWindow.currentLocationName,
            __mainWindow.settings.StoreName);
        // The first login has no current name, so it never counts as a location change. After
        // that, the names are compared ignoring case.
        var locationChanged = !string.IsNullOrWhiteSpace(__mainWindow.currentLocationName) &&
                              !string.Equals(__mainWindow.currentLocationName, locationName, StringComparison.OrdinalIgnoreCase);
        // For example, at the same store a blank incoming city keeps the current city, while at a
        // different store it clears the city so the old store's value is not carried over.
        string PreserveOrReplace(string? incoming, string current)
            => string.IsNullOrWhiteSpace(incoming)
                ? (locationChanged ? "" : current)
                : incoming.Trim();

        __mainWindow.currentLocationName = locationName;
        __mainWindow.currentLocationAddressLine1 = PreserveOrReplace(
            result.LocationAddressLine1 ?? "",
            __mainWindow.currentLocationAddressLine1);
        __mainWindow.currentLocationAddressLine2 = PreserveOrReplace(
            result.LocationAddressLine2 ?? "",
            __mainWindow.currentLocationAddressLine2);
        __mainWindow.currentLocationCity = PreserveOrReplace(
            result.LocationCity ?? "",
            __mainWindow.currentLocationCity);
        __mainWindow.currentLocationPostalCode = PreserveOrReplace(
            result.LocationPostalCode ?? "",
            __mainWindow.currentLocationPostalCode);
        __mainWindow.currentLocationPhone = PreserveOrReplace(
            result.LocationPhone ?? "",
            __mainWindow.currentLocationPhone);
        __mainWindow.currentLocationTimezone = PreserveOrReplace(
            result.LocationTimezone ?? "",
            __mainWindow.currentLocationTimezone);
        // A valid US state code is normalized. Any other non-blank value is kept in upper case. A
        // blank value follows the same keep-or-clear rule as the fields above.
        var resultState = (result.LocationState ?? "").Trim();
        __mainWindow.currentLocationState = !string.IsNullOrWhiteSpace(resultState)
            ? VehicleIdentityPolicy.IsUsStateCode(resultState)
                ? VehicleIdentityPolicy.NormalizeUsState(resultState, "MI")
                : resultState.ToUpperInvariant()
            : (locationChanged ? "" : __mainWindow.currentLocationState);
        // Receives the raw state from the result. The method below decides separately whether to
        // change the saved default state.
        __mainWindow.ApplyDetectedLocationState(result.LocationState);
    }

    /// <summary>
    /// Records the store business date at sign-in and starts the midnight timer. When no one is
    /// signed in, it stops the timer and clears the date, which makes the midnight check a no-op.
    /// </summary>
    internal static void StartStoreMidnightLogoutMonitor(this MainWindow __mainWindow)
    {
        if (!__mainWindow.api.IsAuthenticated)
        {
            __mainWindow.midnightLogoutTimer.Stop();
            __mainWindow.authenticatedStoreBusinessDate = null;
            return;
        }
        __mainWindow.authenticatedStoreBusinessDate = __mainWindow.CurrentStoreBusinessDate();
        __mainWindow.midnightLogoutTimer.Start();
    }

    /// <summary>
    /// Applies a subscription state from the server. It sets the bounced flag and the lock
    /// deadline, builds the banner text, and logs out at once when the store is locked.
    /// </summary>
    internal static void ApplySubscriptionState(
        this MainWindow __mainWindow,
        string status,
        bool isBounced,
        bool isLocked,
        int? daysRemaining,
        string? lockAt,
        string? bannerMessage)
    {
        // A locked store is handled by logout rather than by the bounced banner, so bounced is set
        // only while not locked.
        __mainWindow.subscriptionBounced = isBounced && !isLocked;
        // The lock time is parsed with the invariant culture and round-trip handling. A null or
        // unparsable value clears the stored deadline.
        __mainWindow.subscriptionLockAt = DateTimeOffset.TryParse(
            lockAt,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out var parsedLockAt)
            ? parsedLockAt
            : null;
        // A server banner message always wins. Otherwise a bounced store gets a countdown, for
        // example 3 days remaining gives "3 days" and 1 gives "1 day", and a count below 1 is
        // shown as 1.
        __mainWindow.SubscriptionBannerText = string.IsNullOrWhiteSpace(bannerMessage)
            ? (__mainWindow.subscriptionBounced
                ? $"Payment action required — {Math.Max(1, daysRemaining ?? 1)} day{(daysRemaining == 1 ? "" : "s")} remain before this workstation is locked."
                : "")
            : bannerMessage;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.SubscriptionBannerVisibility));
        if (isLocked)
        {
            EnforceSubscriptionLogout(__mainWindow);
        }
    }

    /// <summary>
    /// Runs from the subscription timer. A stored lock deadline that has passed forces logout
    /// without asking the server, and server checks are limited to one every 15 minutes unless
    /// forced.
    /// </summary>
    internal static async Task CheckSubscriptionEnforcementAsync(
        this MainWindow __mainWindow,
        bool forceServerCheck = false)
    {
        // When no one is signed in there is nothing to enforce, so the timer is stopped.
        if (__mainWindow.api is null || !__mainWindow.api.IsAuthenticated)
        {
            __mainWindow.subscriptionEnforcementTimer.Stop();
            return;
        }

        // This check comes before the throttle and the network call, so a cached deadline is still
        // enforced while the server cannot be reached.
        if (__mainWindow.subscriptionLockAt is { } storedLockAt &&
            DateTimeOffset.UtcNow >= storedLockAt)
        {
            EnforceSubscriptionLogout(__mainWindow);
            return;
        }

        if (!forceServerCheck &&
            DateTimeOffset.UtcNow - __mainWindow.lastSubscriptionServerCheckUtc < TimeSpan.FromMinutes(15))
        {
            return;
        }

        // The check time is stamped before the request, so a failed request also waits the full 15
        // minutes before the next try.
        __mainWindow.lastSubscriptionServerCheckUtc = DateTimeOffset.UtcNow;
        try
        {
            var state = await __mainWindow.api.GetSubscriptionStateAsync(
                __mainWindow.lifetime.Token);
            __mainWindow.ApplySubscriptionState(
                state.Status,
                state.IsBounced,
                state.IsLocked,
                state.DaysRemaining,
                state.LockAt,
                state.BannerMessage);
        }
        catch (OperationCanceledException) when (__mainWindow.lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // After a failure, the cached deadline from the last successful response still
            // applies.
            FileLogger.Warning(
                "Subscription status refresh could not reach the server; cached deadline enforcement remains active. " +
                ex.Message);
        }
    }

    /// <summary>
    /// Logs out a locked store. During a terminal payment it only marks the logout as pending and
    /// shows a banner, so that the payment in progress is not interrupted.
    /// </summary>
    internal static void EnforceSubscriptionLogout(this MainWindow __mainWindow)
    {
        if (__mainWindow.api is null || !__mainWindow.api.IsAuthenticated)
        {
            return;
        }

        // The payment screen and the terminal processing overlay both defer the logout.
        if (__mainWindow.showTerminalProcessingOverlay || __mainWindow.currentScreen == "payment-pos")
        {
            __mainWindow.subscriptionLogoutPending = true;
            // Setting bounced keeps the banner visible while the logout is pending.
            __mainWindow.subscriptionBounced = true;
            __mainWindow.SubscriptionBannerText =
                "Payment lock is active — SyviDex POS will sign out as soon as the terminal payment is safely reconciled.";
            __mainWindow.OnPropertyChanged(nameof(MainWindow.SubscriptionBannerVisibility));
            return;
        }

        // The pending flag is cleared before the session reset, then the login block overlay
        // explains the lock.
        __mainWindow.subscriptionLogoutPending = false;
        NavigationController.ResetSession(__mainWindow);
        __mainWindow.LoginFeedbackMessage =
            "This store is temporarily locked because its subscription payment has not been completed.";
        __mainWindow.FooterRight = __mainWindow.LoginFeedbackMessage;
        __mainWindow.ShowLoginBlockOverlay(
            "Subscription payment required",
            __mainWindow.LoginFeedbackMessage,
            "Ask your manager or SyviDex POS onboarding team to confirm the payment. You can sign in normally as soon as it is cleared.");
        // A forced shell refresh is used so the login view appears even if the shell considers
        // itself current.
        ShellPresentationController.RefreshShell(__mainWindow, force: true);
    }

    /// <summary>
    /// Logs out when the store's business date has moved past the date recorded at sign-in. While
    /// the user is busy it only posts a footer notice, and a later call repeats the check.
    /// </summary>
    internal static void CheckStoreMidnightLogout(this MainWindow __mainWindow)
    {
        if (__mainWindow.api is null ||
            !__mainWindow.api.IsAuthenticated ||
            __mainWindow.authenticatedStoreBusinessDate is null)
        {
            return;
        }
        var currentDate = __mainWindow.CurrentStoreBusinessDate();
        // Only a later date triggers logout. An equal or earlier date, for example after a clock
        // change, is ignored.
        if (currentDate <= __mainWindow.authenticatedStoreBusinessDate.Value)
        {
            return;
        }

        // The recorded date is left as it was, so the next timer tick tries again once the action
        // or overlay has finished.
        if (__mainWindow.isBusy ||
            __mainWindow.currentScreen == "payment-pos" ||
            __mainWindow.IsModalOverlayActive())
        {
            __mainWindow.FooterRight = "Midnight logout is waiting for the current action to finish.";
            return;
        }

        FileLogger.Info(
            $"Automatic store-midnight logout. Timezone={__mainWindow.currentLocationTimezone}; " +
            $"PriorBusinessDate={__mainWindow.authenticatedStoreBusinessDate:yyyy-MM-dd}; " +
            $"CurrentBusinessDate={currentDate:yyyy-MM-dd}");
        NavigationController.ResetSession(__mainWindow);
        // The login feedback is flagged as a notice, and the message explains that a new business
        // day caused the logout.
        __mainWindow.LoginFeedbackIsNotice = true;
        __mainWindow.LoginFeedbackMessage =
            "You were logged out automatically because a new store business day started.";
        __mainWindow.FooterRight = "Store business day changed — sign in again";
        ShellPresentationController.RefreshShell(__mainWindow, force: true);
    }

    /// <summary>
    /// Gives today's date in the store's time zone. For example, 03:30 UTC in a zone at UTC−5 is
    /// 22:30 on the previous day, which stays the business date until local midnight.
    /// </summary>
    internal static DateOnly CurrentStoreBusinessDate(this MainWindow __mainWindow)
    {
        var zone = ResolveStoreTimeZone(__mainWindow.currentLocationTimezone);
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).DateTime);
    }

    /// <summary>
    /// Turns a store time-zone id into a TimeZoneInfo. The id is tried as given first, then a few
    /// US IANA names are mapped to Windows ids, and the machine's local zone is used when nothing
    /// resolves.
    /// </summary>
    internal static TimeZoneInfo ResolveStoreTimeZone(string? timezone)
    {
        var raw = (timezone ?? "").Trim();
        if (raw.Length > 0)
        {
            try
            {
                // Works when the id is already known to the system, as a Windows id or as an IANA
                // id where the runtime supports those.
                return TimeZoneInfo.FindSystemTimeZoneById(raw);
            }
            catch (TimeZoneNotFoundException)
            {
            }
            catch (InvalidTimeZoneException)
            {
            }

            // Only these names have a fallback mapping. Any other unknown id goes straight to the
            // local zone.
            var windowsAlias = raw switch
            {
                "America/New_York" or "America/Detroit" => "Eastern Standard Time",
                "America/Chicago" => "Central Standard Time",
                "America/Denver" => "Mountain Standard Time",
                "America/Phoenix" => "US Mountain Standard Time",
                "America/Los_Angeles" => "Pacific Standard Time",
                "America/Anchorage" => "Alaskan Standard Time",
                "Pacific/Honolulu" => "Hawaiian Standard Time",
                _ => ""
            };
            if (windowsAlias.Length > 0)
            {
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById(windowsAlias);
                }
                catch (TimeZoneNotFoundException)
                {
                }
                catch (InvalidTimeZoneException)
                {
                }
            }
        }

        // Blank ids and ids that cannot be resolved both end here.
        return TimeZoneInfo.Local;
    }

    /// <summary>
    /// Sets the vehicle and customer state fields from the detected state, falling back to the
    /// window's default state code. The saved default is updated only when the detected value is
    /// itself a valid US state code.
    /// </summary>
    internal static void ApplyDetectedLocationState(this MainWindow __mainWindow, string? detectedState)
    {
        var locationState = VehicleIdentityPolicy.NormalizeUsState(detectedState, __mainWindow.DefaultStateCode);
        // A blank or invalid detected state still fills the fields through the fallback, but the
        // saved default is left as it is.
        if (VehicleIdentityPolicy.IsUsStateCode(detectedState) &&
            !string.Equals(__mainWindow.settings.DefaultStateCode, locationState, StringComparison.Ordinal))
        {
            __mainWindow.settings = __mainWindow.settings with { DefaultStateCode = locationState };
            AppSettingsLoader.Save(__mainWindow.settings);
        }

        __mainWindow.VehicleStateText = locationState;
        __mainWindow.CustomerState = locationState;
    }

    /// <summary>
    /// Starts the offline blink timer while blinking is required and stops it otherwise. The
    /// emphasis flag is reset to false on stop.
    /// </summary>
    internal static void UpdateOfflineStatusAnimation(this MainWindow __mainWindow)
    {
        if (__mainWindow.IsOfflineStatusBlinking)
        {
            // Checking the timer's state stops repeated calls from restarting the blink cycle. A
            // fresh start begins in the emphasized state.
            if (!__mainWindow.offlineStatusTimer.IsEnabled)
            {
                __mainWindow.offlineStatusEmphasized = true;
                __mainWindow.offlineStatusTimer.Start();
            }
            return;
        }

        __mainWindow.offlineStatusTimer.Stop();
        __mainWindow.offlineStatusEmphasized = false;
    }

    /// <summary>
    /// Runs on each blink tick. While blinking it flips the emphasis, otherwise it stops the timer,
    /// and in both cases it raises the connection-status brush properties so the colours redraw.
    /// </summary>
    internal static void ToggleOfflineStatusEmphasis(this MainWindow __mainWindow)
    {
        if (!__mainWindow.IsOfflineStatusBlinking)
        {
            // Once blinking is no longer required, this stops the timer and clears the emphasis,
            // so the brushes return to their steady colours.
            __mainWindow.UpdateOfflineStatusAnimation();
        }
        else
        {
            __mainWindow.offlineStatusEmphasized = !__mainWindow.offlineStatusEmphasized;
        }

        __mainWindow.OnPropertyChanged(nameof(MainWindow.ConnectionStatusForegroundBrush));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.ConnectionStatusBackgroundBrush));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.ConnectionStatusBorderBrush));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.ConnectionStatusDetailBrush));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.ConnectionStatusDividerBrush));
    }
}
