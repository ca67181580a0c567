/*
 * Defines immutable record shapes for inspection checklist items, per-order inspection results,
 * recommendation items and order closeout details, plus one mutable row type that tracks whether a
 * recommendation is selected. The records only carry data, while the row class reports selection
 * changes through INotifyPropertyChanged so a bound view can reflect toggles.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Packaging;
using System.IO.Ports;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using QRCoder;

namespace MelreVo;

public sealed record InspectionChecklistItem(int Id, string ItemKey, string ItemLabel, int SortOrder, bool Active, string UpdatedAt = "");
public sealed record InspectionChecklistSettings(IReadOnlyList<InspectionChecklistItem> Items);
public sealed record OrderInspectionResult(string ItemKey, string ItemLabel, string ResultCode, string ResultLabel = "");
public sealed record OrderInspectionResults(IReadOnlyList<OrderInspectionResult> Items);
public sealed record RecommendationChecklistItem(string ItemKey, string ItemLabel, int SortOrder = 0);

/// <summary>
/// Only IsSelected can change after construction, so it is the only property that raises
/// PropertyChanged.
/// </summary>
public sealed class RecommendationSelectionRow : System.ComponentModel.INotifyPropertyChanged
{
    private bool isSelected;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public RecommendationSelectionRow(string itemKey, string itemLabel, bool selected = false)
    {
        ItemKey = itemKey;
        ItemLabel = itemLabel;
        // Assigning the backing field directly means the initial selection raises no change event.
        isSelected = selected;
    }

    public string ItemKey { get; }
    public string ItemLabel { get; }
    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // Setting the current value again returns early, so listeners are notified only on a
            // real change.
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}

public sealed record OrderRecommendationResult(string ItemKey, string ItemLabel);
/// <summary>
/// Recommendations and Payments default to null rather than to empty lists, so readers must handle
/// null.
/// </summary>
public sealed record OrderCloseoutDetails(
    IReadOnlyList<OrderInspectionResult> Items,
    IReadOnlyList<OrderRecommendationResult>? Recommendations = null,
    string ReceiptNotes = "",
    string PrivateComments = "",
    IReadOnlyList<PaymentLineResult>? Payments = null);
