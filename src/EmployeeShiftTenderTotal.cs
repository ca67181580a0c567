/*
 * Holds one immutable value that pairs a method name and its method type with an order count and a
 * decimal total.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Ports;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Printing;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using QRCoder;
using WebViewWpf = Microsoft.Web.WebView2.Wpf;
using BitConverter = System.BitConverter;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;

namespace MelreVo;

/// <summary>
/// As a positional record, it gets init-only properties, a constructor that takes the four values
/// in this order, and value equality. Two instances with the same Method, MethodType, Orders and
/// Total therefore compare equal and hash alike. A with-expression gives a changed copy, and the
/// decimal Total adds up without binary rounding.
/// </summary>
public sealed record EmployeeShiftTenderTotal(string Method, string MethodType, int Orders, decimal Total);
