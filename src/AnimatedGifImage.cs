/*
 * Plays an animated GIF from an application pack resource inside a WPF Image control. Setting
 * ResourcePath decodes all frames and their delays up front and shows the first frame. A
 * background-priority DispatcherTimer then steps through the frames, resetting its interval to
 * each frame's delay. The timer runs only while the control is loaded and the GIF has two or more
 * frames; Unloaded stops it and Loaded resumes from the current frame.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Threading;

namespace MelreVo;

public sealed class AnimatedGifImage : Image
{
    public static readonly DependencyProperty ResourcePathProperty = DependencyProperty.Register(
        nameof(ResourcePath),
        typeof(string),
        typeof(AnimatedGifImage),
        new PropertyMetadata(string.Empty, OnResourcePathChanged));

    private readonly DispatcherTimer timer = new(DispatcherPriority.Background);
    private IReadOnlyList<BitmapFrame> frames = Array.Empty<BitmapFrame>();
    private IReadOnlyList<TimeSpan> frameDurations = Array.Empty<TimeSpan>();
    private int frameIndex;

    public AnimatedGifImage()
    {
        Loaded += (_, _) => StartAnimation();
        Unloaded += (_, _) => timer.Stop();
        timer.Tick += (_, _) => AdvanceFrame();
    }

    public string ResourcePath
    {
        get => (string)GetValue(ResourcePathProperty);
        set => SetValue(ResourcePathProperty, value);
    }

    private static void OnResourcePathChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is AnimatedGifImage image)
        {
            image.LoadFrames();
        }
    }

    private void LoadFrames()
    {
        // Reset everything first, so a blank or unresolvable path leaves an empty control with no
        // timer ticking over stale frames.
        timer.Stop();
        frames = Array.Empty<BitmapFrame>();
        frameDurations = Array.Empty<TimeSpan>();
        frameIndex = 0;
        Source = null;

        if (string.IsNullOrWhiteSpace(ResourcePath))
        {
            return;
        }

        var relativePath = ResourcePath.TrimStart('/');
        var resourceInfo = Application.GetResourceStream(new Uri("pack://application:,,,/" + relativePath, UriKind.Absolute));
        if (resourceInfo?.Stream is null)
        {
            return;
        }

        using (resourceInfo.Stream)
        {
            // OnLoad caching reads the pixel data now, which lets the frames outlive the stream
            // disposed at the end of this using block.
            var decoder = new GifBitmapDecoder(
                resourceInfo.Stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            frames = decoder.Frames.ToArray();
            frameDurations = frames.Select(ReadFrameDuration).ToArray();
        }

        if (frames.Count == 0)
        {
            return;
        }

        Source = frames[0];
        StartAnimation();
    }

    private void StartAnimation()
    {
        // A single-frame GIF stays a still image. Before the control is loaded, the Loaded handler
        // starts the timer later.
        if (!IsLoaded || frames.Count < 2)
        {
            return;
        }

        timer.Interval = frameDurations[frameIndex];
        timer.Start();
    }

    private void AdvanceFrame()
    {
        if (frames.Count < 2)
        {
            timer.Stop();
            return;
        }

        // Wraps around, so with 3 frames index 2 goes back to 0.
        frameIndex = (frameIndex + 1) % frames.Count;
        Source = frames[frameIndex];
        timer.Interval = frameDurations[frameIndex];
    }

    private static TimeSpan ReadFrameDuration(BitmapFrame frame)
    {
        try
        {
            if (frame.Metadata is BitmapMetadata metadata &&
                metadata.GetQuery("/grctlext/Delay") is ushort delay)
            {
                // The GIF delay is in hundredths of a second, so a delay of 5 gives 50 ms. A delay
                // of 0 or 1 is raised to 20 ms.
                return TimeSpan.FromMilliseconds(Math.Max(20, delay * 10));
            }
        }
        catch
        {
        }

        // Frames with no readable delay, or whose metadata query throws, use 80 ms.
        return TimeSpan.FromMilliseconds(80);
    }
}
