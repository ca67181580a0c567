using System.Windows;

namespace MelreVo;

/// <summary>
/// Asks staff whether a sticker is printed. Closing the dialog without choosing skips the print.
/// </summary>
public partial class StickerPrintDecisionWindow : Window
{
    private StickerPrintDecision decision = StickerPrintDecision.Skip;

    private StickerPrintDecisionWindow(MainWindow owner, string heading, string message, string printText)
    {
        InitializeComponent();
        Title = heading;
        HeadingText.Text = heading;
        MessageText.Text = message;
        PrintButton.Content = printText;
        // An owner that is not shown yet cannot own the dialog; it then centres on the screen.
        if (owner.IsLoaded)
        {
            Owner = owner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }

    /// <summary>
    /// Asked before a sticker is printed again for an order that already has one; outdated means
    /// the order changed since that sticker.
    /// </summary>
    public static StickerPrintDecision AskReprint(MainWindow owner, bool outdated) =>
        Ask(new StickerPrintDecisionWindow(
            owner,
            "Sticker already printed",
            outdated
                ? "A sticker was already printed for this order, but the order has changed since. Print an updated sticker?"
                : "A sticker was already printed for this order. Print it again?",
            outdated ? "Print updated sticker" : "Print again"));

    public static StickerPrintDecision AskRetry(MainWindow owner) =>
        Ask(new StickerPrintDecisionWindow(
            owner,
            "Sticker did not print",
            "The sticker could not be sent to the printer. Check the sticker printer, then try again.",
            "Try again"));

    private static StickerPrintDecision Ask(StickerPrintDecisionWindow dialog)
    {
        dialog.ShowDialog();
        return dialog.decision;
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        decision = StickerPrintDecision.Print;
        DialogResult = true;
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        decision = StickerPrintDecision.Skip;
        DialogResult = false;
    }
}
