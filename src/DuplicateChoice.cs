/*
 * A plain enum of three choices for handling a duplicate. It has no behavior of its own, so any
 * meaning comes from the code that switches on it.
 */
using System.Windows.Media;
using System.Windows.Navigation;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Printing;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WinApplication = global::System.Windows.Application;
using WinBrush = global::System.Windows.Media.Brush;
using WinBrushes = global::System.Windows.Media.Brushes;
using WinButton = global::System.Windows.Controls.Button;
using WinCheckBox = global::System.Windows.Controls.CheckBox;
using WinControl = global::System.Windows.Controls.Control;
using WinClipboard = global::System.Windows.Clipboard;
using WinColor = global::System.Windows.Media.Color;
using WinColorConverter = global::System.Windows.Media.ColorConverter;
using WinComboBox = global::System.Windows.Controls.ComboBox;
using WinComboBoxItem = global::System.Windows.Controls.ComboBoxItem;
using WinCursors = global::System.Windows.Input.Cursors;
using WinFontFamily = global::System.Windows.Media.FontFamily;
using WinFontStyles = global::System.Windows.FontStyles;
using WinGrid = global::System.Windows.Controls.Grid;
using WinImage = global::System.Windows.Controls.Image;
using WinKeyEventArgs = global::System.Windows.Input.KeyEventArgs;
using WinMouse = global::System.Windows.Input.Mouse;
using WinMouseEventArgs = global::System.Windows.Input.MouseEventArgs;
using WinMouseWheelEventArgs = global::System.Windows.Input.MouseWheelEventArgs;
using WinPanel = global::System.Windows.Controls.Panel;
using WinRequestNavigateEventArgs = global::System.Windows.Navigation.RequestNavigateEventArgs;
using WinStackPanel = global::System.Windows.Controls.StackPanel;
using WinTextBlock = global::System.Windows.Controls.TextBlock;
using WinTextBox = global::System.Windows.Controls.TextBox;
using WinToolTipService = global::System.Windows.Controls.ToolTipService;
using WinWrapPanel = global::System.Windows.Controls.WrapPanel;

namespace MelreVo;

/// <summary>
/// Members take the implicit values 0, 1 and 2 in declaration order, so reordering them changes any
/// stored or cast numeric value.
/// </summary>
internal enum DuplicateChoice
{
    /// <summary>
    /// Value 0 is also default(DuplicateChoice), so an unassigned field or a zero cast reads as
    /// Replace, not Cancel.
    /// </summary>
    Replace,
    KeepBoth,
    /// <summary>
    /// Casting an integer outside 0 to 2 still yields a DuplicateChoice value, and that value
    /// matches none of these members.
    /// </summary>
    Cancel
}
