/*
 * Builds, entirely in code, the modal prompt shown when the workstation clock check fails, with
 * Exit, Skip & Continue and Fix Now buttons. Show creates the window under its owner and blocks in
 * ShowDialog. It then returns the decision recorded by CloseWith, not the dialog's boolean result.
 * Every way of closing except Fix Now gives a false dialog result. Closing without pressing a
 * button leaves the default Exit decision.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelreVo;

public sealed class WorkstationClockPromptWindow : Window
{
    /// <summary>
    /// Defaults to Exit, so closing through the title bar or Alt+F4 counts as exiting.
    /// </summary>
    private WorkstationClockDecision decision = WorkstationClockDecision.Exit;

    private WorkstationClockPromptWindow(WorkstationClockCheck check)
    {
        Title = "Workstation date and time";
        Width = 760;
        // The width is fixed and the height follows the content, so the wrapped message and
        // warning decide the final height.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(248, 250, 252));
        FontFamily = new FontFamily("Segoe UI");

        var root = new StackPanel { Margin = new Thickness(30) };
        root.Children.Add(Text("WORKSTATION CLOCK", 12, FontWeights.Bold, Color.FromRgb(217, 119, 6)));
        root.Children.Add(Text("The workstation time needs attention", 28, FontWeights.Black,
            Color.FromRgb(15, 23, 42), new Thickness(0, 5, 0, 10)));
        // Shows the policy's message, which names the expected zone or says the time could not be
        // verified.
        root.Children.Add(Text(check.Message, 16, FontWeights.SemiBold, Color.FromRgb(71, 85, 105),
            new Thickness(0, 0, 0, 14)));

        var warning = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(255, 251, 235)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(252, 211, 77)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 22),
            Child = Text(
                "You may continue without changing Windows. Skipping does not correct the clock, so timestamps may remain inaccurate. " +
                "SyviDex will log the skip and show this warning again the next time the app starts.",
                14, FontWeights.SemiBold, Color.FromRgb(146, 64, 14))
        };
        root.Children.Add(warning);

        var buttons = new Grid();
        // Three equal star columns give the buttons equal widths, and the left margins on the
        // second and third buttons create the gaps.
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var exitButton = Button("Exit SyviDex", Brushes.White, new SolidColorBrush(Color.FromRgb(71, 85, 105)));
        // IsCancel would let Escape press this button. The PreviewKeyDown handler below also
        // catches Escape first and marks it handled.
        exitButton.IsCancel = true;
        // Automation ids give UI automation tools a stable handle that does not depend on the
        // caption text.
        AutomationProperties.SetAutomationId(exitButton, "SyviDex.Clock.Exit");
        exitButton.Click += (_, _) => CloseWith(WorkstationClockDecision.Exit);
        buttons.Children.Add(exitButton);

        var skipButton = Button("Skip & Continue", new SolidColorBrush(Color.FromRgb(255, 247, 237)),
            new SolidColorBrush(Color.FromRgb(154, 52, 18)));
        skipButton.Margin = new Thickness(12, 0, 0, 0);
        AutomationProperties.SetAutomationId(skipButton, "SyviDex.Clock.Skip");
        skipButton.Click += (_, _) => CloseWith(WorkstationClockDecision.SkipForThisStartup);
        Grid.SetColumn(skipButton, 1);
        buttons.Children.Add(skipButton);

        var fixButton = Button("Fix Now", new SolidColorBrush(Color.FromRgb(13, 148, 136)), Brushes.White);
        fixButton.Margin = new Thickness(12, 0, 0, 0);
        // IsDefault makes Enter trigger Fix Now.
        fixButton.IsDefault = true;
        AutomationProperties.SetAutomationId(fixButton, "SyviDex.Clock.Fix");
        fixButton.Click += (_, _) => CloseWith(WorkstationClockDecision.FixNow);
        Grid.SetColumn(fixButton, 2);
        buttons.Children.Add(fixButton);

        root.Children.Add(buttons);
        Content = root;
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CloseWith(WorkstationClockDecision.Exit);
            }
        };
    }

    public static WorkstationClockDecision Show(Window owner, WorkstationClockCheck check)
    {
        var window = new WorkstationClockPromptWindow(check) { Owner = owner };
        window.ShowDialog();
        // Read after ShowDialog returns. The window is closed by then, but its fields are still
        // readable.
        return window.decision;
    }

    private void CloseWith(WorkstationClockDecision value)
    {
        decision = value;
        // Assigning DialogResult closes the dialog, and only Fix Now is reported as true.
        DialogResult = value == WorkstationClockDecision.FixNow;
    }

    /// <summary>
    /// TextBlock factory with wrapping on and a zero margin when none is passed.
    /// </summary>
    private static TextBlock Text(
        string value,
        double size,
        FontWeight weight,
        Color color,
        Thickness? margin = null) => new()
    {
        Text = value,
        FontSize = size,
        FontWeight = weight,
        Foreground = new SolidColorBrush(color),
        TextWrapping = TextWrapping.Wrap,
        Margin = margin ?? new Thickness()
    };

    /// <summary>
    /// Shared button styling, where callers supply only the caption and colours.
    /// </summary>
    private static Button Button(string text, Brush background, Brush foreground) => new()
    {
        Content = text,
        MinHeight = 56,
        Padding = new Thickness(18, 11, 18, 11),
        FontSize = 15,
        FontWeight = FontWeights.Bold,
        Background = background,
        Foreground = foreground,
        BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
        BorderThickness = new Thickness(1),
        Cursor = Cursors.Hand
    };
}
