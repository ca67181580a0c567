namespace MelreVo;

public static class DocumentPreviewZoomPolicy
{
    /// <summary>
    /// Room kept beside the page for the viewer's padding and vertical scroll bar.
    /// </summary>
    private const double ViewerChromeWidth = 40d;

    /// <summary>
    /// The zoom percent at which the page fills the viewer's width, whole percents from 25 to 200.
    /// Before layout, when either width is not known yet, the page shows at 100 percent.
    /// </summary>
    public static double FitWidthPercent(double viewerWidth, double pageWidth)
    {
        if (!double.IsFinite(viewerWidth) || !double.IsFinite(pageWidth) || viewerWidth <= 0 || pageWidth <= 0)
        {
            return 100d;
        }

        var percent = Math.Floor((viewerWidth - ViewerChromeWidth) / pageWidth * 100d);
        return Math.Clamp(percent, 25d, 200d);
    }
}
