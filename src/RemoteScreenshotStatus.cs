/*
 * Holds the outcome of a remote screenshot request as an immutable value: whether it succeeded or
 * is still pending, its status and id, the requester, device and station, its expiry and a
 * message.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Packaging;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.IO.Ports;
using System.Xml.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;

namespace MelreVo;

/// <summary>
/// Only Ok, Pending, Status and RequestId must be given; the other fields default to empty strings
/// or zero. Being a record, two instances are equal when every field matches.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed record RemoteScreenshotStatus(bool Ok, bool Pending, string Status, int RequestId, string RequesterName = "", string DeviceName = "", string StationName = "", string ExpiresAt = "", int ExpiresInSeconds = 0, string Message = "");

