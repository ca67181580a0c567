/*
 * Connects the background barcode-scanner listener to the main window. It builds the scanner
 * settings screens, runs the select-and-test flow that saves a scanner, and routes finished,
 * rejected and starting scans from the listener. Valid VINs from the configured scanner are queued
 * for the vehicle-search workflow, and invalid values are queued for an overlay. Both queues wait
 * while a modal overlay is open and use generation counters so that a newer scan or a close
 * cancels an older wait. Around each scan, the text box that had focus is pinned and later
 * restored so that scanner keystrokes do not stay in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelreVo;

internal static class BarcodeScannerController
{
    /// <summary>
    /// Builds the description, badge and colour for the scanner summary in Settings. There are four
    /// cases. When scanning is disabled, the result is DETECTED in blue if any supported device is
    /// attached and OFF in slate if none is. When scanning is enabled, the result is CONNECTED in
    /// green if the saved path is present and DISCONNECTED in orange if it is not. For example,
    /// when disabled with two supported devices attached, the text reads "Detected 2 supported
    /// scanner(s)" with a DETECTED badge.
    /// </summary>
    internal static (string description, string meta, Brush tone) SettingsCard(MainWindow window)
    {
        var configured = BarcodeScannerPolicy.Normalize(window.settings.BarcodeScanner);
        var devices = BarcodeScannerRawInput.EnumerateKeyboards();
        var supportedCount = devices.Count(device => device.IsSupported);
        if (!configured.Enabled)
        {
            return ((supportedCount > 0
                ? $"Detected {supportedCount} supported scanner(s). Choose Zebra or NETUM, then select and test one."
                : "Configure a Zebra VIN Scanner or NETUM Barcode Scanner for VIN and vehicle QR capture."),
                supportedCount > 0 ? "DETECTED" : "OFF",
                supportedCount > 0 ? window.blue : window.slate);
        }

        // Only the exact saved device path counts here, compared without regard to case. A scanner
        // that reappears under a different path is reported as disconnected.
        var connected = devices.Any(device => string.Equals(device.DevicePath, configured.DevicePath, StringComparison.OrdinalIgnoreCase));
        var configuredScanner = BarcodeScannerPolicy.FamilyDisplayName(configured.ScannerFamily);
        return (connected
            ? $"{configuredScanner} is verified for this workstation. VIN barcodes and vehicle QR codes use the existing vehicle-search workflow."
            : $"The configured {configuredScanner} is disconnected. Its saved selection is preserved.",
            connected ? "CONNECTED" : "DISCONNECTED",
            connected ? window.green : window.orange);
    }

    /// <summary>
    /// Starts the listener at startup only when a scanner is enabled in settings. A failure is
    /// logged and shown in the footer instead of being thrown, so the rest of the window keeps
    /// working.
    /// </summary>
    internal static void InitializeConfiguredScanner(MainWindow window)
    {
        var configured = BarcodeScannerPolicy.Normalize(window.settings.BarcodeScanner);
        if (!configured.Enabled)
        {
            return;
        }

        try
        {
            EnsureListener(window);
            // EnsureListener has just created the listener if it was missing, so the
            // null-forgiving access holds unless the constructor threw, and that case lands in the
            // catch.
            window.barcodeScannerInput!.CaptureDevicePath = configured.DevicePath;
            // Outside a test, the same-hardware allowance stays off, so the listener follows only
            // the saved path.
            window.barcodeScannerInput.AllowSameHardwareIdentityDuringTest = false;
            FileLogger.Info($"Barcode scanner background listener enabled. Vendor={configured.VendorId}; Product={configured.ProductId}");
        }
        catch (Exception exception)
        {
            FileLogger.Warning("Barcode scanner listener could not start; PitPro remains usable. " + exception.Message);
            window.FooterRight = "The configured barcode scanner is unavailable. Review Barcode Scanner in Settings.";
        }
    }

    /// <summary>
    /// Rebuilds the top scanner page with one card for each brand, then a Back card. Devices are
    /// enumerated again on every call, so each visit shows the current attach state.
    /// </summary>
    internal static void ShowSettings(MainWindow window)
    {
        window.currentScreen = "settings-barcode-scanner";
        window.HeaderEyebrow = "PitPro POS";
        window.HeaderTitle = "Barcode Scanner";
        window.ScreenTitle = "Barcode scanner";
        window.ScreenSubtitle = "Choose the scanner brand for this workstation. The Zebra and NETUM workflows use the same exact-device VIN and vehicle QR validation.";
        window.showInput = false;
        window.showInvoice = false;
        window.CardColumns = 2;
        window.Cards.Clear();

        var configured = BarcodeScannerPolicy.Normalize(window.settings.BarcodeScanner);
        var devices = BarcodeScannerRawInput.EnumerateKeyboards();
        window.Cards.Add(ScannerFamilyCard(window, configured, devices, "zebra"));
        window.Cards.Add(ScannerFamilyCard(window, configured, devices, "netum"));

        window.Cards.Add(ProductPageController.MenuCard(window, "barcode-back", "Back to Settings",
            "Return without changing the selected scanner.", "BACK", window.slate, "\uE72B"));
        ShellPresentationController.RefreshShell(window, preserveScroll: true);
    }

    /// <summary>
    /// Picks the state of one brand card with this precedence: configured brand first (connected or
    /// disconnected), then the count of detected devices of that brand, then SET UP. For example,
    /// if NETUM is saved but unplugged and one Zebra is attached, the Zebra card shows DETECTED in
    /// blue and the NETUM card shows DISCONNECTED in orange.
    /// </summary>
    private static ActionCard ScannerFamilyCard(MainWindow window, BarcodeScannerSettings configured,
        IReadOnlyList<BarcodeScannerDeviceInfo> devices, string scannerFamily)
    {
        // Brand codes are compared exactly (ordinal), while device paths elsewhere are compared
        // ignoring case.
        var familyDevices = devices.Where(device => string.Equals(device.ScannerFamily, scannerFamily, StringComparison.Ordinal)).ToArray();
        var configuredFamily = configured.Enabled && string.Equals(configured.ScannerFamily, scannerFamily, StringComparison.Ordinal);
        var connectedConfigured = configuredFamily && familyDevices.Any(device =>
            string.Equals(device.DevicePath, configured.DevicePath, StringComparison.OrdinalIgnoreCase));
        var familyName = BarcodeScannerPolicy.FamilyDisplayName(scannerFamily);
        var subtitle = configuredFamily
            ? connectedConfigured
                ? "Configured and connected. Open to test, change, or disable this scanner."
                : "Configured on this workstation but currently disconnected. The saved selection is preserved."
            : familyDevices.Length > 0
                ? $"Detected {familyDevices.Length} compatible HID device(s). Open to select and verify one with a real VIN scan."
                : "Not connected. Open after attaching the USB receiver to rescan and configure it.";
        return new ActionCard
        {
            Id = scannerFamily == "zebra" ? "barcode-brand-zebra" : "barcode-brand-netum",
            Title = familyName,
            Subtitle = subtitle,
            Meta = configuredFamily ? connectedConfigured ? "CONNECTED" : "DISCONNECTED" : familyDevices.Length > 0 ? "DETECTED" : "SET UP",
            Accent = configuredFamily ? connectedConfigured ? window.green : window.orange : familyDevices.Length > 0 ? window.blue : window.slate,
            Icon = "\uE8B7"
        };
    }

    /// <summary>
    /// Shows one brand's page: a status card, one card per detected device, a rescan card, and,
    /// when they apply, test and disable cards. An unrecognised brand falls back to the top scanner
    /// page.
    /// </summary>
    internal static void ShowBrandSettings(MainWindow window, string scannerFamily)
    {
        scannerFamily = BarcodeScannerPolicy.NormalizeScannerFamily(scannerFamily);
        if (scannerFamily.Length == 0)
        {
            ShowSettings(window);
            return;
        }

        // Remembered so that CancelTest can return to this same brand page.
        window.barcodeScannerSettingsFamily = scannerFamily;
        window.currentScreen = "settings-barcode-scanner-brand";
        window.HeaderEyebrow = "Barcode Scanner";
        window.HeaderTitle = BarcodeScannerPolicy.FamilyDisplayName(scannerFamily);
        window.ScreenTitle = BarcodeScannerPolicy.FamilyDisplayName(scannerFamily);
        window.ScreenSubtitle = "Select a detected scanner, then scan one VIN barcode or vehicle QR code to verify the exact physical HID device.";
        window.showInput = false;
        window.showInvoice = false;
        window.CardColumns = 2;
        window.Cards.Clear();

        var configured = BarcodeScannerPolicy.Normalize(window.settings.BarcodeScanner);
        var devices = BarcodeScannerRawInput.EnumerateKeyboards();
        var familyDevices = devices.Where(device => string.Equals(device.ScannerFamily, scannerFamily, StringComparison.Ordinal)).ToArray();
        var configuredFamily = configured.Enabled && string.Equals(configured.ScannerFamily, scannerFamily, StringComparison.Ordinal);
        var familyConnected = configuredFamily && familyDevices.Any(device =>
            string.Equals(device.DevicePath, configured.DevicePath, StringComparison.OrdinalIgnoreCase));
        window.Cards.Add(ProductPageController.InfoCard(window,
            "barcode-status",
            configuredFamily ? "Configured Scanner" : "Scanner Not Configured",
            configuredFamily
                ? familyConnected
                    ? configured.DisplayName
                    : "The saved scanner is currently disconnected. Existing configuration was preserved."
                : "Background VIN capture is off for this scanner brand. Selection requires a successful VIN test.",
            configuredFamily ? familyConnected ? "CONNECTED" : "DISCONNECTED" : "OFF",
            configuredFamily ? familyConnected ? window.green : window.orange : window.slate,
            "\uE946"));

        // Each device card carries its device info as Payload, so choosing it has the device to
        // pass to BeginTest. The device matching the saved path is marked CURRENT.
        foreach (var device in familyDevices)
        {
            var current = configuredFamily && string.Equals(device.DevicePath, configured.DevicePath, StringComparison.OrdinalIgnoreCase);
            window.Cards.Add(new ActionCard
            {
                Id = "barcode-device",
                Title = device.DisplayName,
                Subtitle = $"Detected as a supported {BarcodeScannerPolicy.FamilyDisplayName(scannerFamily)} HID device. Choose Select & Test before background capture is enabled.",
                Meta = current ? "CURRENT" : "SELECT & TEST",
                Accent = current ? window.green : window.blue,
                Icon = "\uE8B7",
                Payload = device
            });
        }

        // Shown only when no device of this brand is attached, so the page still explains what to
        // do.
        if (familyDevices.Length == 0)
        {
            window.Cards.Add(ProductPageController.InfoCard(window,
                "barcode-none",
                $"No {BarcodeScannerPolicy.FamilyDisplayName(scannerFamily)} Detected",
                "Connect the scanner or wireless receiver in USB HID keyboard mode, then choose Rescan. Ordinary keyboards are never offered as scanner candidates.",
                "CHECK CONNECTION", window.orange, "\uE946"));
        }

        window.Cards.Add(ProductPageController.MenuCard(window, "barcode-rescan-brand",
            "Rescan Devices", $"Refresh the connected {BarcodeScannerPolicy.FamilyDisplayName(scannerFamily)} device list.",
            $"{familyDevices.Length} detected", window.blue, "\uE895"));

        // First cannot fail here: familyConnected already proved that some device in devices has
        // the saved path, because familyDevices is a subset of devices.
        if (configuredFamily && familyConnected)
        {
            var currentDevice = devices.First(device => string.Equals(device.DevicePath, configured.DevicePath, StringComparison.OrdinalIgnoreCase));
            window.Cards.Add(new ActionCard
            {
                Id = "barcode-test-current",
                Title = "Test Scanner",
                Subtitle = "Scan one VIN barcode or comma-separated vehicle QR code to confirm that PitPro receives input from the configured physical scanner.",
                Meta = "START TEST",
                Accent = window.green,
                Icon = "\uE73E",
                Payload = currentDevice
            });
        }
        // Disable is offered whenever this brand is configured, even while its scanner is
        // disconnected.
        if (configuredFamily)
        {
            window.Cards.Add(ProductPageController.MenuCard(window, "barcode-disable", "Disable Background Scanning",
                "Keep every other workstation setting and stop reacting to this scanner while PitPro is minimized.",
                "DISABLE", window.red, "\uE711"));
        }
        window.Cards.Add(ProductPageController.MenuCard(window, "barcode-brand-back", "Barcode Scanner",
            "Return to the Zebra and NETUM scanner choices.", "BACK", window.slate, "\uE72B"));
        ShellPresentationController.RefreshShell(window, preserveScroll: true);
    }

    /// <summary>
    /// Starts listening to the chosen device and shows the waiting screen. Nothing is saved here;
    /// saving happens only when HandleCompletedScan receives a valid VIN from this device. The test
    /// device is set before the capture path so that scan callbacks can recognise it. If the
    /// listener cannot start, the top scanner page is shown with the error in the footer.
    /// </summary>
    internal static void BeginTest(MainWindow window, BarcodeScannerDeviceInfo device)
    {
        try
        {
            EnsureListener(window);
            window.barcodeScannerTestDevice = device;
            window.barcodeScannerInput!.CaptureDevicePath = device.DevicePath;
            // Temporarily allow a second same-hardware HID collection so the operator can identify the
            // real barcode reader. The device must then submit a valid 17-character VIN before saving.
            window.barcodeScannerInput.AllowSameHardwareIdentityDuringTest = true;
            window.currentScreen = "settings-barcode-scanner-test";
            window.HeaderTitle = "Test VIN Scanner";
            window.ScreenTitle = "Scan one vehicle VIN";
            window.ScreenSubtitle = "Use a VIN barcode or comma-separated vehicle QR code. PitPro will extract one valid VIN after Enter, Tab, or a short scanner pause.";
            window.showInput = false;
            window.showInvoice = false;
            window.CardColumns = 1;
            window.Cards.Clear();
            window.Cards.Add(ProductPageController.InfoCard(window,
                "barcode-test-waiting",
                "Waiting for " + BarcodeScannerPolicy.FamilyDisplayName(device.ScannerFamily),
                device.DisplayName,
                "SCAN VIN NOW",
                window.blue,
                "\uE946"));
            window.Cards.Add(ProductPageController.MenuCard(window, "barcode-test-cancel", "Cancel Scanner Test",
                "Nothing will be saved and background scanning will remain unchanged.",
                "CANCEL", window.slate, "\uE711"));
            window.FooterRight = $"Waiting for a VIN barcode or vehicle QR code from the selected {BarcodeScannerPolicy.FamilyDisplayName(device.ScannerFamily)}.";
            ShellPresentationController.RefreshShell(window, preserveScroll: true);
        }
        catch (Exception exception)
        {
            FileLogger.Warning("Barcode scanner test could not start. " + exception.Message);
            window.FooterRight = "Could not listen to that scanner: " + exception.Message;
            ShowSettings(window);
        }
    }

    /// <summary>
    /// Ends a test without saving. The listener goes back to the saved path, or to an empty path
    /// when scanning is disabled. The listener may never have been created, which is why it is
    /// null-checked.
    /// </summary>
    internal static void CancelTest(MainWindow window)
    {
        RestoreFocusedTextBox(window);
        window.barcodeScannerTestDevice = null;
        var configured = BarcodeScannerPolicy.Normalize(window.settings.BarcodeScanner);
        if (window.barcodeScannerInput is not null)
        {
            window.barcodeScannerInput.AllowSameHardwareIdentityDuringTest = false;
            window.barcodeScannerInput.CaptureDevicePath = configured.Enabled ? configured.DevicePath : "";
        }
        ShowBrandSettings(window, window.barcodeScannerSettingsFamily);
    }

    /// <summary>
    /// Clears the saved scanner, persists the change, and stops the listener from following any
    /// device.
    /// </summary>
    internal static void Disable(MainWindow window)
    {
        RestoreFocusedTextBox(window);
        window.barcodeScannerTestDevice = null;
        // The brand is read before settings are overwritten so that the brand page shown
        // afterwards is still the one the operator was on.
        var scannerFamily = BarcodeScannerPolicy.Normalize(window.settings.BarcodeScanner).ScannerFamily;
        window.settings = window.settings with { BarcodeScanner = new BarcodeScannerSettings(false, "", "", "", "", "") };
        AppSettingsLoader.Save(window.settings);
        if (window.barcodeScannerInput is not null)
        {
            window.barcodeScannerInput.AllowSameHardwareIdentityDuringTest = false;
            window.barcodeScannerInput.CaptureDevicePath = "";
        }
        window.FooterRight = "Background VIN scanning is disabled on this workstation.";
        ShowBrandSettings(window, scannerFamily);
    }

    /// <summary>
    /// Restores any pinned text box before disposing, and clears the field so that a later
    /// EnsureListener creates a fresh listener.
    /// </summary>
    internal static void Dispose(MainWindow window)
    {
        RestoreFocusedTextBox(window);
        window.barcodeScannerInput?.Dispose();
        window.barcodeScannerInput = null;
    }

    /// <summary>
    /// Drops any partly received scan and gives back the pinned text box without stopping the
    /// listener.
    /// </summary>
    internal static void ResetTransientState(MainWindow window)
    {
        RestoreFocusedTextBox(window);
        window.barcodeScannerInput?.ResetPendingInput();
    }

    /// <summary>
    /// Creates the listener once and reuses it afterwards. Completed and rejected scans are posted
    /// to the window's dispatcher at Normal priority, so their handlers run later on the UI thread.
    /// The scan-started handler is called directly inside the listener's callback.
    /// </summary>
    private static void EnsureListener(MainWindow window)
    {
        if (window.barcodeScannerInput is not null) return;
        window.barcodeScannerInput = new BarcodeScannerRawInput(window,
            (path, vin) => window.Dispatcher.BeginInvoke(new Action(() => HandleCompletedScan(window, path, vin)), DispatcherPriority.Normal),
            (path, value) => window.Dispatcher.BeginInvoke(new Action(() => HandleRejectedScan(window, path, value)), DispatcherPriority.Normal),
            path => HandleScanStarted(window, path));
    }

    /// <summary>
    /// Called for foreground key events. Alt-combination keys arrive as Key.System, so the real key
    /// is taken from SystemKey. The listener decides, using the current tick count, whether the key
    /// belongs to a scanner burst. If it does, the key is marked handled so it never reaches the
    /// focused control. The method returns false when there is no listener, when the key has no
    /// virtual-key code, or when the listener declines the key.
    /// </summary>
    internal static bool TrySuppressForegroundKey(MainWindow window, KeyEventArgs e)
    {
        var listener = window.barcodeScannerInput;
        if (listener is null) return false;
        var key = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
        if (key <= 0 || !listener.TryConsumeForegroundVirtualKey((ushort)key, Environment.TickCount64)) return false;
        // Preserve the destination field immediately for same-hardware barcode readers.
        if (!window.barcodeScannerForegroundCaptureActive) CaptureFocusedTextBox(window);
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Reacts only to the device under test or to the configured device; any other keyboard is
    /// ignored. The focused text box is pinned at the start of the scan so that it can be restored
    /// when the scan ends.
    /// </summary>
    private static void HandleScanStarted(MainWindow window, string devicePath)
    {
        var test = window.barcodeScannerTestDevice;
        if (!(test is not null && IsActiveTestDevice(test, devicePath))
            && !BarcodeScannerPolicy.DeviceMatches(window.settings.BarcodeScanner, devicePath)) return;
        if (!window.barcodeScannerForegroundCaptureActive) CaptureFocusedTextBox(window);
    }

    /// <summary>
    /// Restores the pinned text box first, whatever the source. During a test, it reports the
    /// rejected length, for example "(12 characters)". Outside a test, only the configured device
    /// raises the invalid-scan overlay.
    /// </summary>
    private static void HandleRejectedScan(MainWindow window, string devicePath, string value)
    {
        RestoreFocusedTextBox(window);
        if (window.barcodeScannerTestDevice is not null && IsActiveTestDevice(window.barcodeScannerTestDevice, devicePath))
        {
            window.FooterRight = $"Scanner responded, but the barcode was not a valid 17-character VIN ({value.Length} characters). Try another VIN.";
            ShellPresentationController.RefreshShell(window);
            return;
        }

        if (BarcodeScannerPolicy.DeviceMatches(window.settings.BarcodeScanner, devicePath)) QueueInvalidScan(window, value);
    }

    /// <summary>
    /// During a test, a valid VIN from the tested hardware saves the scanner and ends the test.
    /// Otherwise, only the configured device's VINs are passed on, after duplicate suppression.
    /// </summary>
    private static void HandleCompletedScan(MainWindow window, string devicePath, string vin)
    {
        RestoreFocusedTextBox(window);
        var test = window.barcodeScannerTestDevice;
        if (test is not null && IsActiveTestDevice(test, devicePath))
        {
            // The observed path is saved rather than the selected one. When the match came through
            // the hardware-identity fallback, the path the VIN actually arrived on becomes the
            // configured path.
            var configured = new BarcodeScannerSettings(true, devicePath, test.VendorId, test.ProductId, test.DisplayName, test.ScannerFamily);
            window.settings = window.settings with { BarcodeScanner = configured };
            AppSettingsLoader.Save(window.settings);
            window.barcodeScannerTestDevice = null;
            window.barcodeScannerInput!.AllowSameHardwareIdentityDuringTest = false;
            window.barcodeScannerInput.CaptureDevicePath = configured.DevicePath;
            window.FooterRight = BarcodeScannerPolicy.FamilyDisplayName(configured.ScannerFamily) + " verified and enabled for this workstation.";
            FileLogger.Info($"Barcode scanner verified. Vendor={configured.VendorId}; Product={configured.ProductId}");
            ShowSettings(window);
            return;
        }

        if (!BarcodeScannerPolicy.DeviceMatches(window.settings.BarcodeScanner, devicePath))
        {
            return;
        }

        // A valid scan cancels any pending or visible invalid-scan overlay.
        CloseInvalidScan(window);
        var now = Environment.TickCount64;
        // Repeated reads are suppressed when the VIN matches the last accepted one, ignoring case,
        // within 1500 ms. For example, if the last accepted scan was at tick 10000, the same VIN
        // at 11200 (1200 ms later) is dropped, but at 11600 it is accepted. Suppressed scans do
        // not move the timestamp, so the window is always measured from the last accepted scan.
        if (string.Equals(window.lastBarcodeScannerVin, vin, StringComparison.OrdinalIgnoreCase)
            && now - window.lastBarcodeScannerAt < 1500)
        {
            FileLogger.Info("Suppressed duplicate background VIN scan from configured scanner.");
            return;
        }

        window.lastBarcodeScannerVin = vin;
        window.lastBarcodeScannerAt = now;
        QueueVin(window, vin);
    }

    /// <summary>
    /// Incrementing the generation makes any ShowInvalidWhenSafeAsync that is still waiting give up
    /// instead of showing a stale value.
    /// </summary>
    internal static void CloseInvalidScan(MainWindow window)
    {
        window.invalidBarcodeScanGeneration++;
        window.pendingInvalidBarcodeScan = "";
        window.showInvalidBarcodeScanOverlay = false;
        window.invalidBarcodeScannedValue = "";
        window.OnPropertyChanged(nameof(MainWindow.InvalidBarcodeScanOverlayVisibility));
        window.OnPropertyChanged(nameof(MainWindow.InvalidBarcodeScannedValue));
    }

    /// <summary>
    /// Closes the named overlay; names it does not recognise are ignored.
    /// </summary>
    internal static void CloseOverlay(MainWindow window, string overlay)
    {
        if (string.Equals(overlay, "invalid-barcode", StringComparison.Ordinal)) CloseInvalidScan(window);
        else if (string.Equals(overlay, "vehicle-detection", StringComparison.Ordinal)) ScannedVinVehicleWorkflowController.Close(window);
    }

    /// <summary>
    /// The new generation invalidates any earlier invalid-scan wait. The window is brought forward
    /// before the wait begins, and the returned task is deliberately not awaited.
    /// </summary>
    private static void QueueInvalidScan(MainWindow window, string value)
    {
        window.pendingInvalidBarcodeScan = value;
        window.invalidBarcodeScanGeneration++;
        var generation = window.invalidBarcodeScanGeneration;
        RestoreWindow(window);
        _ = ShowInvalidWhenSafeAsync(window, value, generation);
    }

    /// <summary>
    /// Polls every 150 ms, for up to 30 s, while a modal overlay is open. For example, if a newer
    /// invalid scan arrives at 2 s, the generation changes, the loop exits, and the check after it
    /// returns without showing anything. If a modal is still open when the deadline passes, the
    /// value is dropped silently.
    /// </summary>
    private static async Task ShowInvalidWhenSafeAsync(MainWindow window, string value, int generation)
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(30);
        while (WindowEventsController.IsModalOverlayActive(window) && generation == window.invalidBarcodeScanGeneration
            && DateTimeOffset.UtcNow < deadline && !window.lifetime.IsCancellationRequested)
        {
            try { await Task.Delay(150, window.lifetime.Token); }
            catch (OperationCanceledException) { return; }
        }
        if (generation != window.invalidBarcodeScanGeneration || window.lifetime.IsCancellationRequested) return;
        if (WindowEventsController.IsModalOverlayActive(window))
        {
            window.pendingInvalidBarcodeScan = "";
            return;
        }
        window.pendingInvalidBarcodeScan = "";
        window.invalidBarcodeScannedValue = value;
        window.showInvalidBarcodeScanOverlay = true;
        window.OnPropertyChanged(nameof(MainWindow.InvalidBarcodeScannedValue));
        window.OnPropertyChanged(nameof(MainWindow.InvalidBarcodeScanOverlayVisibility));
    }

    /// <summary>
    /// A match on the exact path, ignoring case, is checked first.
    /// </summary>
    private static bool IsActiveTestDevice(BarcodeScannerDeviceInfo selected, string observedPath)
    {
        // Hardware identity is the fallback when the observed device path differs from the selected one.
        return string.Equals(selected.DevicePath, observedPath, StringComparison.OrdinalIgnoreCase)
            || BarcodeScannerPolicy.SameSupportedHardwareIdentity(selected.DevicePath, observedPath);
    }

    /// <summary>
    /// The active flag is set even when no text box has focus. This stops a box that gains focus in
    /// the middle of a scan from being pinned and then overwritten on restore.
    /// </summary>
    private static void CaptureFocusedTextBox(MainWindow window)
    {
        // The destination is pinned once for the entire scan.
        if (window.barcodeScannerForegroundCaptureActive) return;
        window.barcodeScannerForegroundCaptureActive = true;
        if (Keyboard.FocusedElement is not TextBox textBox) return;
        window.barcodeScannerFocusedTextBox = textBox;
        window.barcodeScannerOriginalText = textBox.Text;
        window.barcodeScannerOriginalSelectionStart = textBox.SelectionStart;
        window.barcodeScannerOriginalSelectionLength = textBox.SelectionLength;
    }

    /// <summary>
    /// Puts back the text and selection saved at scan start, which undoes any scanner characters
    /// that reached the box. The selection is clamped to the restored text length before Select is
    /// called. All capture fields and the active flag are then cleared for the next scan.
    /// </summary>
    private static void RestoreFocusedTextBox(MainWindow window)
    {
        if (window.barcodeScannerFocusedTextBox is { } textBox)
        {
            textBox.Text = window.barcodeScannerOriginalText;
            var start = Math.Clamp(window.barcodeScannerOriginalSelectionStart, 0, textBox.Text.Length);
            var length = Math.Clamp(window.barcodeScannerOriginalSelectionLength, 0, textBox.Text.Length - start);
            textBox.Select(start, length);
        }
        window.barcodeScannerFocusedTextBox = null;
        window.barcodeScannerOriginalText = "";
        window.barcodeScannerOriginalSelectionStart = 0;
        window.barcodeScannerOriginalSelectionLength = 0;
        window.barcodeScannerForegroundCaptureActive = false;
    }

    /// <summary>
    /// Records the VIN as pending and starts a new generation so that any earlier VIN wait lapses.
    /// The window is restored, then the vehicle search is started without awaiting it.
    /// </summary>
    private static void QueueVin(MainWindow window, string vin)
    {
        window.barcodeScannerPendingVin = vin;
        window.barcodeScannerPendingGeneration++;
        var generation = window.barcodeScannerPendingGeneration;
        RestoreWindow(window);
        _ = OpenWhenSafeAsync(window, vin, generation);
    }

    /// <summary>
    /// If nobody is signed in, the method only notes the scan in the footer and returns without
    /// waiting. Otherwise it polls every 150 ms, for up to 30 s, while a modal overlay is open, and
    /// abandons the VIN if a newer scan arrives or the window's lifetime is cancelled.
    /// </summary>
    private static async Task OpenWhenSafeAsync(MainWindow window, string vin, int generation)
    {
        if (window.api is null || !window.api.IsAuthenticated)
        {
            window.FooterRight = "VIN scanned. Sign in to search for the vehicle.";
            return;
        }

        var deadline = DateTimeOffset.UtcNow.AddSeconds(30);
        while (WindowEventsController.IsModalOverlayActive(window) && generation == window.barcodeScannerPendingGeneration
            && DateTimeOffset.UtcNow < deadline && !window.lifetime.IsCancellationRequested)
        {
            window.FooterRight = "VIN scanned. Finish the current dialog and PitPro will open vehicle search.";
            try { await Task.Delay(150, window.lifetime.Token); }
            catch (OperationCanceledException) { return; }
        }

        if (generation != window.barcodeScannerPendingGeneration || window.lifetime.IsCancellationRequested) return;
        if (WindowEventsController.IsModalOverlayActive(window))
        {
            // Do not pop a stale VIN after the operator intentionally changed context.
            window.FooterRight = "VIN scan expired because another action remained open. Scan again when ready.";
            return;
        }

        // The pending VIN is cleared before the workflow runs, because this scan has now been
        // handed over.
        window.barcodeScannerPendingVin = "";
        await ScannedVinVehicleWorkflowController.RunAsync(window, vin);
    }

    /// <summary>
    /// Un-minimises, shows and activates the window so that the scan result is visible even when
    /// the app was in the background.
    /// </summary>
    private static void RestoreWindow(MainWindow window)
    {
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Show();
        window.Activate();
        // A topmost cycle brings the already-visible operator window to the front again.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }
}
