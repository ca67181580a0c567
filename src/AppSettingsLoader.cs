using System.Text.Json;

namespace MelreVo;

/// <summary>
/// Reads and writes this workstation's AppSettings as "settings.json" in the data folder of the
/// running channel, so a preview or test channel keeps its own settings. A missing file gives the
/// defaults: no server address until one is set, and the API path the server publishes.
/// </summary>
public static class AppSettingsLoader
{
    public const string DefaultApiPath = "/api/native-tech.php";

    private const string FileName = "settings.json";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private static readonly object FileGate = new();

    /// <summary>
    /// A --runtime-url address serves this run only: it takes BaseUrl's place in what Load returns,
    /// and Save keeps the stored address instead.
    /// </summary>
    public static AppSettings Load() => App.RuntimeBaseUrlOverride == ""
        ? Load(App.RuntimeProfile)
        : Load(App.RuntimeProfile) with { BaseUrl = App.RuntimeBaseUrlOverride };

    /// <summary>
    /// Failures are logged and never thrown, since settings are saved from many screens; the
    /// settings in memory stay as they are.
    /// </summary>
    public static void Save(AppSettings settings)
    {
        try
        {
            Save(App.RuntimeProfile, App.RuntimeBaseUrlOverride == ""
                ? settings
                : settings with { BaseUrl = Load(App.RuntimeProfile).BaseUrl });
        }
        catch (Exception exception)
        {
            FileLogger.Error("Workstation settings could not be saved.", exception);
        }
    }

    /// <summary>
    /// Known ids pass through; spacing, case and underscores are ignored ("Cool Mist" gives
    /// "cool-mist"), and anything else falls back to "soft-white".
    /// </summary>
    public static string NormalizeBackgroundPreset(string? preset)
    {
        var normalized = string.Join('-', (preset ?? "").Trim().ToLowerInvariant()
            .Split([' ', '_', '-'], StringSplitOptions.RemoveEmptyEntries));
        return normalized is "soft-white" or "cool-mist" or "quiet-moss" or "calm-sky" or "warm-sand" or "watermark"
            ? normalized
            : "soft-white";
    }

    /// <summary>
    /// Runs before any window exists, so an unreadable file gives "automatic" instead of an error.
    /// The stored value is returned as written.
    /// </summary>
    public static string ReadGraphicsRenderingMode(NativeRuntimeProfile profile)
    {
        try
        {
            return Load(profile).GraphicsRenderingMode;
        }
        catch (Exception)
        {
            return WpfGraphicsRecovery.AutomaticMode;
        }
    }

    /// <summary>
    /// Rewrites only the rendering mode of the profile's stored settings. A failure throws, so the
    /// caller can tell the user that Safe Display Mode was not saved.
    /// </summary>
    public static void UpdateGraphicsRenderingMode(NativeRuntimeProfile profile, string mode)
    {
        lock (FileGate)
        {
            Save(profile, Load(profile) with { GraphicsRenderingMode = mode });
        }
    }

    private static string SettingsPath(NativeRuntimeProfile profile) =>
        Path.Combine(profile.DataDirectory, FileName);

    private static AppSettings Load(NativeRuntimeProfile profile)
    {
        var path = SettingsPath(profile);
        lock (FileGate)
        {
            if (!File.Exists(path))
            {
                return Defaults();
            }

            try
            {
                var stored = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions);
                return stored is null ? Defaults() : Normalize(stored);
            }
            catch (JsonException exception)
            {
                // A damaged file is left in place for support and the defaults are used until the
                // next save replaces it.
                FileLogger.Error($"Workstation settings file is unreadable; defaults are in use. Path={path}", exception);
                return Defaults();
            }
        }
    }

    /// <summary>
    /// Written to a temporary file first and then moved over the old one, so a crash mid-write
    /// never leaves half a settings file.
    /// </summary>
    private static void Save(NativeRuntimeProfile profile, AppSettings settings)
    {
        var path = SettingsPath(profile);
        lock (FileGate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings, JsonOptions));
            File.Move(temporary, path, overwrite: true);
        }
    }

    private static AppSettings Defaults() => new(
        BaseUrl: "",
        ApiPath: DefaultApiPath,
        UpdateManifestUrl: "",
        UseMockDataWhenApiFails: false,
        StationName: "",
        StoreName: "",
        InvoicePrinterName: "",
        ReceiptPrinterName: "",
        StickerPrinterName: "",
        ReportPrinterName: "",
        CashDrawerPrinterName: "",
        ElmDeviceMode: "",
        ElmDeviceAddress: "",
        SettingsPin: "");

    /// <summary>
    /// A value written as null, or by an older version that lacked it, is replaced so every text
    /// setting reads as non-null; a blank API path gets the default path.
    /// </summary>
    private static AppSettings Normalize(AppSettings settings) => settings with
    {
        BaseUrl = (settings.BaseUrl ?? "").Trim(),
        ApiPath = string.IsNullOrWhiteSpace(settings.ApiPath) ? DefaultApiPath : settings.ApiPath.Trim(),
        UpdateManifestUrl = (settings.UpdateManifestUrl ?? "").Trim(),
        StationName = settings.StationName ?? "",
        StoreName = settings.StoreName ?? "",
        InvoicePrinterName = settings.InvoicePrinterName ?? "",
        ReceiptPrinterName = settings.ReceiptPrinterName ?? "",
        StickerPrinterName = settings.StickerPrinterName ?? "",
        ReportPrinterName = settings.ReportPrinterName ?? "",
        CashDrawerPrinterName = settings.CashDrawerPrinterName ?? "",
        ElmDeviceMode = settings.ElmDeviceMode ?? "",
        ElmDeviceAddress = settings.ElmDeviceAddress ?? "",
        SettingsPin = settings.SettingsPin ?? "",
        DefaultStateCode = VehicleIdentityPolicy.NormalizeUsState(settings.DefaultStateCode, "MI"),
        InvoicePaperFormat = PrintLayoutProfile.NormalizePaperFormat(settings.InvoicePaperFormat),
        ReceiptPaperFormat = PrintLayoutProfile.NormalizePaperFormat(settings.ReceiptPaperFormat),
        StickerContentTemplate = settings.StickerContentTemplate ?? "",
        WorkspaceBackgroundPreset = NormalizeBackgroundPreset(settings.WorkspaceBackgroundPreset),
        GraphicsRenderingMode = settings.GraphicsRenderingMode ?? WpfGraphicsRecovery.AutomaticMode
    };
}
