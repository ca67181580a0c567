/*
 * StoreShiftOverlayView is a plain UserControl. StoreShiftWorkflow holds the overlay's view-model
 * state. A single closing flag and the last status decide every label, the schedule and the
 * expected-cash text. Open, UpdateStatus and Close change that state and then call
 * RefreshPresentation, so the computed properties notify their bindings.
 */
using MelreVo;
using System.Windows;
using System.Windows.Controls;

namespace MelreVo
{
    public partial class StoreShiftOverlayView : UserControl
    {
        public StoreShiftOverlayView()
        {
            InitializeComponent();
        }
    }

    public sealed class StoreShiftWorkflow : ObservableViewModel
    {
        /// <summary>
        /// The setters turn null into an empty string, so the bindings never receive null.
        /// </summary>
        private string amountText = ""; private string message = ""; private bool closing; private StoreShiftStatus? status;
        public string AmountText { get => amountText; set => SetProperty(ref amountText, value ?? ""); }
        public string Message { get => message; set => SetProperty(ref message, value ?? ""); }
        public string Eyebrow => closing ? "CLOSE SHIFT" : "OPEN SHIFT";
        public string Title => closing ? "Count the cash drawer" : "Enter starting drawer cash";
        public string Subtitle => closing ? "Count all cash physically in the drawer. SyviDex POS will calculate the over / short amount and preserve the closeout." : "This is the first login during today’s store hours. Enter the cash already in the drawer before sales begin.";
        public string AmountLabel => closing ? "Counted Drawer Cash ($)" : "Starting Drawer Cash ($)";
        public string SubmitText => closing ? "Close Shift" : "Open Shift";
        /// <summary>
        /// Without a status, fixed default hours are shown. Otherwise the location and its
        /// formatted hours are used.
        /// </summary>
        public string ScheduleText => status == null ? "Default hours: 6:00 AM–11:00 PM" : $"{status.LocationName} · {FormatTime(status.OpenTime)}–{FormatTime(status.CloseTime)}";
        /// <summary>
        /// Expected cash is shown only while closing with a known status.
        /// </summary>
        public string ExpectedText => closing && status != null ? $"Expected drawer cash: {status.ExpectedCash:C}" : "Opening cash may be $0.00.";
        /// <summary>
        /// An open prefills "0.00". A close starts blank so the cashier must type a count.
        /// </summary>
        public void Open(bool isClosing, StoreShiftStatus? currentStatus) { closing = isClosing; status = currentStatus; AmountText = closing ? "" : "0.00"; Message = status?.Message ?? ""; RefreshPresentation(); }
        public void UpdateStatus(StoreShiftStatus currentStatus) { status = currentStatus; RefreshPresentation(); }
        public void Close() { Message = ""; closing = false; status = null; RefreshPresentation(); }
        private void RefreshPresentation()
        {
            OnPropertyChanged(nameof(Eyebrow)); OnPropertyChanged(nameof(Title)); OnPropertyChanged(nameof(Subtitle)); OnPropertyChanged(nameof(AmountLabel));
            OnPropertyChanged(nameof(SubmitText)); OnPropertyChanged(nameof(ScheduleText)); OnPropertyChanged(nameof(ExpectedText));
        }
        /// <summary>
        /// Accepts 24-hour "HH:mm" or "HH:mm:ss". For example, "14:30" becomes "2:30 PM" under
        /// en-US. Text that cannot be parsed is returned unchanged.
        /// </summary>
        private static string FormatTime(string value) => DateTime.TryParseExact(value, ["HH:mm", "HH:mm:ss"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var time) ? time.ToString("h:mm tt", System.Globalization.CultureInfo.CurrentCulture) : value;
    }
}
