using System.Windows.Media;

namespace MelreVo;

/// <summary>
/// One photo saved on an order.
/// </summary>
public sealed record OrderPhotoSummary(int Id);

/// <summary>
/// One thumbnail in the order photo strip. A tile starts loading with no image; it ends with the
/// decoded image or with HasError set.
/// </summary>
public sealed class OrderPhotoTile(OrderPhotoSummary photo) : ObservableViewModel
{
    private ImageSource? image;
    private bool isLoading = true;
    private bool hasError;

    public int Id => photo.Id;

    public ImageSource? Image
    {
        get => image;
        set => SetProperty(ref image, value);
    }

    public bool IsLoading
    {
        get => isLoading;
        set => SetProperty(ref isLoading, value);
    }

    public bool HasError
    {
        get => hasError;
        set => SetProperty(ref hasError, value);
    }
}
