/*
 * Holds the bindable state for a WPF shell's splash screen, busy indicator, business title and
 * logo, and turns flags and null checks into Visibility values. Each setter raises a change
 * notification for itself and also for the derived Visibility property that reads the same field,
 * so bindings to those computed properties refresh too.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace MelreVo
{
    public sealed class ApplicationStatusWorkflow : ObservableViewModel
    {
        private ImageSource? businessLogoSource;
        private bool splashVisible;
        private bool busy;
        private string businessDisplayTitle = "PitPro POS";
        private string busyText = "Loading";

        public bool SplashVisible
        {
            get => splashVisible;
            set
            {
                if (SetProperty(ref splashVisible, value))
                {
                    OnPropertyChanged(nameof(SplashVisibility));
                }
            }
        }

        public bool Busy
        {
            get => busy;
            set
            {
                if (SetProperty(ref busy, value))
                {
                    OnPropertyChanged(nameof(BusyVisibility));
                }
            }
        }

        public string BusyText
        {
            get => busyText;
            // Blank or whitespace-only text falls back to "Loading", and other text is trimmed, so
            // "  Saving " is stored as "Saving".
            set => SetProperty(ref busyText, string.IsNullOrWhiteSpace(value) ? "Loading" : value.Trim());
        }

        public Visibility SplashVisibility => SplashVisible ? Visibility.Visible : Visibility.Collapsed;
        public ImageSource? BusinessLogoSource => businessLogoSource;
        public string BusinessDisplayTitle => businessDisplayTitle;

        public void SetBusinessDisplayTitle(string? title)
        {
            // BusinessDisplayTitle has no setter, so its name is passed here for the notification,
            // and BusinessDisplayTitleCache supplies the effective title.
            SetProperty(ref businessDisplayTitle, BusinessDisplayTitleCache.EffectiveTitle(title), nameof(BusinessDisplayTitle));
        }

        public Visibility BusinessLogoVisibility => businessLogoSource is not null ? Visibility.Visible : Visibility.Collapsed;
        public Visibility DefaultLogoVisibility => businessLogoSource is not null ? Visibility.Collapsed : Visibility.Visible;

        public void SetBusinessLogo(ImageSource? image)
        {
            // The field is set directly rather than through SetProperty, so all three logo
            // notifications fire even when the same image is set again.
            businessLogoSource = image;
            OnPropertyChanged(nameof(BusinessLogoSource));
            OnPropertyChanged(nameof(BusinessLogoVisibility));
            OnPropertyChanged(nameof(DefaultLogoVisibility));
        }

        public Visibility BusyVisibility => Busy ? Visibility.Visible : Visibility.Collapsed;
    }
}
