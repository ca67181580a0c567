namespace MelreVo;

/// <summary>
/// The breakdown opened from the F1 daily summary. While it is open it follows the summary's
/// timed refreshes.
/// </summary>
public sealed class F1TransactionBreakdownWorkflow : ObservableViewModel
{
    private bool isOpen;
    private string kind = "";
    private ShiftSummary? summary;

    public bool IsOpen
    {
        get => isOpen;
        private set => SetProperty(ref isOpen, value);
    }

    /// <summary>
    /// "sales" or "transactions": which of the summary's totals is broken down.
    /// </summary>
    public string Kind
    {
        get => kind;
        private set => SetProperty(ref kind, value);
    }

    public ShiftSummary? Summary
    {
        get => summary;
        private set => SetProperty(ref summary, value);
    }

    public void Open(string breakdownKind, ShiftSummary current)
    {
        Kind = breakdownKind;
        Summary = current;
        IsOpen = true;
    }

    /// <summary>
    /// A closed breakdown ignores the refresh, so it reopens from the summary current at that
    /// time.
    /// </summary>
    public void RefreshIfOpen(ShiftSummary? latest)
    {
        if (IsOpen && latest is not null)
        {
            Summary = latest;
        }
    }

    public void Close()
    {
        IsOpen = false;
        Kind = "";
        Summary = null;
    }
}
