/*
 * Looks under one fixed USB registry key for serial adapter instances and maps each to its COM
 * port name, keeping only ports in the caller's list of present ports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace MelreVo;

public static class CashDrawerVolcoraUsb
{
    public const string ProfileId = "volcora-16-usb-com";
    public const int BaudRate = 9600;

    public const string OpenHex = "0C 01 02 03 04 C5 00 00 00 00";

    private const string ProlificUsbRegistryPath =
        @"SYSTEM\CurrentControlSet\Enum\USB\VID_067B&PID_2303";

    // Returns the driver-registered COM port names that the OS currently reports as present.
    public static IReadOnlyList<string> FindConnectedPorts(IReadOnlyList<string> presentPorts)
    {
        // Both sets ignore case, so "com3" and "COM3" match and end up as a single upper-case
        // entry.
        var present = new HashSet<string>(presentPorts, StringComparer.OrdinalIgnoreCase);
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var usbKey = Registry.LocalMachine.OpenSubKey(ProlificUsbRegistryPath);
        if (usbKey is null)
        {
            // If the key is missing, no such adapter is registered, so the result is empty.
            return [];
        }

        foreach (var instanceName in usbKey.GetSubKeyNames())
        {
            using var paramsKey = usbKey.OpenSubKey($"{instanceName}\\Device Parameters");
            // Skips instances that lack a Device Parameters subkey or a string PortName value.
            if (paramsKey?.GetValue("PortName") is not string portName)
            {
                continue;
            }

            if (!present.Contains(portName))
            {
                continue;
            }

            candidates.Add(portName.ToUpperInvariant());
        }

        // Sorts by plain string order, so "COM10" comes before "COM3".
        return [.. candidates.Order(StringComparer.OrdinalIgnoreCase)];
    }
}
