/*
 * Listens to raw keyboard input from every keyboard and turns the keystrokes of one chosen device,
 * such as a USB barcode scanner, into completed or rejected payloads. The constructor hooks the
 * window's message loop and registers for keyboard raw input in sink mode. WindowMessageHook keeps
 * only key-downs from the device matching CaptureDevicePath and passes them to ConsumeKey, which
 * gathers mapped characters in a shared buffer. Tab, Return or an idle pause hands the buffer to
 * CompleteCandidate, which reports through the completed or rejected callbacks. Nothing is
 * captured while CaptureDevicePath is empty.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace MelreVo;

internal sealed class BarcodeScannerRawInput : IDisposable
{
    private const int WmInput = 0x00FF;
    private const uint RidInput = 0x10000003;
    private const uint RidiDeviceName = 0x20000007;
    private const uint RidiDeviceInfo = 0x2000000b;
    private const uint RidevInputSink = 0x00000100;
    private const uint RimTypeKeyboard = 1;
    private const ushort RiKeyBreak = 1;
    private const ushort VkReturn = 0x0D;
    private const ushort VkTab = 0x09;
    private const ushort VkSpace = 0x20;
    private const ushort VkOemComma = 0xBC;
    /// <summary>
    /// Keys from the target that arrive more than this many milliseconds apart start a new payload;
    /// for example, a key at 1000 ms and the next at 1300 ms leave a 300 ms gap, so ConsumeKey
    /// clears the first character before handling the second.
    /// </summary>
    private const long MaximumInterCharacterMilliseconds = 250;
    /// <summary>
    /// Once the last character is buffered, this pause fires the timer, which completes the buffer
    /// as if a terminator had arrived, so a scan with no Tab or Return is still evaluated.
    /// </summary>
    private static readonly TimeSpan IncompleteScanIdleDelay = TimeSpan.FromMilliseconds(350);

    private readonly HwndSource source;
    private readonly Action<string, string> completed;
    private readonly Action<string, string>? rejected;
    private readonly Action<string>? scanStarted;
    private readonly DispatcherTimer incompleteScanIdleTimer;
    /// <summary>
    /// Records each target key-down with its time and foreground flag; the window queries it
    /// through TryConsumeForegroundVirtualKey, and Reset clears it together with the buffer.
    /// </summary>
    private readonly BarcodeScannerForegroundKeyGate foregroundKeyGate = new();
    /// <summary>
    /// Maps device handles to paths so repeated messages skip the name query; entries are never
    /// removed, and a failed lookup is cached as an empty string.
    /// </summary>
    private readonly Dictionary<nint, string> deviceNames = new();
    private readonly System.Text.StringBuilder buffer = new(256);
    private string captureDevicePath = "";
    /// <summary>
    /// Device of the most recent buffered character, needed by the idle timer tick, which has no
    /// message to read a device from.
    /// </summary>
    private string lastInputDevicePath = "";
    private long lastCharacterAt;
    /// <summary>
    /// Set when a key arrives while the buffer already holds MaximumPayloadCharacters; such a
    /// payload never reaches completed, though its truncated text can still go to rejected.
    /// </summary>
    private bool payloadOverflowed;
    private bool disposed;
    private bool allowSameHardwareIdentityDuringTest;

    public BarcodeScannerRawInput(
        Window window,
        Action<string, string> completed,
        Action<string, string>? rejected = null,
        Action<string>? scanStarted = null)
    {
        this.completed = completed;
        this.rejected = rejected;
        this.scanStarted = scanStarted;
        // The timer runs on the window's dispatcher, so Tick and the message hook run on the same
        // thread and share the buffer fields without locking.
        incompleteScanIdleTimer = new DispatcherTimer(DispatcherPriority.Normal, window.Dispatcher)
        {
            Interval = IncompleteScanIdleDelay
        };
        // Idle completion passes rejectInvalid as true, so leftover text with no value is still
        // reported as rejected.
        incompleteScanIdleTimer.Tick += (_, _) => CompleteCandidate(lastInputDevicePath, true);
        var handle = new WindowInteropHelper(window).Handle;
        // The handle stays zero until the window's native window exists, and raw input
        // registration needs a real target window.
        if (handle == nint.Zero)
        {
            throw new InvalidOperationException("The scanner listener requires an initialized PitPro window.");
        }
        source = HwndSource.FromHwnd(handle) ?? throw new InvalidOperationException("PitPro could not attach the scanner listener to its window.");
        source.AddHook(WindowMessageHook);
        // Usage page 1 with usage 6 is the HID generic-desktop keyboard, so every keyboard sends
        // raw input, not only the scanner; InputSink keeps delivery going while the window is in
        // the background.
        var device = new RawInputDevice
        {
            UsagePage = 0x01,
            Usage = 0x06,
            Flags = RidevInputSink,
            Target = handle
        };
        if (!RegisterRawInputDevices(new[] { device }, 1, (uint)Marshal.SizeOf<RawInputDevice>()))
        {
            throw new InvalidOperationException($"Windows rejected barcode scanner input registration ({Marshal.GetLastWin32Error()}).");
        }
    }

    public string CaptureDevicePath
    {
        get => captureDevicePath;
        set
        {
            // Null becomes empty, which turns capture off; any assignment clears pending input, so
            // characters from the previous target are never completed for the new one.
            captureDevicePath = (value ?? "").Trim();
            Reset();
        }
    }

    public bool AllowSameHardwareIdentityDuringTest
    {
        get => allowSameHardwareIdentityDuringTest;
        set => allowSameHardwareIdentityDuringTest = value;
    }

    public static IReadOnlyList<BarcodeScannerDeviceInfo> EnumerateKeyboards()
    {
        uint count = 0;
        uint size = (uint)Marshal.SizeOf<RawInputDeviceList>();
        // The first call, with a null array, only asks for the count; a nonzero return or a zero
        // count gives an empty list.
        if (GetRawInputDeviceList(null, ref count, size) != 0 || count == 0)
        {
            return Array.Empty<BarcodeScannerDeviceInfo>();
        }

        var buffer = new RawInputDeviceList[count];
        // The second call fills the array, and uint.MaxValue signals failure; Take(count) limits
        // the loop to the count that call reports.
        if (GetRawInputDeviceList(buffer, ref count, size) == uint.MaxValue)
        {
            return Array.Empty<BarcodeScannerDeviceInfo>();
        }

        var devices = new List<BarcodeScannerDeviceInfo>();
        // Only keyboard-type devices are listed; a path lacking a four-character VID_ or PID_
        // field is skipped.
        foreach (var item in buffer.Take((int)count).Where(item => item.Type == RimTypeKeyboard))
        {
            var path = ReadDeviceName(item.Device);
            if (path.Length == 0)
            {
                continue;
            }
            var vendor = ExtractHardwareId(path, "VID_");
            var product = ExtractHardwareId(path, "PID_");
            if (vendor.Length == 0 || product.Length == 0)
            {
                continue;
            }
            // The family from the policy only chooses the label; any other family gets the generic
            // HID label, all showing vendor:product.
            var family = BarcodeScannerPolicy.ResolveFamily(vendor, product);
            var label = family == "zebra" ? $"Zebra / Symbol Barcode Scanner ({vendor}:{product})"
                : family == "netum" ? $"NETUM Barcode Scanner ({vendor}:{product})"
                : $"USB HID device ({vendor}:{product})";
            devices.Add(new BarcodeScannerDeviceInfo(path, vendor, product, label, family));
        }
        // Paths are compared case-insensitively, and the first entry for each path is kept.
        var unique = devices
            .GroupBy(item => item.DevicePath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First());
        return unique.OrderByDescending(item => item.IsSupported)
            .ThenBy(item => item.ScannerFamily, StringComparer.Ordinal)
            .ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        source.RemoveHook(WindowMessageHook);
        Reset();
    }

    private nint WindowMessageHook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // handled is never set, so every WM_INPUT still reaches default processing whether or not
        // it was used here.
        if (message != WmInput || captureDevicePath.Length == 0 || disposed)
        {
            return nint.Zero;
        }

        uint size = 0;
        uint headerSize = (uint)Marshal.SizeOf<RawInputHeader>();
        // With no buffer, the call returns 0 and writes the needed byte count into size; any other
        // outcome skips the message.
        if (GetRawInputData(lParam, RidInput, nint.Zero, ref size, headerSize) != 0 || size == 0)
        {
            return nint.Zero;
        }
        var data = Marshal.AllocHGlobal((int)size);
        try
        {
            // The copy must return exactly the size first reported, or the packet is ignored; the
            // finally frees the buffer on every path.
            if (GetRawInputData(lParam, RidInput, data, ref size, headerSize) != size)
            {
                return nint.Zero;
            }
            var input = Marshal.PtrToStructure<RawInput>(data);
            // Key releases carry the break flag, so only key-downs add characters.
            if (input.Header.Type != RimTypeKeyboard || (input.Keyboard.Flags & RiKeyBreak) != 0)
            {
                return nint.Zero;
            }
            var devicePath = ResolveDeviceName(input.Header.Device);
            var exactTargetMatches = string.Equals(captureDevicePath, devicePath, StringComparison.OrdinalIgnoreCase);
            var verifiedSameHardware = allowSameHardwareIdentityDuringTest
                && BarcodeScannerPolicy.SameSupportedHardwareIdentity(captureDevicePath, devicePath);
            if (!exactTargetMatches && !verifiedSameHardware)
            {
                // Other supported scanners may remain connected. Ignoring their
                // raw keyboard input keeps target identity independent of input order.
                return nint.Zero;
            }

            // A header wParam of zero means the input arrived while the window was in the
            // foreground; a nonzero value means it came through the sink.
            var isForeground = input.Header.WParam == nint.Zero;
            foregroundKeyGate.Record(input.Keyboard.VirtualKey, Environment.TickCount64, isForeground);
            ConsumeKey(devicePath, input.Keyboard.VirtualKey);
        }
        finally
        {
            Marshal.FreeHGlobal(data);
        }
        return nint.Zero;
    }

    private void ConsumeKey(string devicePath, ushort virtualKey)
    {
        var now = Environment.TickCount64;
        // A lastCharacterAt of 0 marks a fresh payload, so the gap test is skipped for its first
        // key; a longer gap drops the buffer and the overflow flag before this key is handled.
        if (lastCharacterAt > 0 && now - lastCharacterAt > MaximumInterCharacterMilliseconds)
        {
            incompleteScanIdleTimer.Stop();
            buffer.Clear();
            payloadOverflowed = false;
        }
        lastCharacterAt = now;

        // Tab or Return ends the payload at once and is never buffered itself.
        if (virtualKey is VkTab or VkReturn)
        {
            CompleteCandidate(devicePath, rejectInvalid: true);
            return;
        }

        // Unmapped keys such as Shift add nothing but have already refreshed the inter-character
        // clock.
        var character = VirtualKeyCharacter(virtualKey);
        if (character == '\0')
        {
            return;
        }
        // scanStarted fires only for the first mapped character of a payload.
        if (buffer.Length == 0 && !payloadOverflowed)
        {
            scanStarted?.Invoke(devicePath);
        }
        // Once the buffer reaches the limit, further characters are dropped; only the flag records
        // that the payload ran long.
        if (buffer.Length >= BarcodeScannerPolicy.MaximumPayloadCharacters)
        {
            payloadOverflowed = true;
        }
        else
        {
            buffer.Append(character);
        }
        lastInputDevicePath = devicePath;
        // Stopping and starting again restarts the idle countdown from this key.
        incompleteScanIdleTimer.Stop();
        incompleteScanIdleTimer.Start();
    }

    private void CompleteCandidate(string devicePath, bool rejectInvalid)
    {
        // All state is cleared before the callbacks run, so any new input or Reset they trigger
        // starts from an empty buffer.
        incompleteScanIdleTimer.Stop();
        var text = buffer.ToString();
        // An empty result from the policy means there is no value to report.
        var vin = payloadOverflowed ? "" : BarcodeScannerPolicy.ExtractSingleVin(text);
        buffer.Clear();
        payloadOverflowed = false;
        lastCharacterAt = 0;
        lastInputDevicePath = "";
        if (vin.Length > 0)
        {
            completed(devicePath, vin);
        }
        else if (rejectInvalid && text.Length > 0)
        {
            // rejected receives the raw text only when it is non-empty, so a bare Tab or Return
            // reports nothing.
            rejected?.Invoke(devicePath, text);
        }
    }

    private string ResolveDeviceName(nint device)
    {
        if (deviceNames.TryGetValue(device, out var cached))
        {
            return cached;
        }
        var name = ReadDeviceName(device);
        deviceNames[device] = name;
        return name;
    }

    private void Reset()
    {
        incompleteScanIdleTimer.Stop();
        buffer.Clear();
        foregroundKeyGate.Reset();
        payloadOverflowed = false;
        lastCharacterAt = 0;
        lastInputDevicePath = "";
    }

    /// <summary>
    /// Delegates to the gate that the hook fills; the caller passes the time of its own key event
    /// to compare with the recorded ones.
    /// </summary>
    public bool TryConsumeForegroundVirtualKey(ushort virtualKey, long occurredAtMilliseconds)
        => foregroundKeyGate.TryConsume(virtualKey, occurredAtMilliseconds);

    public void ResetPendingInput() => Reset();

    /// <summary>
    /// Top-row digits and A–Z have virtual-key codes equal to their uppercase ASCII codes; numpad
    /// 0x60–0x69 shift down to '0'–'9', so 0x65 gives '5'. Comma and space map to themselves, and
    /// every other key gives '\0'. Letters stay uppercase because Shift state is never read.
    /// </summary>
    private static char VirtualKeyCharacter(ushort key)
    {
        if (key is >= 0x30 and <= 0x39 || key is >= 0x41 and <= 0x5A)
        {
            return (char)key;
        }
        if (key is >= 0x60 and <= 0x69)
        {
            return (char)('0' + key - 0x60);
        }
        if (key == VkOemComma)
        {
            return ',';
        }
        if (key == VkSpace)
        {
            return ' ';
        }
        return '\0';
    }

    private static string ReadDeviceName(nint device)
    {
        uint size = 0;
        // With no buffer, this call writes the name length into size; a size of zero means there
        // is no name.
        GetRawInputDeviceInfo(device, RidiDeviceName, nint.Zero, ref size);
        if (size == 0)
        {
            return "";
        }
        var builder = new System.Text.StringBuilder((int)size + 1);
        return GetRawInputDeviceInfo(device, RidiDeviceName, builder, ref size) != uint.MaxValue
            ? builder.ToString()
            : "";
    }

    private static string ExtractHardwareId(string path, string marker)
    {
        // Returns the four characters after the marker, so a path containing VID_1A2B yields 1A2B
        // before NormalizeHexId; a missing marker, or one too close to the end, yields an empty
        // string.
        var index = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (index < 0 || index + marker.Length + 4 > path.Length)
        {
            return "";
        }
        return BarcodeScannerPolicy.NormalizeHexId(path.Substring(index + marker.Length, 4));
    }

    /// <summary>
    /// These sequential layouts mirror the Win32 raw input structures so that Marshal can copy them
    /// to and from native memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputDevice
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public nint Target;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputDeviceList
    {
        public nint Device;
        public uint Type;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputHeader
    {
        public uint Type;
        public uint Size;
        public nint Device;
        public nint WParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawKeyboard
    {
        public ushort MakeCode;
        public ushort Flags;
        public ushort Reserved;
        public ushort VirtualKey;
        public uint Message;
        public uint ExtraInformation;
    }

    /// <summary>
    /// Only the keyboard member of the native union is declared, and the hook reads it only after
    /// checking the header type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RawInput
    {
        public RawInputHeader Header;
        public RawKeyboard Keyboard;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices([In] RawInputDevice[] devices, uint count, uint size);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputDeviceList([Out] RawInputDeviceList[]? devices, ref uint count, uint size);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputData(nint rawInput, uint command, nint data, ref uint size, uint headerSize);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetRawInputDeviceInfo(nint device, uint command, nint data, ref uint size);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetRawInputDeviceInfo(nint device, uint command, System.Text.StringBuilder data, ref uint size);
}
