/*
 * Sets the namespaces visible to every file in the project, and adds a `Path` alias so that name
 * always means `System.IO.Path`. It then declares immutable records that carry data between
 * components: barcode scanner settings, an update manifest, and pages of operational sync data.
 * The CA1416 platform-compatibility warning is turned off around these declarations.
 */
global using System;
global using System.Collections;
global using System.ComponentModel;
global using System.Collections.Concurrent;
global using System.Collections.Generic;
global using System.Collections.ObjectModel;
global using System.Data;
global using System.Diagnostics;
global using System.Globalization;
global using System.IO;
global using Path = System.IO.Path;
global using System.IO.Compression;
global using System.IO.Packaging;
global using System.IO.Pipes;
global using System.IO.Ports;
global using System.Linq;
global using System.Net;
global using System.Net.Http;
global using System.Net.Http.Json;
global using System.Net.NetworkInformation;
global using System.Net.Security;
global using System.Net.WebSockets;
global using System.Runtime.InteropServices;
global using System.Security.Cryptography;
global using System.Security.Cryptography.X509Certificates;
global using System.Security.Principal;
global using System.Text;
global using System.Text.Encodings.Web;
global using System.Text.Json;
global using System.Text.RegularExpressions;
global using System.Threading.Channels;
global using System.Threading;
global using System.Windows;
global using System.Windows.Automation;
global using System.Windows.Automation.Peers;
global using System.Windows.Automation.Provider;
global using System.Windows.Controls;
global using System.Windows.Controls.Primitives;
global using System.Windows.Data;
global using System.Windows.Documents;
global using System.Windows.Ink;
global using System.Windows.Input;
global using System.Windows.Interop;
global using System.Windows.Markup;
global using System.Windows.Media;
global using System.Windows.Media.Animation;
global using System.Windows.Media.Effects;
global using System.Windows.Media.Imaging;
global using System.Windows.Navigation;
global using System.Windows.Shapes;
global using Microsoft.Data.Sqlite;
global using Microsoft.Win32;
global using Microsoft.Web.WebView2.Core;
global using Microsoft.Web.WebView2.Wpf;

#pragma warning disable CA1416
namespace MelreVo;

/// <summary>
/// Every parameter has a default, so `new BarcodeScannerSettings()` yields a disabled scanner with
/// an empty device path and empty identifiers.
/// </summary>
public sealed record BarcodeScannerSettings(
    bool Enabled = false,
    string DevicePath = "",
    string VendorId = "",
    string ProductId = "",
    string DisplayName = "",
    string ScannerFamily = "");

/// <summary>
/// The first five values are required, while the signing fields default to "unsigned" with empty
/// thumbprint, subject, URL and hash. Record equality compares `ReleaseNotes` by array reference,
/// not by content.
/// </summary>
public sealed record UpdateManifest(
    string Version,
    bool Mandatory,
    string DownloadUrl,
    string Sha256,
    string[] ReleaseNotes,
    string UpdateScriptUrl = "",
    string SigningStatus = "unsigned",
    string SigningThumbprint = "",
    string SigningSubject = "",
    string SigningCertificateUrl = "",
    string SigningCertificateSha256 = "");

/// <summary>
/// A `JsonElement` stays readable only while the `JsonDocument` it came from is alive, unless it
/// was produced by `Clone()`.
/// </summary>
public sealed record OperationalSyncRecord(
    long Id,
    string UpdatedAt,
    JsonElement Payload);

/// <summary>
/// Holds one entity's records together with the next `UpdatedAt`/`Id` pair and a `HasMore` flag.
/// </summary>
public sealed record OperationalSyncPage(
    string Entity,
    IReadOnlyList<OperationalSyncRecord> Records,
    string NextUpdatedAt,
    long NextId,
    bool HasMore);

/// <summary>
/// Has the same shape as `OperationalSyncPage`, but carries only ids and a single `NextId`, with no
/// timestamps or payloads.
/// </summary>
public sealed record OperationalSyncIdPage(
    string Entity,
    IReadOnlyList<long> Ids,
    long NextId,
    bool HasMore);
#pragma warning restore CA1416
