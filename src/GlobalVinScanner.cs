/*
 * Recognizes a vehicle VIN typed by a keyboard-wedge scanner anywhere in the main window and turns
 * it into a vehicle search. GlobalVinScannerInput is a pure accumulator: it gets one key event at
 * a time and returns whether to swallow the key and whether a full 17-character VIN is complete.
 * GlobalVinScannerController adds extension methods to MainWindow. It decides when listening is
 * allowed and maps WPF keys to characters. It also snapshots the focused text box when a sequence
 * starts and restores it once a VIN completes, because the first 16 characters were not swallowed.
 * Finished VINs are parked in the window's pending field and dispatched at once, or later by a
 * background timer while another search or overlay blocks dispatch.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace MelreVo;

/// <summary>
/// Recognizes a rapid, uninterrupted VIN payload arriving as keyboard input outside text boxes.
/// The accumulator holds no timers or UI state; the application controller owns the side effects.
/// </summary>
public sealed class GlobalVinScannerInput
{
    /// <summary>
    /// Maximum gap between adjacent scanner characters.
    /// </summary>
    public static readonly TimeSpan MaximumInterKeyGap = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Maximum elapsed time from the first to final character of a complete VIN.
    /// </summary>
    public static readonly TimeSpan MaximumVinDuration = TimeSpan.FromSeconds(2);
    /// <summary>
    /// After a VIN completes, one Enter or Tab arriving within this window is swallowed. This keeps
    /// the scanner's trailing terminator from reaching the focused control; a later terminator
    /// behaves normally.
    /// </summary>
    private static readonly TimeSpan TerminatorSuppressionWindow =
        TimeSpan.FromMilliseconds(350);
    private readonly StringBuilder buffer = new(17);
    private DateTimeOffset firstCharacterAt;
    private DateTimeOffset lastCharacterAt;
    /// <summary>
    /// Left at default, no real timestamp is at or before it, so no terminator is suppressed until
    /// a VIN has completed.
    /// </summary>
    private DateTimeOffset suppressTerminatorUntil;
    /// <summary>
    /// Gets the number of uncertain payload characters currently withheld from the focused control.
    /// </summary>
    public int BufferedLength => buffer.Length;
    /// <summary>
    /// Processes one keyboard event from the dedicated VIN scanner interface.
    /// </summary>
    /// <param name="character">Mapped VIN character, or null for non-scanner keys.</param>
    /// <param name="isTerminator">Whether this key is the scanner's enter or tab terminator.</param>
    /// <param name="hasDisallowedModifier">Whether Control, Alt, or Windows was held.</param>
    /// <param name="occurredAt">Event timestamp supplied by the input source.</param>
    public VinScannerInputResult Process(
        char? character,
        bool isTerminator,
        bool hasDisallowedModifier,
        DateTimeOffset occurredAt)
    {
        // A Control, Alt or Windows chord means a human shortcut, so the partial payload is
        // dropped and the key passes through.
        if (hasDisallowedModifier)
        {
            Reset();
            return new(null, false);
        }
        if (isTerminator)
        {
            // One-shot suppression. For a VIN completed at time t, an Enter at t+50ms is consumed
            // and clears the window, so a second Enter passes to the UI.
            if (occurredAt <= suppressTerminatorUntil)
            {
                suppressTerminatorUntil = default;
                return new("", true);
            }
            // A terminator outside the window, including one in the middle of a sequence, discards
            // the partial buffer and is left for the UI.
            Reset();
            return new(null, false);
        }
        if (character is null)
        {
            Reset();
            return new(null, false);
        }
        // Uppercasing first lets lowercase scanner output match, while I, O and Q still fail
        // IsVinCharacter and reset.
        var value = char.ToUpperInvariant(character.Value);
        if (!IsVinCharacter(value))
        {
            Reset();
            return new(null, false);
        }
        // A new sequence starts on an empty buffer, after a gap over 100ms, or once 2 seconds have
        // passed since the first character. For example, a character 150ms after the previous one
        // becomes the first character of a fresh buffer.
        var restartSequence = buffer.Length == 0
                              || occurredAt - lastCharacterAt > MaximumInterKeyGap
                              || occurredAt - firstCharacterAt > MaximumVinDuration;
        if (restartSequence)
        {
            buffer.Clear();
            firstCharacterAt = occurredAt;
        }
        buffer.Append(value);
        lastCharacterAt = occurredAt;
        if (buffer.Length < 17)
        {
            // Characters before the 17th are not consumed, so they still reach the focused
            // control. SequenceStarted tells the controller to snapshot that control.
            return new("", false, restartSequence);
        }
        if (buffer.Length > 17)
        {
            Reset();
            return new(null, false);
        }
        var vin = buffer.ToString();
        Reset();
        // This is set after Reset because Reset leaves the suppression deadline untouched.
        suppressTerminatorUntil = occurredAt + TerminatorSuppressionWindow;
        return new(vin, true);
    }
    /// <summary>
    /// Clears any partially collected payload without side effects.
    /// </summary>
    public void Reset()
    {
        // The terminator deadline is kept here, so a suppression set by the last VIN survives a
        // later reset.
        buffer.Clear();
        firstCharacterAt = default;
        lastCharacterAt = default;
    }
    /// <summary>
    /// Determines whether a character may appear in a canonical VIN.
    /// </summary>
    public static bool IsVinCharacter(char value) =>
        value is >= '0' and <= '9'
            or >= 'A' and <= 'H'
            or >= 'J' and <= 'N'
            or >= 'P' and <= 'P'
            or >= 'R' and <= 'Z';
}

/// <summary>
/// Result of processing one candidate global scanner key event.
/// </summary>
/// <param name="Vin">Completed VIN, or null while waiting.</param>
/// <param name="ConsumeKey">Whether the event belonged to scanner input and should not reach the UI.</param>
public readonly record struct VinScannerInputResult(
    string? Vin,
    bool ConsumeKey,
    bool SequenceStarted = false)
{
    /// <summary>
    /// Whether the event completed a scanned VIN.
    /// </summary>
    public bool HasVin => !string.IsNullOrWhiteSpace(Vin);
}

/// <summary>
/// This class connects the accumulator to MainWindow state: the pending VIN, the dispatch timer,
/// the search-in-progress flag and the text box snapshot.
/// </summary>
internal static class GlobalVinScannerController
{
    /// <summary>
    /// This is the retry period for a VIN that is waiting for CanDispatch to become true.
    /// </summary>
    private static readonly TimeSpan DeferredDispatchInterval = TimeSpan.FromMilliseconds(250);

    internal static bool TryHandleGlobalVinScannerKey(
        this MainWindow window,
        KeyEventArgs e)
    {
        // Resetting while not listening stops stale characters from joining input typed after
        // listening resumes.
        if (!CanListen(window))
        {
            window.globalVinScannerInput.Reset();
            return false;
        }
        // Keys pressed with Alt arrive as Key.System, and the real key is in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Shift alone carries no character; a scanner presses it before uppercase letters, so it
        // passes through without breaking the sequence.
        if (key is Key.LeftShift or Key.RightShift)
        {
            return false;
        }
        var isTerminator = key is Key.Enter or Key.Tab;
        // Only letters and digits map; any other key gives null, which resets the accumulator.
        char? character = TryMapCharacter(key, out var mapped) ? mapped : null;
        var modifiers = Keyboard.Modifiers
                        & (ModifierKeys.Control
                           | ModifierKeys.Alt
                           | ModifierKeys.Windows);
        var result = window.globalVinScannerInput.Process(
            character,
            isTerminator,
            modifiers != ModifierKeys.None,
            DateTimeOffset.UtcNow);
        // The snapshot is taken at the sequence's first key, so the text box can later be put back
        // to its state before the scan.
        if (!result.HasVin && result.SequenceStarted)
        {
            CaptureFocusedTextBox(window);
        }
        else if (!result.HasVin
                 && window.globalVinScannerInput.BufferedLength == 0
                 && !result.ConsumeKey)
        {
            // An ordinary key with nothing buffered means no scan is under way, so an old snapshot
            // is discarded.
            ClearFocusedTextBoxSnapshot(window);
        }
        if (!result.ConsumeKey)
        {
            return false;
        }
        e.Handled = true;
        if (!result.HasVin)
        {
            return true;
        }
        // The text box is restored before the VIN is queued, so the scanned characters do not stay
        // in the field the operator was editing.
        RestoreFocusedTextBoxAfterScan(window, result.Vin!);
        window.pendingGlobalScannedVin = result.Vin!;
        // The footer message depends on whether the search can start now or must wait for the
        // deferred timer.
        window.FooterRight = CanDispatch(window)
            ? "VIN " + result.Vin + " scanned. Opening vehicle search…"
            : "VIN " + result.Vin + " scanned. Vehicle search will open after the current action.";
        TryDispatchPendingVin(window);
        return true;
    }

    private static bool CanListen(MainWindow window)
    {
        // Global VIN capture is off while the configured barcode scanner is enabled or a scanner
        // test device is attached.
        if (BarcodeScannerPolicy.Normalize(window.settings.BarcodeScanner).Enabled
            || window.barcodeScannerTestDevice is not null)
        {
            return false;
        }
        if (window.api?.IsAuthenticated != true
            || window.showSplash
            || window.currentScreen is "login" or "splash")
        {
            return false;
        }
        // Keys in a password box are never inspected or swallowed.
        if (Keyboard.FocusedElement is PasswordBox)
        {
            return false;
        }
        return !window.showStaffSwitchOverlay
               && !window.showSettingsPinOverlay
               && !window.showFirstSetupTechOverlay
               && !window.showLoginBlockOverlay;
    }

    /// <summary>
    /// Checking globalVinSearchInProgress allows only one scanned-VIN search at a time; later VINs
    /// wait in the pending field.
    /// </summary>
    private static bool CanDispatch(MainWindow window) =>
        window.api?.IsAuthenticated == true
        && !window.showSplash
        && !window.globalVinSearchInProgress
        && !window.IsModalOverlayActive();
    private static void TryDispatchPendingVin(MainWindow window)
    {
        if (string.IsNullOrWhiteSpace(window.pendingGlobalScannedVin))
        {
            window.globalVinScannerDispatchTimer?.Stop();
            return;
        }
        if (!CanDispatch(window))
        {
            EnsureDeferredDispatchTimer(window).Start();
            return;
        }
        var vin = window.pendingGlobalScannedVin;
        // The pending field is cleared before the search starts, so a VIN scanned during the
        // search is queued separately.
        window.pendingGlobalScannedVin = "";
        window.globalVinScannerDispatchTimer?.Stop();
        // The task is not awaited; DispatchVinSearchAsync catches its own failures and reports
        // them in the footer.
        _ = DispatchVinSearchAsync(window, vin);
    }

    private static DispatcherTimer EnsureDeferredDispatchTimer(MainWindow window)
    {
        if (window.globalVinScannerDispatchTimer is not null)
        {
            return window.globalVinScannerDispatchTimer;
        }
        var timer = new DispatcherTimer(
            DispatcherPriority.Background,
            window.Dispatcher)
        {
            Interval = DeferredDispatchInterval
        };
        // The timer keeps ticking until TryDispatchPendingVin finds nothing pending or dispatches,
        // and it stops once the window's lifetime is cancelled.
        timer.Tick += (_, _) =>
        {
            if (window.lifetime.IsCancellationRequested)
            {
                timer.Stop();
                return;
            }
            TryDispatchPendingVin(window);
        };
        window.globalVinScannerDispatchTimer = timer;
        return timer;
    }

    private static async Task DispatchVinSearchAsync(MainWindow window, string vin)
    {
        // While this flag is set, CanDispatch is false, so new scans are deferred rather than run
        // alongside this search.
        window.globalVinSearchInProgress = true;
        try
        {
            await window.TrackUiActionAsync("global-vin-scan", async () =>
            {
                window.ShowVehicleLookup("start");
                window.InputText = vin;
                window.FooterRight = "VIN " + vin + " scanned. Searching saved vehicles…";
                await window.SearchVehiclesAsync(vin);
            });
        }
        catch (OperationCanceledException)
            when (window.lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception error)
        {
            FileLogger.Error("Global VIN scanner search failed.", error);
            window.FooterRight =
                "The VIN was scanned, but vehicle search could not be completed. Retry from Find Vehicle.";
        }
        finally
        {
            window.globalVinSearchInProgress = false;
            // A VIN scanned while this search ran is dispatched now, or handed to the timer if
            // dispatch is still blocked.
            if (!string.IsNullOrWhiteSpace(window.pendingGlobalScannedVin))
            {
                TryDispatchPendingVin(window);
            }
        }
    }

    private static void CaptureFocusedTextBox(MainWindow window)
    {
        if (Keyboard.FocusedElement is not TextBox textBox)
        {
            ClearFocusedTextBoxSnapshot(window);
            return;
        }
        window.globalVinScannerFocusedTextBox = textBox;
        window.globalVinScannerOriginalText = textBox.Text;
        window.globalVinScannerOriginalSelectionStart = textBox.SelectionStart;
        window.globalVinScannerOriginalSelectionLength = textBox.SelectionLength;
    }

    private static void RestoreFocusedTextBoxAfterScan(MainWindow window, string vin)
    {
        var textBox = window.globalVinScannerFocusedTextBox;
        // If focus moved to another control, the snapshot no longer describes what the operator
        // sees, so nothing is restored.
        if (textBox is null || !ReferenceEquals(Keyboard.FocusedElement, textBox))
        {
            ClearFocusedTextBoxSnapshot(window);
            return;
        }
        // The 17th character was consumed, so only the first 16 reached the text box; those are
        // what the box must still contain.
        var buffered = vin[..^1];
        // If the box no longer contains those 16 characters, it was changed some other way and is
        // left as it is.
        if (!textBox.Text.Contains(buffered, StringComparison.OrdinalIgnoreCase))
        {
            ClearFocusedTextBoxSnapshot(window);
            return;
        }
        textBox.Text = window.globalVinScannerOriginalText;
        // Start is clamped to the restored text, and length to what remains after start, so Select
        // always gets a valid range.
        var start = Math.Clamp(
            window.globalVinScannerOriginalSelectionStart,
            0,
            textBox.Text.Length);
        var length = Math.Clamp(
            window.globalVinScannerOriginalSelectionLength,
            0,
            textBox.Text.Length - start);
        textBox.Select(start, length);
        ClearFocusedTextBoxSnapshot(window);
    }

    private static void ClearFocusedTextBoxSnapshot(MainWindow window)
    {
        window.globalVinScannerFocusedTextBox = null;
        window.globalVinScannerOriginalText = "";
        window.globalVinScannerOriginalSelectionStart = 0;
        window.globalVinScannerOriginalSelectionLength = 0;
    }

    private static bool TryMapCharacter(Key key, out char value)
    {
        if (key is >= Key.A and <= Key.Z)
        {
            // Key.A through Key.Z are consecutive, so the offset gives the letter; for example,
            // Key.C minus Key.A is 2, which gives 'C'.
            value = (char)('A' + (key - Key.A));
            return true;
        }
        if (key is >= Key.D0 and <= Key.D9)
        {
            value = (char)('0' + (key - Key.D0));
            return true;
        }
        if (key is >= Key.NumPad0 and <= Key.NumPad9)
        {
            value = (char)('0' + (key - Key.NumPad0));
            return true;
        }
        value = default;
        return false;
    }
}
