namespace MelreVo;

/// <summary>
/// Counter PCs are often left at a low resolution after a monitor swap, which crowds the
/// technician layout. At startup the primary display is switched, for this session only, to the
/// largest mode it reports at the current colour depth and refresh rate.
/// </summary>
public static class DisplayResolutionService
{
    private const int EnumCurrentSettings = -1;
    private const int DispChangeSuccessful = 0;
    private const int DmPelsWidth = 0x00080000;
    private const int DmPelsHeight = 0x00100000;

    /// <summary>
    /// Returns false without changing anything when the display is already at its largest mode,
    /// no mode is found, or Windows refuses the change; failures are only logged.
    /// </summary>
    public static bool TryApplyMaximumPrimaryResolution()
    {
        try
        {
            var current = NewDevMode();
            if (!EnumDisplaySettings(null, EnumCurrentSettings, ref current))
            {
                return false;
            }

            var best = current;
            var candidate = NewDevMode();
            for (var mode = 0; EnumDisplaySettings(null, mode, ref candidate); mode++)
            {
                if (candidate.dmBitsPerPel == current.dmBitsPerPel
                    && candidate.dmDisplayFrequency == current.dmDisplayFrequency
                    && (long)candidate.dmPelsWidth * candidate.dmPelsHeight > (long)best.dmPelsWidth * best.dmPelsHeight)
                {
                    best = candidate;
                }
            }

            if (best.dmPelsWidth == current.dmPelsWidth && best.dmPelsHeight == current.dmPelsHeight)
            {
                return false;
            }

            best.dmFields = DmPelsWidth | DmPelsHeight;
            // Flags 0: the change lasts for this session and is not written to the registry.
            var result = ChangeDisplaySettings(ref best, 0);
            if (result != DispChangeSuccessful)
            {
                FileLogger.Warning($"Primary display resolution change was refused. Result={result}; Requested={best.dmPelsWidth}x{best.dmPelsHeight}");
                return false;
            }

            FileLogger.Info($"Primary display resolution raised from {current.dmPelsWidth}x{current.dmPelsHeight} to {best.dmPelsWidth}x{best.dmPelsHeight}.");
            return true;
        }
        catch (Exception exception)
        {
            FileLogger.Warning("Primary display resolution could not be inspected: " + exception.Message);
            return false;
        }
    }

    private static DevMode NewDevMode() => new() { dmSize = (short)Marshal.SizeOf<DevMode>() };

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DevMode devMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettings(ref DevMode devMode, int flags);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }
}
