namespace MelreVo;

/// <summary>
/// Shown while the station switches to another environment; while it is visible the window takes
/// no other input.
/// </summary>
public sealed class EnvironmentSwitchWorkflow : ObservableViewModel
{
    private bool isVisible;

    public bool IsVisible
    {
        get => isVisible;
        set => SetProperty(ref isVisible, value);
    }
}
