/*
 * Routes keyboard focus and keyboard activation in the main window, confined to whichever modal
 * overlay is on top. GetKeyboardTargets works out the active root and returns its focusable
 * buttons, text boxes, password boxes and combo boxes in visual-tree order. The focusing, stepping
 * and activating methods rebuild that list on each call instead of caching it. Button presses all
 * go through TryActivateButton, which runs the button's command when it can and otherwise raises
 * Click. The pending focus id and title on the window are one-shot requests that
 * FocusFirstInteractiveControl clears once it has looked at them.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;

namespace MelreVo
{
    /// <summary>
    /// Holds no state of its own. Every flag and pending request it reads or clears lives on
    /// MainWindow, so callers change behaviour by setting those fields before calling in.
    /// </summary>
    internal static class KeyboardFocusController
    {
        /// <summary>
        /// Chooses one target in falling priority and focuses it. The order is an action card whose
        /// Id matches pendingFocusId, then a control whose Uid matches it, then a card whose Title
        /// matches pendingFocusTitle. After that come the first text box on login or modal input,
        /// then the first button, and finally whichever target comes first.
        /// </summary>
        internal static void FocusFirstInteractiveControl(this MainWindow __mainWindow)
        {
            // Autofocus only establishes initial keyboard context. It must
            // never focus an action while an overlay/loading state owns input.
            if (__mainWindow.isBusy)
            {
                return;
            }

            // The targets come from the topmost open modal, so a pending id that names a control
            // behind an open overlay cannot match.
            var targets = __mainWindow.GetKeyboardTargets();
            if (targets.Count == 0)
            {
                return;
            }

            Control? target = null;
            if (!string.IsNullOrWhiteSpace(__mainWindow.pendingFocusId))
            {
                // The card Id is tried before the Uid, and both comparisons ignore case. A
                // pendingFocusId of "Oil-Change" therefore matches a card whose Id is "oil-change"
                // ahead of any control with that Uid.
                target = targets.FirstOrDefault(target => target is Button { DataContext: ActionCard card } && string.Equals(card.Id, __mainWindow.pendingFocusId, StringComparison.OrdinalIgnoreCase))
                    ?? targets.FirstOrDefault(target => string.Equals(target.Uid, __mainWindow.pendingFocusId, StringComparison.OrdinalIgnoreCase));
                // The id is cleared whether or not it matched, so a request that misses is dropped
                // instead of capturing focus on a later screen.
                __mainWindow.pendingFocusId = "";
            }

            // This branch runs only when the id gave no target. If the id matched,
            // pendingFocusTitle is left set for a later call.
            if (target == null && !string.IsNullOrWhiteSpace(__mainWindow.pendingFocusTitle))
            {
                target = targets.FirstOrDefault(target => target is Button { DataContext: ActionCard card } && string.Equals(card.Title, __mainWindow.pendingFocusTitle, StringComparison.OrdinalIgnoreCase));
                __mainWindow.pendingFocusTitle = "";
            }

            // Login and modal text entry are the rare primary keyboard contexts.
            // Ordinary screens always establish a bridge button instead of a
            // decorative text box.
            target ??= (__mainWindow.currentScreen == "login"
                ? targets.FirstOrDefault(target => target is TextBox)
                : null)
                ?? (__mainWindow.showInput
                    ? targets.FirstOrDefault(target => target is TextBox)
                    : null)
                ?? targets.FirstOrDefault(target => target is ButtonBase)
                ?? targets[0];

            // targets[0] makes the chain non-null here, because the empty list returned early.
            // Keyboard.Focus is called as well so keyboard focus, not only logical focus, lands on
            // the target.
            target.Focus();
            Keyboard.Focus(target);
        }

        /// <summary>
        /// Moves the focus into an overlay that has just opened: its first box to type into, else
        /// its first button, the submit, so Enter presses the submit. Deferred to ContextIdle, as
        /// FocusOneScreenModalTextBox is, so the overlay has been laid out and shows by then. The
        /// parts of a control's template are passed over, such as a date picker's box, which keeps
        /// Enter for its date.
        /// </summary>
        internal static void FocusOpenedOverlay(this MainWindow __mainWindow, FrameworkElement overlay)
        {
            // The discard drops the DispatcherOperation, so callers return at once and the focus
            // change happens later on the UI thread.
            _ = __mainWindow.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
            {
                // This runs its own walk rather than GetKeyboardTargets. Any focusable Control
                // counts here, not only the four target types, and there is no Opacity check. The
                // overlay passed in is used even when another modal sits above it.
                var controls = EnumerateVisualChildren(overlay).OfType<Control>().Where(control => control.Focusable && control.IsEnabled && control.IsVisible && control.TemplatedParent == null).ToList();
                // A read-only TextBox is passed over, so an overlay whose only text box is
                // read-only gets its first button instead.
                var target = controls.FirstOrDefault(control => control is TextBox { IsReadOnly: false } or PasswordBox)
                    ?? controls.FirstOrDefault(control => control is ButtonBase);
                // With no editable box and no button, focus stays wherever it was.
                if (target != null)
                {
                    target.Focus();
                    Keyboard.Focus(target);
                    // As FocusAmountInput does, the first keystroke replaces a filled-in value.
                    (target as TextBox)?.SelectAll();
                }
            }));
        }

        /// <summary>
        /// Steps one target forward or back and wraps at both ends. With four targets and focus on
        /// index 3, going forward gives 4, which wraps to 0. With nothing focused, forward starts
        /// at 0 and backward at 3.
        /// </summary>
        internal static void MoveKeyboardFocus(this MainWindow __mainWindow, bool forward)
        {
            var targets = __mainWindow.GetKeyboardTargets();
            if (targets.Count == 0)
            {
                return;
            }

            // The focused element may sit inside a target, so a target that
            // contains it counts as the current position.
            var focused = Keyboard.FocusedElement as DependencyObject;
            // FindIndex gives the first target that is or contains the focused element. It returns
            // -1 when focus lies outside every target, for example behind the open modal, and that
            // case is treated like no focus.
            var currentIndex = focused == null ? -1 : targets.FindIndex(target => ReferenceEquals(target, focused) || IsVisualAncestor(target, focused));
            var nextIndex = currentIndex < 0
                ? (forward ? 0 : targets.Count - 1)
                : (forward ? currentIndex + 1 : currentIndex - 1);
            if (nextIndex >= targets.Count)
            {
                nextIndex = 0;
            }
            else if (nextIndex < 0)
            {
                nextIndex = targets.Count - 1;
            }

            targets[nextIndex].Focus();
            Keyboard.Focus(targets[nextIndex]);
        }

        /// <summary>
        /// Returns true when there are no targets, when nothing has keyboard focus, or when focus
        /// is on or inside the first target. Focus outside all targets also returns true, because
        /// FindIndex gives -1 and -1 &lt;= 0.
        /// </summary>
        internal static bool IsAtFirstKeyboardTarget(this MainWindow __mainWindow)
        {
            var targets = __mainWindow.GetKeyboardTargets();
            if (targets.Count == 0)
            {
                return true;
            }

            var focused = Keyboard.FocusedElement as DependencyObject;
            if (focused == null)
            {
                return true;
            }

            return targets.FindIndex(target => ReferenceEquals(target, focused) || IsVisualAncestor(target, focused)) <= 0;
        }

        /// <summary>
        /// Returns whether anything was fired. The focused button, or a ButtonBase found from the
        /// focused element through DependencyObjectAncestor.Find, is tried first. TryActivateButton
        /// refuses a disabled or hidden button, and then the screen-level fallback below runs.
        /// </summary>
        internal static bool ActivateFocusedStep(this MainWindow __mainWindow)
        {
            var focusedElement = Keyboard.FocusedElement as DependencyObject;
            var focusedButton = focusedElement as ButtonBase
                ?? (focusedElement == null ? null : DependencyObjectAncestor.Find<ButtonBase>(focusedElement));
            if (focusedButton != null && TryActivateButton(focusedButton))
            {
                return true;
            }
            // When no focused button could fire, login runs LoginCommand, a modal input runs
            // PrimaryCommand, and other screens press the first enabled, visible button among the
            // targets. An open overlay owns Enter, so it presses the overlay's first button
            // rather than signing in again or repeating the screen's step.
            var overlayOpen = __mainWindow.IsModalOverlayActive();
            // The three branches are exclusive. On login with no overlay, a LoginCommand that
            // cannot execute makes the method return false without pressing any button; the same
            // holds for PrimaryCommand on modal input.
            if (__mainWindow.currentScreen == "login" && !overlayOpen)
            {
                if (__mainWindow.LoginCommand.CanExecute(null))
                {
                    __mainWindow.LoginCommand.Execute(null);
                    return true;
                }
            }
            else if (__mainWindow.showInput && !overlayOpen)
            {
                if (__mainWindow.PrimaryCommand.CanExecute(null))
                {
                    __mainWindow.PrimaryCommand.Execute(null);
                    return true;
                }
            }
            else
            {
                // With an overlay open, the targets are the overlay's controls, so this presses
                // the overlay's first enabled, visible button.
                var firstButton = __mainWindow.GetKeyboardTargets().OfType<ButtonBase>()
                    .FirstOrDefault(buttonTarget => buttonTarget.IsEnabled && buttonTarget.IsVisible);
                if (firstButton != null && TryActivateButton(firstButton))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns whether a Next or Previous action ran. Buttons come first, then, for Next only,
        /// the modal primary command when its caption starts with "Next".
        /// </summary>
        internal static bool TryActivateNavigationShortcut(this MainWindow __mainWindow, bool next)
        {
            // The first matching button in target order wins, so an explicit Next/Previous button
            // takes precedence over the modal primary command. The open-order navigator above the
            // services comes last, so their pager pages first.
            var targetButton = __mainWindow.GetKeyboardTargets().OfType<ButtonBase>()
                .Where(candidate => candidate.IsEnabled && candidate.IsVisible)
                .OrderBy(candidate => candidate.Command == __mainWindow.NextOpenOrderCommand || candidate.Command == __mainWindow.PreviousOpenOrderCommand)
                .FirstOrDefault(candidate => MatchesNavigationShortcut(candidate, next));
            if (targetButton != null)
            {
                // The candidates were already filtered to enabled and visible, so
                // TryActivateButton returns true here.
                return TryActivateButton(targetButton);
            }
            // There is no matching fallback for Previous. When next is false and no button
            // matched, the result is false.
            if (next && __mainWindow.showInput && __mainWindow.PrimaryButtonText.StartsWith("Next", StringComparison.OrdinalIgnoreCase) && __mainWindow.PrimaryCommand.CanExecute(null))
            {
                __mainWindow.PrimaryCommand.Execute(null);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A button whose CommandParameter is an ActionCard is judged only by the card: its Id
        /// containing "next" or "prev", or its Title starting with "Next" or "Previous". Its
        /// Content is never read in that case. A card with Id "step-next" matches for next whatever
        /// its caption. A null Id or Title is treated as empty.
        /// </summary>
        internal static bool MatchesNavigationShortcut(ButtonBase button, bool next)
        {
            if (button.CommandParameter is ActionCard card)
            {
                var id = card.Id ?? "";
                var title = card.Title ?? "";
                return next
                    ? id.Contains("next", StringComparison.OrdinalIgnoreCase) || title.StartsWith("Next", StringComparison.OrdinalIgnoreCase)
                    : id.Contains("prev", StringComparison.OrdinalIgnoreCase) || title.StartsWith("Previous", StringComparison.OrdinalIgnoreCase);
            }
            // For other buttons, the Content's ToString is checked for the prefix, ignoring case.
            // A null Content gives "" and never matches.
            var content = button.Content?.ToString() ?? "";
            return next ? content.StartsWith("Next", StringComparison.OrdinalIgnoreCase) : content.StartsWith("Previous", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false only for a disabled or hidden button. Otherwise it returns true even when
        /// the fallback Click raised has no handlers attached.
        /// </summary>
        internal static bool TryActivateButton(ButtonBase button)
        {
            if (!button.IsEnabled || !button.IsVisible)
            {
                return false;
            }
            // A button whose command exists but cannot execute still gets a Click event raised, so
            // its Click handlers run in place of the command.
            if (button.Command != null && button.Command.CanExecute(button.CommandParameter))
            {
                button.Command.Execute(button.CommandParameter);
            }
            else
            {
                // Raising ClickEvent runs Click handlers only; it does not invoke the button's
                // Command.
                button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            return true;
        }

        /// <summary>
        /// Reports whether the focused element is, or sits inside, a text box (any TextBoxBase), a
        /// password box or a combo box. Combo boxes count as text entry here even when not
        /// editable.
        /// </summary>
        internal static bool IsTextEntryFocused()
        {
            var focusedElement = Keyboard.FocusedElement as DependencyObject;
            return focusedElement is TextBoxBase
                || focusedElement is PasswordBox
                || focusedElement is ComboBox
                || (focusedElement != null
                    && (DependencyObjectAncestor.Find<TextBoxBase>(focusedElement) != null
                        || DependencyObjectAncestor.Find<PasswordBox>(focusedElement) != null
                        || DependencyObjectAncestor.Find<ComboBox>(focusedElement) != null));
        }

        /// <summary>
        /// Builds the list that Tab, Enter and autofocus work on. Each overlay flag is paired with
        /// its root, and the root of the topmost active modal is chosen. The method then returns
        /// the eligible controls under that root in depth-first visual order.
        /// </summary>
        internal static List<Control> GetKeyboardTargets(this MainWindow __mainWindow)
        {
            // Sequence is the registration rank of each AddModal call. It breaks ZIndex ties so
            // that a root registered later wins.
            var modalRoots = new List<(FrameworkElement Element, int Sequence)>();
            var sequence = 0;
            // A modal surface interrupts the workflow still present
            // behind it.  These roots cover every overlay-backed modal.
            void AddModal(bool active, FrameworkElement? candidate)
            {
                if (active && candidate != null)
                {
                    modalRoots.Add((candidate, sequence));
                }
                // The counter advances on every call, active or not, so a root's rank never
                // depends on which other overlays are open.
                sequence++;
            }

            // The busy notice, drawn above all, has no controls: a prompt that the busy work waits
            // on keeps Tab and Enter beneath it.
            AddModal(__mainWindow.isBusy && !__mainWindow.IsOperatorPromptWaitingForInput(), __mainWindow.BusyOverlayRoot);
            AddModal(__mainWindow.showVehicleFitmentLoadingOverlay, __mainWindow.VehicleFitmentLoadingOverlayRoot);
            AddModal(__mainWindow.showF1ServiceSummary, __mainWindow.F1ServiceSummaryOverlayRoot);
            AddModal(__mainWindow.WorkforceScreen.EditorOpen, __mainWindow.WorkforceWorkspace.EditorOverlayRoot);
            AddModal(__mainWindow.showRewardOverlay, __mainWindow.RewardsOverlayRoot);
            AddModal(__mainWindow.showRewardStatementPrompt, __mainWindow.RewardStatementPromptOverlayRoot);
            AddModal(__mainWindow.showRemoteScreenshotConsent, __mainWindow.RemoteScreenshotConsentOverlayRoot);
            AddModal(__mainWindow.showOpenOrderActionOverlay, __mainWindow.OpenOrderActionOverlayRoot);
            AddModal(__mainWindow.showStartNewOverlay, __mainWindow.StartNewOverlayRoot);
            AddModal(__mainWindow.showOneScreenCustomerOverlay, __mainWindow.OneScreenCustomerOverlayRoot);
            AddModal(__mainWindow.showOneScreenFleetOverlay, __mainWindow.OneScreenFleetOverlayRoot);
            AddModal(__mainWindow.showOneScreenCustomerVehicleOverlay, __mainWindow.OneScreenCustomerVehicleOverlayRoot);
            AddModal(__mainWindow.showOneScreenVehicleOverlay, __mainWindow.OneScreenVehicleOverlayRoot);
            AddModal(__mainWindow.showOneScreenStyleOverlay, __mainWindow.OneScreenStyleOverlayRoot);
            AddModal(__mainWindow.showOneScreenOdometerHistoryOverlay, __mainWindow.OneScreenOdometerHistoryOverlayRoot);
            AddModal(__mainWindow.showOneScreenSaleDetailsOverlay, __mainWindow.OneScreenSaleDetailsOverlayRoot);
            AddModal(__mainWindow.showAutoDataVehicleFinderOverlay, __mainWindow.AutoDataVehicleFinderOverlayRoot);
            AddModal(__mainWindow.showAutoDataCustomerOverlay, __mainWindow.AutoDataCustomerOverlayRoot);
            AddModal(__mainWindow.showAutoDataTechOverlay, __mainWindow.AutoDataTechOverlayRoot);
            AddModal(__mainWindow.showAutoDataEnhancedServicesOverlay, __mainWindow.AutoDataEnhancedServicesOverlayRoot);
            AddModal(__mainWindow.showAutoDataLineOverlay, __mainWindow.AutoDataLineOverlayRoot);
            AddModal(__mainWindow.showAutoDataPaymentOverlay, __mainWindow.AutoDataPaymentOverlayRoot);
            AddModal(__mainWindow.showOneScreenOdometerOverlay, __mainWindow.OneScreenOdometerOverlayRoot);
            AddModal(__mainWindow.showOneScreenPlateOverlay, __mainWindow.OneScreenPlateOverlayRoot);
            AddModal(__mainWindow.showOneScreenVinOverlay, __mainWindow.OneScreenVinOverlayRoot);
            AddModal(__mainWindow.showQuickSaleVehicleOverlay, __mainWindow.QuickSaleVehicleOverlayRoot);
            AddModal(__mainWindow.showUpdateReadyOverlay, __mainWindow.UpdateReadyOverlayRoot);
            AddModal(__mainWindow.showUpdateStatusOverlay, __mainWindow.UpdateStatusOverlayRoot);
            AddModal(__mainWindow.EnvironmentSwitchScreen.IsVisible, __mainWindow.EnvironmentSwitchOverlayRoot);
            AddModal(__mainWindow.ReleaseInformationScreen.IsVisible, __mainWindow.ReleaseDetailsOverlayRoot);
            AddModal(__mainWindow.showReportCustomRange, __mainWindow.ReportCustomRangeOverlayRoot);
            AddModal(__mainWindow.showCashForm, __mainWindow.CashEntryOverlayRoot);
            AddModal(__mainWindow.showReportCostSettings, __mainWindow.ReportCostSettingsOverlayRoot);
            AddModal(__mainWindow.showOrderAdjustment, __mainWindow.OrderAdjustmentOverlayRoot);
            AddModal(__mainWindow.showCustomerInfoOverlay, __mainWindow.CustomerInfoOverlayRoot);
            AddModal(__mainWindow.OrderPhotosScreen.OverlayVisibility == Visibility.Visible, __mainWindow.OrderPhotoOverlayRoot);
            AddModal(__mainWindow.showStickerIntervalOverlay, __mainWindow.StickerIntervalOverlayRoot);
            AddModal(__mainWindow.showPrintProfileOverlay, __mainWindow.PrintProfileOverlayRoot);
            AddModal(__mainWindow.showStaffSwitchOverlay, __mainWindow.StaffSwitchOverlayRoot);
            AddModal(__mainWindow.showEnhancedStickerDesignerOverlay, __mainWindow.EnhancedStickerDesignerOverlayRoot);
            AddModal(__mainWindow.showFirstSetupTechOverlay, __mainWindow.FirstSetupTechOverlayRoot);
            AddModal(__mainWindow.showLoginBlockOverlay, __mainWindow.LoginBlockOverlayRoot);
            AddModal(__mainWindow.showInvoiceActionsOverlay, __mainWindow.InvoiceActionsOverlayRoot);
            AddModal(__mainWindow.showServiceCategorySettingsOverlay, __mainWindow.ServiceCategorySettingsOverlayRoot);
            // These choice overlays count as open while their source is non-null, not through a
            // show flag.
            AddModal(__mainWindow.duplicateChoiceSource != null, __mainWindow.ChoiceOverlayRoot);
            AddModal(__mainWindow.driveChoiceSource != null, __mainWindow.DriveChoiceOverlayRoot);
            AddModal(__mainWindow.manualOilCapacitySource != null, __mainWindow.ManualOilCapacityOverlayRoot);
            AddModal(__mainWindow.requiredDriveChoiceSource != null, __mainWindow.RequiredDriveChoiceOverlayRoot);
            AddModal(__mainWindow.requiredEngineChoiceSource != null, __mainWindow.RequiredEngineChoiceOverlayRoot);
            AddModal(__mainWindow.showStoreShiftOverlay, __mainWindow.StoreShiftOverlayRoot);
            // The end-of-day print prompt is drawn by the same view once the shift form has closed.
            AddModal(__mainWindow.showStoreShiftEodPrintPrompt, __mainWindow.StoreShiftOverlayRoot);
            AddModal(__mainWindow.showTimeClockPromptOverlay, __mainWindow.TimeClockPromptOverlayRoot);
            AddModal(__mainWindow.showEodOpenOrdersOverlay, __mainWindow.EodOpenOrdersOverlayRoot);
            AddModal(__mainWindow.showOrderStaffOverlay, __mainWindow.OrderStaffOverlayRoot);
            AddModal(__mainWindow.showSettingsPinOverlay, __mainWindow.SettingsPinOverlayRoot);
            AddModal(__mainWindow.showCustomStickerOverlay, __mainWindow.CustomStickerOverlayRoot);
            AddModal(__mainWindow.pricePromptSource != null, __mainWindow.PricePromptOverlayRoot);
            AddModal(__mainWindow.showCustomInvoiceItemOverlay, __mainWindow.CustomInvoiceItemOverlayRoot);
            AddModal(__mainWindow.showCreateCustomServiceEntryOverlay, __mainWindow.CreateCustomServiceEntryOverlayRoot);
            AddModal(__mainWindow.PriceBookIconPickerScreen.IsOpen, __mainWindow.PriceBookIconPickerRoot);
            AddModal(__mainWindow.showCreateProductOverlay, __mainWindow.CreateProductOverlayRoot);
            AddModal(__mainWindow.showInvoiceEdit, __mainWindow.InvoiceEditOverlayRoot);
            AddModal(__mainWindow.showPaidReceiptNotes, __mainWindow.PaidReceiptNotesOverlayRoot);
            AddModal(__mainWindow.showReceiptEmail, __mainWindow.ReceiptEmailOverlayRoot);
            AddModal(__mainWindow.showReceiptEmailResult, __mainWindow.ReceiptEmailResultOverlayRoot);
            AddModal(__mainWindow.showManufacturerRecommendations, __mainWindow.ManufacturerRecommendationsOverlayRoot);
            AddModal(__mainWindow.showOilReset, __mainWindow.OilResetOverlayRoot);
            AddModal(__mainWindow.showFleetSearchOverlay, __mainWindow.FleetSearchOverlayRoot);
            AddModal(__mainWindow.showFleetPaymentOverlay, __mainWindow.FleetPaymentOverlayRoot);
            AddModal(__mainWindow.showManualCardBrandOverlay, __mainWindow.ManualCardBrandOverlayRoot);
            AddModal(__mainWindow.showTerminalSelectionOverlay, __mainWindow.TerminalSelectionOverlayRoot);
            AddModal(__mainWindow.showTerminalProcessingOverlay, __mainWindow.TerminalProcessingOverlayRoot);
            AddModal(__mainWindow.showPrintProcessingOverlay, __mainWindow.PrintProcessingOverlayRoot);
            AddModal(__mainWindow.showPrintErrorOverlay, __mainWindow.PrintErrorOverlayRoot);
            AddModal(__mainWindow.showPrinterStatusOverlay, __mainWindow.PrinterStatusOverlayRoot);
            AddModal(__mainWindow.showNotesOverlay, __mainWindow.NotesOverlayRoot);
            AddModal(__mainWindow.showFeedback, __mainWindow.FeedbackOverlayRoot);
            AddModal(__mainWindow.showSyncConflict, __mainWindow.SyncConflictOverlayRoot);
            AddModal(__mainWindow.showDiscountOverlay, __mainWindow.DiscountOverlayRoot);
            AddModal(__mainWindow.SpecDetailVisibility == Visibility.Visible, __mainWindow.SpecOverlayRoot);
            // On the payment-pos screen the payment overlay is always treated as a modal, so
            // targets are limited to it unless a higher-ranked root is open.
            AddModal(__mainWindow.currentScreen == "payment-pos", __mainWindow.PaymentOverlayRoot);
            // The station broadcast draws above the screens and the overlays it waits for.
            AddModal(__mainWindow.showStationBroadcastOverlay, __mainWindow.StationBroadcastOverlayRoot);

            // The topmost open modal wins: highest ZIndex first, which AddOverlay sets to each
            // window overlay's drawing rank; only roots outside that stack (the workforce editor,
            // ZIndex 0 in its workspace) tie, and then the one registered later above wins. With
            // no modal open, focus falls back to MainInteractionRoot, or to the window itself.
            FrameworkElement root = modalRoots
                .OrderByDescending(candidate => Panel.GetZIndex(candidate.Element))
                .ThenByDescending(candidate => candidate.Sequence)
                .Select(candidate => candidate.Element)
                .FirstOrDefault()
                ?? __mainWindow.MainInteractionRoot
                ?? (__mainWindow as FrameworkElement)!;
            // Two active roots with ZIndex 5 and ranks 10 and 40 resolve to the one with rank 40,
            // and either beats the workforce editor at ZIndex 0. Among the controls under the
            // chosen root, an Opacity of 0 hides one from the list even though it stays visible to
            // WPF. Only buttons of any kind, TextBox, PasswordBox and ComboBox qualify, and
            // visual-tree order fixes the Tab order.
            return EnumerateVisualChildren(root)
                .OfType<Control>()
                .Where(control => control.Focusable && control.IsEnabled && control.IsVisible && control.Opacity > 0 &&
                    (control is ButtonBase || control is TextBox || control is PasswordBox || control is ComboBox))
                .ToList();
        }

        /// <summary>
        /// Yields every visual descendant in pre-order, excluding root itself, lazily and recursing
        /// one level per call. Only elements present in the visual tree are reached, so content not
        /// yet generated or templated is absent.
        /// </summary>
        internal static IEnumerable<DependencyObject> EnumerateVisualChildren(DependencyObject root)
        {
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var index = 0; index < count; index++)
            {
                var child = VisualTreeHelper.GetChild(root, index);
                yield return child;
                foreach (var descendant in EnumerateVisualChildren(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Walks upward from child through VisualTreeHelper.GetParent and returns true if ancestor
        /// is met. Passing the same element for both returns true, since the walk starts at child
        /// itself.
        /// </summary>
        internal static bool IsVisualAncestor(DependencyObject ancestor, DependencyObject child)
        {
            for (var current = child as DependencyObject; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (ReferenceEquals(current, ancestor))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
