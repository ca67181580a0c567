/*
 * View model for a paged list of fleet accounts, plus the row record that formats each account for
 * display. A caller starts a load with BeginSearch, or with BeginMore for the next page, and
 * finishes it with Complete or Fail. Reset returns to an idle, empty state. IsLoading, HasMore and
 * the row count drive computed Visibility properties, and each state change re-raises their
 * notifications so bound views refresh. Rows are built by FleetAccountDirectoryRow.From, which
 * falls back through profile fields to placeholders so that no display field is blank.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace MelreVo;

public sealed class FleetAccountDirectoryWorkflow : ObservableViewModel
{
    public const int PageSize = 10;

    private string searchText = "";

    /// <summary>
    /// Trimmed query of the current or last load. It is kept apart from SearchText so that typing
    /// in the box does not change the status messages until a new search begins.
    /// </summary>
    private string appliedQuery = "";

    private string statusText = "Loading fleet accounts…";

    private bool isLoading;

    private bool hasMore;

    public ObservableCollection<FleetAccountDirectoryRow> Accounts { get; } = [];

    public string SearchText
    {
        get => searchText;
        set => SetProperty(ref searchText, value);
    }

    public string AppliedQuery
    {
        get => appliedQuery;
        private set => SetProperty(ref appliedQuery, value);
    }

    public string StatusText
    {
        get => statusText;
        private set => SetProperty(ref statusText, value);
    }

    public bool IsLoading
    {
        get => isLoading;
        private set
        {
            // CanSearch and the two visibilities derive from IsLoading, so they are announced only
            // when the value actually changes.
            if (SetProperty(ref isLoading, value))
            {
                OnPropertyChanged(nameof(CanSearch));
                OnPropertyChanged(nameof(LoadingVisibility));
                OnPropertyChanged(nameof(ViewMoreVisibility));
            }
        }
    }

    public bool HasMore
    {
        get => hasMore;
        private set
        {
            if (SetProperty(ref hasMore, value))
            {
                OnPropertyChanged(nameof(ViewMoreVisibility));
            }
        }
    }

    public bool CanSearch => !IsLoading;

    /// <summary>
    /// The empty message shows only when idle with no rows, so it stays hidden while a load is
    /// running.
    /// </summary>
    public Visibility EmptyVisibility => IsLoading || Accounts.Count > 0
        ? Visibility.Collapsed
        : Visibility.Visible;

    public Visibility LoadingVisibility => IsLoading ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ViewMoreVisibility
    {
        get
        {
            return HasMore && !IsLoading ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public void BeginSearch(string query)
    {
        // Null becomes empty and whitespace is trimmed. For example, "  acme " is stored as
        // "acme", and an all-blank query gets the unfiltered status text.
        AppliedQuery = (query ?? "").Trim();
        Accounts.Clear();
        HasMore = false;
        StatusText = string.IsNullOrWhiteSpace(AppliedQuery)
            ? "Loading fleet accounts…"
            : $"Searching for \u201c{AppliedQuery}\u201d…";
        IsLoading = true;
        NotifyCollectionState();
    }

    public void Reset(string query = "")
    {
        SearchText = query;
        AppliedQuery = "";
        Accounts.Clear();
        HasMore = false;
        IsLoading = false;
        StatusText = "Ready to load fleet accounts";
        NotifyCollectionState();
    }

    public void BeginMore()
    {
        // Existing rows and AppliedQuery are kept. With 10 rows listed, the status reads "Loading
        // more accounts… 10 shown".
        IsLoading = true;
        StatusText = $"Loading more accounts… {Accounts.Count:N0} shown";
        NotifyCollectionState();
    }

    public void Complete(
        FleetAccountPage page,
        bool append)
    {
        // A non-append completion replaces the list; an appended page keeps the earlier rows.
        if (!append)
        {
            Accounts.Clear();
        }

        foreach (var account in page.Accounts)
        {
            // Accounts whose Id is already listed are skipped, so overlapping pages do not produce
            // duplicate rows.
            if (Accounts.All(existing => existing.Account.Id != account.Id))
            {
                Accounts.Add(FleetAccountDirectoryRow.From(account));
            }
        }

        HasMore = page.HasMore;
        IsLoading = false;
        // HasMore is set first, so these arms see the new page's value. For example, 25 rows with
        // more available gives "25 accounts shown · more available".
        StatusText = Accounts.Count switch
        {
            0 when string.IsNullOrWhiteSpace(AppliedQuery) => "No fleet accounts yet",
            0 => $"No accounts match \u201c{AppliedQuery}\u201d",
            1 when HasMore => "1 account shown · more available",
            1 => "1 account shown",
            _ when HasMore => $"{Accounts.Count:N0} accounts shown · more available",
            _ => $"{Accounts.Count:N0} accounts shown",
        };
        NotifyCollectionState();
    }

    /// <summary>
    /// Rows already loaded stay in place, but View more is hidden. A blank message falls back to
    /// the generic text.
    /// </summary>
    public void Fail(string message)
    {
        IsLoading = false;
        HasMore = false;
        StatusText = string.IsNullOrWhiteSpace(message)
            ? "Fleet accounts could not be loaded."
            : message;
        NotifyCollectionState();
    }

    /// <summary>
    /// EmptyVisibility depends on Accounts.Count, which has no setter to raise it, so every state
    /// change calls this method.
    /// </summary>
    private void NotifyCollectionState()
    {
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(ViewMoreVisibility));
        OnPropertyChanged(nameof(LoadingVisibility));
    }
}

public sealed record FleetAccountDirectoryRow(
    FleetAccountSummary Account,
    string Name,
    string AccountNumber,
    string ContactName,
    string ContactDetails,
    string Location,
    string BalanceText,
    bool HasBalance)
{
    /// <summary>
    /// Pending sync takes precedence over the balance state.
    /// </summary>
    public string StatusText => Account.PendingSync
        ? "PENDING SYNC"
        : HasBalance ? "BALANCE DUE" : "CURRENT";

    public static FleetAccountDirectoryRow From(
        FleetAccountSummary account)
    {
        var profile = account.Profile;
        // Falls back from the profile's number to ClientKey, then to "Account {Id}"; for example,
        // "Account 42" when both are blank.
        var number = FirstNonBlank(
            profile?.AccountNumber,
            account.ClientKey,
            $"Account {account.Id}");
        var primaryName = FirstNonBlank(
            profile?.PrimaryContactName,
            "Primary contact not set");
        // Blank parts are dropped and duplicates are removed ignoring case, so the same email in
        // the profile and in Contact appears once.
        var details = Join(
            profile?.PrimaryContactPhone,
            profile?.Phone,
            profile?.Email,
            account.Contact);
        // City, state and postal code are joined first, so a missing address leaves only that
        // inner part.
        var location = Join(
            profile?.Address,
            Join(profile?.City, profile?.State, profile?.PostalCode));
        return new FleetAccountDirectoryRow(
            account,
            FirstNonBlank(account.Name, profile?.CompanyName, "Fleet account"),
            number,
            primaryName,
            string.IsNullOrWhiteSpace(details) ? "No phone or email" : details,
            string.IsNullOrWhiteSpace(location) ? "Address not set" : location,
            account.Balance.ToString("C", CultureInfo.CurrentCulture),
            account.Balance > FleetReceivablePolicy.SettlementTolerance);
    }

    private static string FirstNonBlank(params string?[] values)
    {
        // Returns empty only when every value is blank. Each caller here passes a non-blank final
        // value, so that case does not arise.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
    }

    private static string Join(params string?[] values)
    {
        return string.Join(
            " · ",
            values.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase));
    }
}
