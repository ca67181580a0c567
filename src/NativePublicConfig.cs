/*
 * Declares two immutable records: one holds the app, API, update and download addresses with a
 * version string, the other holds backend version details and a set of boolean feature flags.
 * Neither adds behavior beyond what C# records supply, such as value equality.
 */
using Microsoft.Win32;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using Orientation = System.Windows.Controls.Orientation;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;

namespace MelreVo;

/// <summary>
/// Positional record, so values are set at construction; only UpdateScriptUrl may be omitted.
/// </summary>
public sealed record NativePublicConfig(
    string AppUrl,
    string ApiUrl,
    string UpdateManifestUrl,
    string DownloadBaseUrl,
    string LatestDownloadUrl,
    string Version,
    string UpdateScriptUrl = ""
);

/// <summary>
/// Every parameter after ServerTime is optional and each flag defaults to false, so a result built
/// from just the first three values reports no features.
/// </summary>
public sealed record BackendVersionResult(
    string BackendVersion,
    string ApiVersion,
    string ServerTime,
    string ReleaseVersion = "",
    string[]? ReleaseNotes = null,
    string ReleasedAt = "",
    bool OrderContextSnapshotReplay = false,
    bool SafeOfflineTerminalHandoff = false,
    bool RecoverPriorTerminalApprovals = false,
    bool ClosedShadowReconciliation = false,
    bool IdempotentVehicleCreation = false,
    bool IdempotentDiscountOperations = false,
    bool KeyedOrderStart = false,
    bool IdempotentItemOperations = false,
    bool IdempotentInvoiceSnapshots = false,
    bool DurableDiscountRejection = false,
    bool NonterminalCloseProof = false,
    bool DurableVehicleRejections = false,
    bool LocalShiftEventJournal = false,
    bool IdempotentLocalCashMovements = false,
    bool LocalAdjustmentProof = false,
    bool LocalRecallProof = false,
    bool TerminalCloseProof = false
);
