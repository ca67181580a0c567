/*
 * Holds the display state of a splash screen, a busy indicator with its text, and an optional
 * business logo as WPF Visibility values for binding. The Visibility properties are computed and
 * have no setters, so whatever changes their source raises their notifications.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace MelreVo;

public sealed class ApplicationStatusWorkflow : ObservableViewModel
{
    private bool splashVisible;
    private bool busy;
    private string busyText = "Loading";

    public bool SplashVisible
    {
        get => splashVisible;
        // SplashVisibility is notified only when SetProperty reports a change.
        set { if (SetProperty(ref splashVisible, value)) OnPropertyChanged(nameof(SplashVisibility)); }
    }
    public bool Busy
    {
        get => busy;
        set { if (SetProperty(ref busy, value)) OnPropertyChanged(nameof(BusyVisibility)); }
    }
    public string BusyText
    {
        get => busyText;
        // Null or blank input falls back to "Loading", and "  Saving  " is stored as "Saving".
        set => SetProperty(ref busyText, string.IsNullOrWhiteSpace(value) ? "Loading" : value.Trim());
    }
    public Visibility SplashVisibility => SplashVisible ? Visibility.Visible : Visibility.Collapsed;
    private ImageSource? businessLogoSource;
    public ImageSource? BusinessLogoSource => businessLogoSource;
    public Visibility BusinessLogoVisibility => businessLogoSource is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility DefaultLogoVisibility => businessLogoSource is null ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// This is the only way to change the logo, and all three dependent properties are notified.
    /// Passing null shows the default logo again.
    /// </summary>
    public void SetBusinessLogo(ImageSource? image)
    {
        businessLogoSource = image;
        OnPropertyChanged(nameof(BusinessLogoSource));
        OnPropertyChanged(nameof(BusinessLogoVisibility));
        OnPropertyChanged(nameof(DefaultLogoVisibility));
    }
    public Visibility BusyVisibility => Busy ? Visibility.Visible : Visibility.Collapsed;
}
