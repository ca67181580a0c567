/*
 * Three answers to a workstation clock prompt. With no explicit values, Exit is 0 and also the
 * enum's default, so an unset or zero-cast decision means Exit.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using MessageBox = global::System.Windows.MessageBox;
using MessageBoxButton = global::System.Windows.MessageBoxButton;
using MessageBoxImage = global::System.Windows.MessageBoxImage;
using MessageBoxResult = global::System.Windows.MessageBoxResult;
using WinButton = global::System.Windows.Controls.Button;
using WinFontWeights = global::System.Windows.FontWeights;
using WinStackPanel = global::System.Windows.Controls.StackPanel;
using WinTextBlock = global::System.Windows.Controls.TextBlock;

namespace MelreVo;

public enum WorkstationClockDecision
{
    Exit,
    SkipForThisStartup,
    FixNow
}
