using System.Windows.Controls.Primitives;

namespace MelreVo;

/// <summary>
/// Gives every button in the application the same touch feedback: while a finger or the mouse
/// holds it down, the button shrinks slightly about its centre, and it springs back on release.
/// Buttons that already carry their own render transform are left as they are.
/// </summary>
public static class ButtonPressFeedback
{
    private const double PressedScale = 0.96;
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ButtonBase, ScaleTransform> Pressed = new();
    private static bool installed;

    public static void Install()
    {
        // Class handlers are process-wide, so a second call would double every press.
        if (installed)
        {
            return;
        }

        installed = true;
        EventManager.RegisterClassHandler(typeof(ButtonBase), UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((sender, _) => Press(sender)), true);
        EventManager.RegisterClassHandler(typeof(ButtonBase), UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>((sender, _) => Press(sender)), true);
        EventManager.RegisterClassHandler(typeof(ButtonBase), UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler((sender, _) => Release(sender)), true);
        EventManager.RegisterClassHandler(typeof(ButtonBase), UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>((sender, _) => Release(sender)), true);
        EventManager.RegisterClassHandler(typeof(ButtonBase), UIElement.MouseLeaveEvent, new MouseEventHandler((sender, _) => Release(sender)), true);
        EventManager.RegisterClassHandler(typeof(ButtonBase), UIElement.LostMouseCaptureEvent, new MouseEventHandler((sender, _) => Release(sender)), true);
    }

    private static void Press(object sender)
    {
        if (sender is not ButtonBase { IsEnabled: true } button
            || !(button.RenderTransform is null || button.RenderTransform == Transform.Identity || Pressed.TryGetValue(button, out _)))
        {
            return;
        }

        var scale = new ScaleTransform(PressedScale, PressedScale);
        Pressed.AddOrUpdate(button, scale);
        button.RenderTransformOrigin = new Point(0.5, 0.5);
        button.RenderTransform = scale;
    }

    private static void Release(object sender)
    {
        // Only the transform set on press is removed, never one the layout set meanwhile.
        if (sender is ButtonBase button && Pressed.TryGetValue(button, out var scale))
        {
            Pressed.Remove(button);
            if (ReferenceEquals(button.RenderTransform, scale))
            {
                button.RenderTransform = Transform.Identity;
            }
        }
    }
}
