/*
 * Keeps the focused editable text box visible above the on-screen touch keyboard by moving the
 * window content up through keyboardAvoidanceTransform, and also queues layout refreshes. Gaining
 * focus sets keyboardAvoidanceTarget, makes one adjustment at once and restarts
 * keyboardAvoidanceTimer; RetryKeyboardAvoidance repeats the adjustment until 14 attempts are
 * reached. All of these methods share the target, attempt count, timer, transform and
 * lastTouchInputUtc on MainWindow. ResetKeyboardAvoidance clears all of them. It runs whenever
 * focus leaves text entry, the target is hidden, touch was not recent, or measuring fails.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelreVo;

internal static class TouchKeyboardController
{
    /// <summary>
    /// Only raises change notifications so bindings read the three invoice layout properties again;
    /// the values are computed on MainWindow.
    /// </summary>
    internal static void RefreshAutoDataPreviewInvoiceLayoutMetrics(this MainWindow mainWindow)
    {
        mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewInvoiceRowHeight));
        mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewInvoiceHeaderHeight));
        mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewInvoiceBodyRowHeight));
    }

    internal static void CardItemsControl_SizeChanged(this MainWindow mainWindow, object sender, SizeChangedEventArgs e)
    {
        // Height-only changes and width changes under one DIP are ignored, and so is any change
        // while a refresh is already queued.
        if (mainWindow.cardViewportRefreshPending || Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 1)
        {
            return;
        }

        // The flag merges a burst of size changes into one callback at Loaded priority. It is
        // cleared inside the callback, so a later resize can queue another refresh.
        mainWindow.cardViewportRefreshPending = true;
        mainWindow.Dispatcher.BeginInvoke(new Action(() =>
        {
            mainWindow.cardViewportRefreshPending = false;
            ShellPresentationController.RefreshLayoutMetrics(mainWindow);
            ServiceNavigationController.ScheduleServicePageViewportRefresh(mainWindow);
        }), DispatcherPriority.Loaded);
    }

    internal static void Window_PreviewTouchDown(this MainWindow mainWindow, object sender, TouchEventArgs e)
    {
        AuthenticatedWorkspaceController.RecordUserActivity(mainWindow);
        // This timestamp feeds the 12-second window in IsTouchKeyboardAvoidanceActive, so a focus
        // change after mouse or keyboard input alone does not lift the content.
        mainWindow.lastTouchInputUtc = DateTime.UtcNow;
    }

    internal static void Window_GotKeyboardFocus(this MainWindow mainWindow, object? sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus can land on an element inside a text box's template, so the ancestor search finds
        // the TextBoxBase that owns it.
        var textBox = e.NewFocus as TextBoxBase
            ?? (e.NewFocus is DependencyObject focused ? DependencyObjectAncestor.Find<TextBoxBase>(focused) : null);
        if (textBox is null || IsReadOnlyTextBox(textBox))
        {
            ResetKeyboardAvoidance(mainWindow);
            return;
        }

        mainWindow.keyboardAvoidanceTarget = textBox;
        mainWindow.keyboardAvoidanceAttempts = 0;
        // The first adjustment happens now; restarting the timer lets retries follow while layout
        // settles and the keyboard appears.
        EnsureFocusedTextBoxVisibleAboveTouchKeyboard(mainWindow);
        mainWindow.keyboardAvoidanceTimer.Stop();
        mainWindow.keyboardAvoidanceTimer.Start();
    }

    internal static void Window_LostKeyboardFocus(this MainWindow mainWindow, object? sender, KeyboardFocusChangedEventArgs e)
    {
        // Deferred to Background priority so Keyboard.FocusedElement already holds the new focus.
        // Moving between text boxes then keeps the lift instead of resetting it.
        mainWindow.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (Keyboard.FocusedElement is not DependencyObject focused ||
                (focused is not TextBoxBase && DependencyObjectAncestor.Find<TextBoxBase>(focused) is null))
            {
                ResetKeyboardAvoidance(mainWindow);
            }
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Only a plain TextBox counts as read-only here; other TextBoxBase types such as RichTextBox
    /// are treated as editable even when IsReadOnly is set.
    /// </summary>
    internal static bool IsReadOnlyTextBox(TextBoxBase textBox) =>
        textBox is TextBox && textBox.IsReadOnly;

    internal static void RetryKeyboardAvoidance(this MainWindow mainWindow)
    {
        mainWindow.keyboardAvoidanceAttempts++;
        EnsureFocusedTextBoxVisibleAboveTouchKeyboard(mainWindow);
        if (mainWindow.keyboardAvoidanceAttempts >= 14)
        {
            mainWindow.keyboardAvoidanceTimer.Stop();
        }
    }

    internal static void EnsureFocusedTextBoxVisibleAboveTouchKeyboard(this MainWindow mainWindow)
    {
        // If any of these conditions fails, the lift is dropped instead of being kept for a stale
        // target.
        if (mainWindow.keyboardAvoidanceTarget is not { } textBox || !textBox.IsVisible || !IsTouchKeyboardAvoidanceActive(mainWindow))
        {
            ResetKeyboardAvoidance(mainWindow);
            return;
        }

        try
        {
            // The extra 36 DIP asks the enclosing scroll viewer to show some space below the box
            // as well.
            textBox.BringIntoView(new Rect(0, 0, Math.Max(1, textBox.ActualWidth), textBox.ActualHeight + 36));
            var textBounds = textBox.TransformToAncestor(mainWindow).TransformBounds(new Rect(new Point(0, 0), textBox.RenderSize));
            var keyboardReserve = GetTouchKeyboardReserve(mainWindow);
            if (keyboardReserve <= 0)
            {
                ResetKeyboardAvoidance(mainWindow);
                return;
            }

            // Example: ActualHeight 1000 with a reserve of 480 gives max(450, 1000-480-28) = 492.
            // The usable bottom never moves above 45% of the window height.
            var visibleBottom = Math.Max(mainWindow.ActualHeight * 0.45, mainWindow.ActualHeight - keyboardReserve - 28);
            var topMargin = 10.0;
            // Corrections start from the current offset, so each retry adds to the earlier ones.
            var nextOffset = mainWindow.keyboardAvoidanceTransform.Y;

            if (textBounds.Bottom > visibleBottom)
            {
                // Example: a text bottom of 600 against a visible bottom of 492 moves the offset
                // 108 DIP further up.
                nextOffset -= textBounds.Bottom - visibleBottom;
            }
            else if (textBounds.Top < topMargin)
            {
                nextOffset += topMargin - textBounds.Top;
            }

            // The lift is at most 45% of the height and never less than 180 DIP. For example, a
            // height of 1000 allows -450 and a height of 300 allows -180. The clamp to 0 means the
            // content only ever moves up.
            var maximumLift = -Math.Max(180, mainWindow.ActualHeight * 0.45);
            nextOffset = Math.Clamp(nextOffset, maximumLift, 0);
            // Changes under half a DIP are skipped, so retries do not keep setting the transform.
            if (Math.Abs(nextOffset - mainWindow.keyboardAvoidanceTransform.Y) > 0.5)
            {
                mainWindow.keyboardAvoidanceTransform.Y = nextOffset;
            }
        }
        catch
        {
            // Errors such as TransformToAncestor failing when the box is not under the window end
            // in a reset instead of propagating.
            ResetKeyboardAvoidance(mainWindow);
        }
    }

    internal static bool IsTouchKeyboardAvoidanceActive(this MainWindow mainWindow) =>
        (DateTime.UtcNow - mainWindow.lastTouchInputUtc).TotalSeconds <= 12 && IsLikelyTabletOrTouchKeyboardDevice();

    internal static bool IsLikelyTabletOrTouchKeyboardDevice()
    {
        try
        {
            // Errors while listing tablet devices are swallowed, and the check falls back to the
            // machine name.
            if (System.Windows.Input.Tablet.TabletDevices.Count > 0)
            {
                return true;
            }
        }
        catch
        {
        }

        return Environment.MachineName.Contains("SURFACE", StringComparison.OrdinalIgnoreCase);
    }

    internal static double GetTouchKeyboardReserve(this MainWindow mainWindow)
    {
        var overlapBottom = GetWindowWorkAreaBottomOverlap(mainWindow);
        // If the window reaches more than 80 DIP below the work area, that overlap plus 24 is
        // used, capped at 55% of the height. Otherwise the reserve is estimated as 48% of the
        // height, clamped to 340..540; for example, a height of 900 gives 432.
        if (overlapBottom > 80)
        {
            return Math.Min(mainWindow.ActualHeight * 0.55, overlapBottom + 24);
        }

        return Math.Clamp(mainWindow.ActualHeight * 0.48, 340, 540);
    }

    internal static double GetWindowWorkAreaBottomOverlap(this MainWindow mainWindow)
    {
        try
        {
            var presentationSource = PresentationSource.FromVisual(mainWindow);
            var devicePerDip = presentationSource?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
            var dipPerDevice = presentationSource?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            // The window bottom is computed in device pixels: the screen position of the top plus
            // the DIP height scaled by M22. The work area bottom is scaled the same way, and the
            // positive difference is converted back to DIPs.
            var windowBottom = mainWindow.PointToScreen(new Point(0, 0)).Y + (mainWindow.ActualHeight * devicePerDip.M22);
            var workAreaBottom = SystemParameters.WorkArea.Bottom * devicePerDip.M22;
            return Math.Max(0, windowBottom - workAreaBottom) * dipPerDevice.M22;
        }
        catch
        {
            // PointToScreen throws when the window is not connected to a presentation source,
            // which is treated as no overlap.
            return 0;
        }
    }

    internal static void ResetKeyboardAvoidance(this MainWindow mainWindow)
    {
        mainWindow.keyboardAvoidanceTimer.Stop();
        mainWindow.keyboardAvoidanceTarget = null;
        mainWindow.keyboardAvoidanceAttempts = 0;
        // The transform is set only when it is not already about zero.
        if (Math.Abs(mainWindow.keyboardAvoidanceTransform.Y) > 0.5)
        {
            mainWindow.keyboardAvoidanceTransform.Y = 0;
        }
    }
}
