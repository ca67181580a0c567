using System.IO.Ports;

namespace MelreVo;

/// <summary>
/// The child side of a drawer open: CashDrawerService starts this executable with WorkerSwitch,
/// a settings file and a result file, so a serial, OPOS or printer driver that hangs can be killed
/// without freezing the counter. The child sends one open command and writes a CashDrawerResult.
/// </summary>
internal static class CashDrawerHelper
{
    internal const string WorkerSwitch = "--pitpro-cash-drawer-worker";

    internal static readonly string JobDirectory = Path.Combine(Path.GetTempPath(), "PitProPOS", "DrawerJobs");

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// False when the switch is absent, so the caller runs the normal application. Exit code 0
    /// means the drawer command was sent or confirmed; 1 means any failure, including a rejected
    /// result path, which writes nothing.
    /// </summary>
    internal static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 1;
        if (!args.Any(argument => string.Equals(argument, WorkerSwitch, StringComparison.OrdinalIgnoreCase)))
            return false;

        string resultPath;
        try
        {
            resultPath = ValidateJobPath(PrintWorkerHelper.Value(args, "--drawer-result"), ".result.json");
        }
        catch
        {
            return true;
        }

        CashDrawerResult result;
        try
        {
            var settingsPath = ValidateJobPath(PrintWorkerHelper.Value(args, "--drawer-settings"), ".settings.json");
            var settings = JsonSerializer.Deserialize<CashDrawerSettings>(File.ReadAllText(settingsPath), JsonOptions)
                ?? throw new InvalidDataException("The cash drawer settings file was empty.");
            result = Open(settings);
        }
        catch (Exception ex)
        {
            result = Result(false, CashDrawerStatus.Failed, false, false, ex.Message);
        }

        try
        {
            File.WriteAllText(resultPath + ".tmp", JsonSerializer.Serialize(result, JsonOptions));
            File.Move(resultPath + ".tmp", resultPath, overwrite: true);
        }
        catch
        {
            // The parent treats a missing result as an uncertain outcome.
            return true;
        }

        exitCode = result.Success ? 0 : 1;
        return true;
    }

    /// <summary>
    /// Serial profiles write the open bytes to the COM port, OPOS profiles call the registered
    /// OPOS service, and every other profile sends an ESC/POS drawer pulse through the printer
    /// the drawer is cabled to.
    /// </summary>
    internal static CashDrawerResult Open(CashDrawerSettings settings)
    {
        var profile = (settings.Profile ?? "").Trim().ToLowerInvariant();
        if (profile == CashDrawerVolcoraUsb.ProfileId || profile.EndsWith("-com", StringComparison.Ordinal))
            return OpenSerial(settings);
        if (profile.EndsWith("-opos", StringComparison.Ordinal) || profile.EndsWith("-hid", StringComparison.Ordinal))
            return OpenOpos(settings, profile);
        return OpenThroughPrinter(settings);
    }

    private static CashDrawerResult OpenSerial(CashDrawerSettings settings)
    {
        var portName = settings.PortName?.Trim() ?? "";
        if (portName.Length == 0)
        {
            // An unset port is found from the drawer cable's USB registration.
            var connected = CashDrawerVolcoraUsb.FindConnectedPorts(SerialPort.GetPortNames());
            if (connected.Count != 1)
            {
                return Result(false, CashDrawerStatus.Failed, false, false, connected.Count == 0
                    ? "No USB cash drawer cable is connected. Plug in the drawer cable or choose the COM port."
                    : "More than one USB drawer cable is connected (" + string.Join(", ", connected) + "). Choose the COM port.");
            }

            portName = connected[0];
        }

        var command = OpenBytes(settings.OpenCommandHex, CashDrawerVolcoraUsb.OpenHex);
        using var port = new SerialPort(
            portName,
            settings.BaudRate > 0 ? settings.BaudRate : CashDrawerVolcoraUsb.BaudRate,
            Enum.TryParse<Parity>(settings.Parity, true, out var parity) ? parity : Parity.None,
            settings.DataBits > 0 ? settings.DataBits : 8,
            Enum.TryParse<StopBits>(settings.StopBits, true, out var stopBits) ? stopBits : StopBits.One)
        {
            Handshake = Enum.TryParse<Handshake>(settings.Handshake, true, out var handshake) ? handshake : Handshake.None,
            WriteTimeout = Math.Max(100, settings.TimeoutMs)
        };
        port.Open();
        port.Write(command, 0, command.Length);
        port.BaseStream.Flush();
        return Result(true, CashDrawerStatus.CommandSent, true, false, "open command sent on " + portName + ".");
    }

    /// <summary>
    /// The HID profile of the APG drawer is driven through the APG OPOS service that its driver
    /// registers; the OPOS profiles use the logical name from the settings.
    /// </summary>
    private static CashDrawerResult OpenOpos(CashDrawerSettings settings, string profile)
    {
        var logicalName = settings.OposLogicalName?.Trim() ?? "";
        if (logicalName.Length == 0 && profile.EndsWith("-hid", StringComparison.Ordinal))
        {
            logicalName = CashDrawerService.RegisteredOposDrawers()
                .FirstOrDefault(name => name.Contains("APG", StringComparison.OrdinalIgnoreCase)) ?? "";
        }

        if (logicalName.Length == 0)
        {
            return Result(false, CashDrawerStatus.Failed, false, false, "No OPOS cash drawer is registered on this PC. Install the drawer's OPOS driver or choose another connection.");
        }

        var controlType = Type.GetTypeFromProgID("OPOS.CashDrawer");
        if (controlType is null)
        {
            return Result(false, CashDrawerStatus.Failed, false, false, "The OPOS cash drawer control is not installed on this PC.");
        }

        dynamic drawer = Activator.CreateInstance(controlType)!;
        var timeout = Math.Max(100, settings.TimeoutMs);
        try
        {
            int code = drawer.Open(logicalName);
            if (code != 0)
                return Result(false, CashDrawerStatus.Failed, false, false, $"OPOS could not open {logicalName} (result {code}).");
            code = drawer.ClaimDevice(timeout);
            if (code != 0)
                return Result(false, CashDrawerStatus.Failed, false, false, $"OPOS could not claim {logicalName} (result {code}).");
            drawer.DeviceEnabled = true;
            if ((bool)drawer.DrawerOpened)
                return Result(true, CashDrawerStatus.OpenConfirmed, false, false, "the drawer is already open.");
            code = drawer.OpenDrawer();
            if (code != 0)
                return Result(false, CashDrawerStatus.Failed, false, true, $"OPOS reported result {code} while opening {logicalName}.");
            return (bool)drawer.DrawerOpened
                ? Result(true, CashDrawerStatus.OpenConfirmed, true, false, "opened and confirmed by " + logicalName + ".")
                : Result(true, CashDrawerStatus.CommandSent, true, false, "open command sent to " + logicalName + ".");
        }
        finally
        {
            try
            {
                drawer.DeviceEnabled = false;
                drawer.ReleaseDevice();
                drawer.Close();
            }
            catch
            {
                // Releasing a device that was never claimed throws; the process ends anyway.
            }
        }
    }

    /// <summary>
    /// ESC p 0 t1 t2 pulses drawer pin 2 for t1 x 2 ms and rests t2 x 2 ms; a custom open command
    /// in the settings replaces it.
    /// </summary>
    private static CashDrawerResult OpenThroughPrinter(CashDrawerSettings settings)
    {
        var printerName = settings.PrinterName?.Trim() ?? "";
        if (printerName.Length == 0)
        {
            return Result(false, CashDrawerStatus.Failed, false, false, "No printer is chosen for the cash drawer.");
        }

        var pulse = new byte[]
        {
            0x1B, 0x70, 0x00,
            (byte)Math.Clamp(settings.PulseOnMs / 2, 1, 255),
            (byte)Math.Clamp(settings.PulseOffMs / 2, 1, 255)
        };
        var command = OpenBytes(settings.OpenCommandHex, Convert.ToHexString(pulse));
        RawPrinter.Send(printerName, "Cash drawer", command);
        return Result(true, CashDrawerStatus.CommandSent, true, false, "open command sent through " + printerName + ".");
    }

    /// <summary>
    /// Hex pairs separated by spaces, dashes or nothing, e.g. "0C 01 02" or "0c0102".
    /// </summary>
    internal static byte[] OpenBytes(string? customHex, string defaultHex)
    {
        var hex = new string((string.IsNullOrWhiteSpace(customHex) ? defaultHex : customHex)
            .Where(character => !char.IsWhiteSpace(character) && character != '-')
            .ToArray());
        return Convert.FromHexString(hex);
    }

    private static CashDrawerResult Result(bool success, CashDrawerStatus status, bool commandSent, bool outcomeUncertain, string message) =>
        new()
        {
            Success = success,
            Status = status,
            CommandSent = commandSent,
            OutcomeUncertain = outcomeUncertain,
            Message = message
        };

    /// <summary>
    /// Only files inside the drawer job folder with the expected ending are accepted.
    /// </summary>
    private static string ValidateJobPath(string path, string expectedSuffix)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Missing cash drawer worker file argument.");
        var root = Path.GetFullPath(JobDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(path);
        if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            || !fullPath.EndsWith(expectedSuffix, StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("The cash drawer worker rejected a file outside its job folder.");
        }

        return fullPath;
    }

    /// <summary>
    /// Sends bytes to a Windows printer queue as a RAW document, bypassing the driver's rendering.
    /// </summary>
    private static class RawPrinter
    {
        internal static void Send(string printerName, string documentName, byte[] bytes)
        {
            if (!OpenPrinter(printerName, out var printer, IntPtr.Zero))
                throw new InvalidOperationException("Windows could not open the printer " + printerName + " (error " + Marshal.GetLastWin32Error() + ").");
            try
            {
                var document = new DocInfo { Name = documentName, DataType = "RAW" };
                if (StartDocPrinter(printer, 1, ref document) == 0)
                    throw new InvalidOperationException("The printer " + printerName + " refused the drawer command (error " + Marshal.GetLastWin32Error() + ").");
                try
                {
                    StartPagePrinter(printer);
                    if (!WritePrinter(printer, bytes, bytes.Length, out var written) || written != bytes.Length)
                        throw new InvalidOperationException("The drawer command could not be written to " + printerName + ".");
                    EndPagePrinter(printer);
                }
                finally
                {
                    EndDocPrinter(printer);
                }
            }
            finally
            {
                ClosePrinter(printer);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DocInfo
        {
            public string Name;
            public string? OutputFile;
            public string DataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr printer, int level, ref DocInfo document);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);
    }
}
