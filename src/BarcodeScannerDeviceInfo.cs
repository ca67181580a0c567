/*
 * Holds one scanner interface's identity; the Is* flags compare ScannerFamily ordinally with the
 * policy's family constants, and any non-empty family counts as supported.
 */
using System;

namespace MelreVo;

/// <summary>
/// One attached HID scanner interface.
/// </summary>
public sealed record BarcodeScannerDeviceInfo(
    string DevicePath,
    string VendorId,
    string ProductId,
    string DisplayName,
    string ScannerFamily)
{
    public bool IsZebra => string.Equals(ScannerFamily, BarcodeScannerPolicy.ZebraFamily, StringComparison.Ordinal);

    public bool IsNetum => string.Equals(ScannerFamily, BarcodeScannerPolicy.NetumFamily, StringComparison.Ordinal);

    public bool IsSupported => ScannerFamily.Length > 0;
}
