/*
 * Normalizes saved scanner settings, sorts hardware into the zebra or netum family by vendor and
 * product id, and pulls one VIN out of a scanned payload. Normalize builds on NormalizeHexId and
 * ResolveFamily, and it enables a scanner only when the device path, both ids and a family all
 * agree. ExtractSingleVin tests each comma-separated field on its own and returns a VIN only when
 * exactly one distinct VIN is found. The path-based identity checks read the VID_ and PID_ tokens
 * from device paths and reuse the same family rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelreVo;

public static class BarcodeScannerPolicy
{
    public const string ZebraVendorId = "05E0";
    public const string ZebraFamily = "zebra";
    public const string NetumFamily = "netum";

    private static readonly HashSet<string> NetumHardwareIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "1A86:5456",
    };

    public const int MaximumPayloadCharacters = 4096;
    /// <summary>
    /// Matches exactly 17 characters: digits and uppercase letters other than I, O and Q.
    /// </summary>
    private static readonly Regex VinPattern = new(
        "^[A-HJ-NPR-Z0-9]{17}$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static BarcodeScannerSettings Normalize(BarcodeScannerSettings? settings)
    {
        if (settings is null)
        {
            // A null input gives disabled settings with every field empty.
            return new BarcodeScannerSettings(false, "", "", "", "", "");
        }

        var devicePath = (settings.DevicePath ?? "").Trim();
        var vendorId = NormalizeHexId(settings.VendorId);
        var productId = NormalizeHexId(settings.ProductId);
        var displayName = (settings.DisplayName ?? "").Trim();
        var actualFamily = ResolveFamily(vendorId, productId);
        var selectedFamily = NormalizeScannerFamily(settings.ScannerFamily);
        // An empty selection takes the family found from the hardware ids. A selection that
        // differs from it gives "", so the settings end up disabled; for example, selecting
        // "zebra" for vendor 1A86 and product 5456 resolves to netum and is rejected.
        var resolvedFamily = selectedFamily.Length == 0
            ? actualFamily
            : string.Equals(selectedFamily, actualFamily, StringComparison.Ordinal)
                ? selectedFamily
                : "";
        var enabled = settings.Enabled
                      && devicePath.Length > 0
                      && vendorId.Length == 4
                      && productId.Length == 4
                      && resolvedFamily.Length > 0;
        return new BarcodeScannerSettings(enabled, devicePath, vendorId, productId, displayName, resolvedFamily);
    }

    public static string NormalizeHexId(string? value)
    {
        // Keeps only hex digits, takes the last four and uppercases them, so "0x05e0" gives
        // "05E0". Input with fewer than four hex digits gives "".
        var trimmed = new string((value ?? "")
            .Where(Uri.IsHexDigit)
            .TakeLast(4)
            .ToArray())
            .ToUpperInvariant();
        return trimmed.Length == 4 ? trimmed : "";
    }

    /// <summary>
    /// Zebra is recognised by vendor id alone, so any product id qualifies.
    /// </summary>
    public static bool IsZebra(string? vendorId)
        => string.Equals(NormalizeHexId(vendorId), ZebraVendorId, StringComparison.OrdinalIgnoreCase);

    public static bool IsNetum(string? vendorId, string? productId)
    {
        var normalizedVendor = NormalizeHexId(vendorId);
        var normalizedProduct = NormalizeHexId(productId);
        // Netum needs the exact vendor:product pair to be in the set, not just the vendor.
        return normalizedVendor.Length == 4
               && normalizedProduct.Length == 4
               && NetumHardwareIds.Contains($"{normalizedVendor}:{normalizedProduct}");
    }

    public static string ResolveFamily(string? vendorId, string? productId)
        => IsZebra(vendorId)
            ? ZebraFamily
            : IsNetum(vendorId, productId) ? NetumFamily : "";

    public static string NormalizeScannerFamily(string? value)
        => (value ?? "").Trim().ToLowerInvariant() switch
        {
            ZebraFamily => ZebraFamily,
            NetumFamily => NetumFamily,
            _ => ""
        };

    public static string FamilyDisplayName(string? scannerFamily)
        => NormalizeScannerFamily(scannerFamily) switch
        {
            ZebraFamily => "Zebra VIN Scanner",
            NetumFamily => "NETUM Barcode Scanner",
            _ => "Barcode Scanner"
        };

    public static string NormalizeVin(string? value)
        => new((value ?? "").Trim().ToUpperInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray());

    public static bool IsValidVin(string? value)
        => VinPattern.IsMatch(NormalizeVin(value));

    public static string ExtractSingleVin(string? payload)
    {
        var trimmed = (payload ?? "").Trim();
        // Empty payloads and payloads longer than MaximumPayloadCharacters give "".
        if (trimmed.Length == 0 || trimmed.Length > MaximumPayloadCharacters)
        {
            return "";
        }

        if (!trimmed.Contains(','))
        {
            // Without commas, the whole payload goes through NormalizeVin, which strips
            // separators. Comma-separated fields are only trimmed and uppercased, so a field with
            // inner spaces or dashes does not match.
            return ExtractVinField(NormalizeVin(trimmed));
        }

        // Repeats of the same VIN collapse through Distinct. Take(2) is enough to tell one VIN
        // from an ambiguous pair, and two different VINs give "".
        var candidates = trimmed
            .Split(',')
            .Select(ExtractVinField)
            .Where(static field => field.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Take(2)
            .ToArray();
        return candidates.Length == 1 ? candidates[0] : "";
    }

    private static string ExtractVinField(string? field)
    {
        var normalized = (field ?? "").Trim().ToUpperInvariant();
        if (VinPattern.IsMatch(normalized))
        {
            return normalized;
        }

        // Remove only a single leading 'I' before a VIN; never guess
        // additional characters from a truncated or damaged label.
        return normalized.Length == 18
            && normalized[0] == 'I'
            && VinPattern.IsMatch(normalized[1..])
                ? normalized[1..]
                : "";
    }

    public static bool DeviceMatches(BarcodeScannerSettings? settings, string? devicePath)
    {
        // The settings are normalized again, so disabled or inconsistent settings never match any
        // path. The path comparison ignores case and surrounding whitespace.
        var normalized = Normalize(settings);
        return normalized.Enabled
               && !string.IsNullOrWhiteSpace(devicePath)
               && string.Equals(normalized.DevicePath, devicePath.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static bool SameZebraHardwareIdentity(string? selectedPath, string? observedPath)
        => string.Equals(ResolvePathFamily(selectedPath), ZebraFamily, StringComparison.Ordinal)
           && SameSupportedHardwareIdentity(selectedPath, observedPath);

    public static bool SameSupportedHardwareIdentity(string? selectedPath, string? observedPath)
    {
        var selectedVendor = ExtractPathHardwareId(selectedPath, "VID_");
        var selectedProduct = ExtractPathHardwareId(selectedPath, "PID_");
        var observedVendor = ExtractPathHardwareId(observedPath, "VID_");
        var observedProduct = ExtractPathHardwareId(observedPath, "PID_");
        var family = ResolveFamily(selectedVendor, selectedProduct);
        // Both paths must resolve to the same family and have equal vendor ids. The selected
        // product id must also be four hex digits and equal the observed one, even though Zebra
        // family resolution ignores the product.
        return family.Length > 0
               && string.Equals(family, ResolveFamily(observedVendor, observedProduct), StringComparison.Ordinal)
               && string.Equals(selectedVendor, observedVendor, StringComparison.OrdinalIgnoreCase)
               && selectedProduct.Length == 4
               && string.Equals(selectedProduct, observedProduct, StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolvePathFamily(string? path)
        => ResolveFamily(
            ExtractPathHardwareId(path, "VID_"),
            ExtractPathHardwareId(path, "PID_"));

    private static string ExtractPathHardwareId(string? path, string marker)
    {
        var value = path ?? "";
        // Uses the first case-insensitive occurrence of the marker. For "hid#vid_05e0&pid_1200"
        // with "VID_", it reads the four characters "05e0" and returns "05E0". If fewer than four
        // characters follow the marker, or any of them is not hex, the result is "".
        var index = value.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        return index < 0 || index + marker.Length + 4 > value.Length
            ? ""
            : NormalizeHexId(value.Substring(index + marker.Length, 4));
    }
}
