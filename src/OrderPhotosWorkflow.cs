using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace MelreVo;

/// <summary>
/// Holds the photos of one order: the tiles, the load state of the latest lookup and the photo
/// opened full size. Each load gets a generation, so results of an older load or of a load
/// overtaken by a reset are recognised and dropped.
/// </summary>
public sealed class OrderPhotosWorkflow : ObservableViewModel
{
    private long generation;
    private int orderId;
    private bool loading;
    private bool lookupReturnedEmpty;
    private string statusText = "";
    private OrderPhotoTile? selectedTile;

    public ObservableCollection<OrderPhotoTile> Tiles { get; } = new();

    /// <summary>
    /// The order whose photos the tiles belong to, or 0 when nothing is loaded.
    /// </summary>
    public int OrderId
    {
        get => orderId;
        private set => SetProperty(ref orderId, value);
    }

    public bool Loading
    {
        get => loading;
        private set
        {
            if (SetProperty(ref loading, value))
            {
                OnPropertyChanged(nameof(LoadingVisibility));
            }
        }
    }

    /// <summary>
    /// True once a lookup for <see cref="OrderId"/> finished and found no photos.
    /// </summary>
    public bool LookupReturnedEmpty
    {
        get => lookupReturnedEmpty;
        private set => SetProperty(ref lookupReturnedEmpty, value);
    }

    /// <summary>
    /// Set by an empty or failed lookup; while it is set the same order is not looked up again.
    /// </summary>
    public string StatusText
    {
        get => statusText;
        private set
        {
            if (SetProperty(ref statusText, value))
            {
                OnPropertyChanged(nameof(StatusVisibility));
            }
        }
    }

    public Visibility LoadingVisibility => Loading ? Visibility.Visible : Visibility.Collapsed;
    public Visibility StatusVisibility => string.IsNullOrWhiteSpace(StatusText) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility OverlayVisibility => selectedTile is null ? Visibility.Collapsed : Visibility.Visible;
    public ImageSource? SelectedImage => selectedTile?.Image;

    /// <summary>
    /// Example: the second of three tiles gives "Photo 2 of 3".
    /// </summary>
    public string SelectedTitle => selectedTile is null
        ? ""
        : $"Photo {Tiles.IndexOf(selectedTile) + 1} of {Tiles.Count}";

    /// <summary>
    /// Starts a lookup for the order: earlier tiles, status and open photo are dropped, and the
    /// returned generation identifies this load.
    /// </summary>
    public long BeginLoad(int orderId)
    {
        generation++;
        Tiles.Clear();
        CloseOverlay();
        OrderId = orderId;
        LookupReturnedEmpty = false;
        StatusText = "";
        Loading = true;
        return generation;
    }

    public bool IsCurrent(long loadGeneration) => loadGeneration == generation;

    public void Complete(long loadGeneration, bool emptyResult)
    {
        if (!IsCurrent(loadGeneration))
        {
            return;
        }

        LookupReturnedEmpty = emptyResult;
        StatusText = emptyResult ? "No photos were taken for this order." : "";
        Loading = false;
    }

    public void Fail(long loadGeneration)
    {
        if (!IsCurrent(loadGeneration))
        {
            return;
        }

        LookupReturnedEmpty = false;
        StatusText = "Photos could not be loaded.";
        Loading = false;
    }

    public void Finish(long loadGeneration)
    {
        if (IsCurrent(loadGeneration))
        {
            Loading = false;
        }
    }

    /// <summary>
    /// Forgets the order's photos. The generation moves on, so a load still running is ignored
    /// when it returns.
    /// </summary>
    public void Reset()
    {
        generation++;
        Tiles.Clear();
        CloseOverlay();
        OrderId = 0;
        LookupReturnedEmpty = false;
        StatusText = "";
        Loading = false;
    }

    public void Open(OrderPhotoTile tile)
    {
        selectedTile = tile;
        NotifyOverlay();
    }

    public void CloseOverlay()
    {
        selectedTile = null;
        NotifyOverlay();
    }

    private void NotifyOverlay()
    {
        OnPropertyChanged(nameof(OverlayVisibility));
        OnPropertyChanged(nameof(SelectedImage));
        OnPropertyChanged(nameof(SelectedTitle));
    }
}
