/*
 * Guards the one-screen customer overlay against creating duplicate customers. Staff search by
 * text, and opening the add form needs a completed search of the current query with no matches, a
 * failed search of that query, or reviewed matches. Before a create,
 * EnsureNoExistingCustomerBeforeCreateAsync searches by phone, email and name. It remembers the
 * outcome under a fingerprint of the form fields, so an unchanged form is not searched again.
 * Guard state lives in fields on the window, and changes raise property notifications so the
 * bindings recompute which actions are enabled.
 */
using System.Threading;
using System.Linq;

namespace MelreVo;

internal static class CustomerDuplicateGuardController
{
    /// <summary>
    /// Clears every remembered fingerprint, so the next create runs a fresh duplicate search;
    /// passing false keeps the search failure and the last query, which the add flow relies on.
    /// </summary>
    internal static void ResetOneScreenCustomerDuplicateGuard(this MainWindow __mainWindow, bool clearSearchFailure = true)
    {
        __mainWindow.oneScreenCustomerDuplicateCheckInProgress = false;
        __mainWindow.oneScreenCustomerDuplicateCheckFailedFingerprint = "";
        __mainWindow.oneScreenCustomerDuplicateNoMatchFingerprint = "";
        __mainWindow.oneScreenCustomerReviewedMatchesFingerprint = "";
        __mainWindow.oneScreenCustomerReturnToFormAfterReview = false;
        if (clearSearchFailure)
        {
            __mainWindow.oneScreenCustomerSearchFailed = false;
            __mainWindow.oneScreenCustomerLastSearchText = "";
        }
        __mainWindow.NotifyOneScreenCustomerGuardStateChanged();
    }

    internal static void NotifyOneScreenCustomerGuardStateChanged(this MainWindow __mainWindow)
    {
        // These derived properties depend on the guard fields, so bindings re-read them on each
        // notification.
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCustomerManualActionText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCustomerCanOpenManual));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCustomerCanUseSelection));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCustomerCanSubmitForm));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCustomerFormPrimaryText));
    }

    internal static async Task<bool> SearchOneScreenCustomersAsync(this MainWindow __mainWindow, string? requestedQuery = null)
    {
        var query = (requestedQuery ?? __mainWindow.OneScreenCustomerSearchText).Trim();
        // A one-character or empty query is rejected before any request; earlier results stay in
        // the list while the completed and failed flags are cleared.
        if (query.Length < 2)
        {
            __mainWindow.oneScreenCustomerSearchCompleted = false;
            __mainWindow.oneScreenCustomerSearchFailed = false;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCustomerNoResultsVisibility));
            __mainWindow.NotifyOneScreenCustomerGuardStateChanged();
            __mainWindow.FooterRight = "Enter at least two characters to search customers.";
            return false;
        }

        // Only one search runs at a time; a call made while one is pending is dropped and returns
        // false.
        if (__mainWindow.oneScreenCustomerSearchInProgress)
            return false;

        // Each search takes a new generation number, and its outcome is applied only if the number
        // is still current when the response arrives, so a stale response cannot overwrite newer
        // state.
        var searchGeneration = Interlocked.Increment(ref __mainWindow.oneScreenCustomerSearchGeneration);
        __mainWindow.oneScreenCustomerSearchCompleted = false;
        __mainWindow.oneScreenCustomerSearchFailed = false;
        __mainWindow.oneScreenCustomerLastSearchText = query;
        __mainWindow.oneScreenCustomerSearchInProgress = true;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCustomerNoResultsVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCustomerSearchInProgress));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCustomerSearchSpinnerVisibility));
        __mainWindow.NotifyOneScreenCustomerGuardStateChanged();
        try
        {
            var rows = await __mainWindow.api.SearchCustomersAsync(query, __mainWindow.lifetime.Token);
            // Results are also discarded if the overlay was closed while the request was waiting.
            if (searchGeneration != Interlocked.Read(ref __mainWindow.oneScreenCustomerSearchGeneration) ||
                !__mainWindow.showOneScreenCustomerOverlay)
                return false;
            __mainWindow.OneScreenCustomerResults.Clear();
            foreach (var row in rows)
                __mainWindow.OneScreenCustomerResults.Add(row);
            // A single match is preselected; with several, staff must choose one.
            __mainWindow.OneScreenCustomerSelection = rows.Count == 1 ? rows[0] : null;
            __mainWindow.oneScreenCustomerSearchCompleted = true;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCustomerNoResultsVisibility));
            __mainWindow.NotifyOneScreenCustomerGuardStateChanged();
            __mainWindow.FooterRight = rows.Count == 0
                ? "No matching customer found. Continue with New Customer."
                : rows.Count == 1
                    ? "One possible customer match was found. Review it before continuing."
                    : $"{rows.Count} possible customer matches were found. Select and review the correct customer.";
            // True means results were applied, including the case of zero matches.
            return true;
        }
        catch (Exception ex)
        {
            // A failure from a stale search is dropped without logging or any footer message.
            if (searchGeneration == Interlocked.Read(ref __mainWindow.oneScreenCustomerSearchGeneration))
            {
                __mainWindow.oneScreenCustomerSearchCompleted = false;
                __mainWindow.oneScreenCustomerSearchFailed = true;
                __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCustomerNoResultsVisibility));
                __mainWindow.NotifyOneScreenCustomerGuardStateChanged();
                FileLogger.Error("One-screen customer search failed.", ex);
                __mainWindow.FooterRight = "Customer search could not be completed. Retry Search, or choose Continue Manually.";
            }
            return false;
        }
        finally
        {
            // Only the search that still holds the current generation clears the in-progress flag
            // and hides the spinner.
            if (searchGeneration == Interlocked.Read(ref __mainWindow.oneScreenCustomerSearchGeneration))
            {
                __mainWindow.oneScreenCustomerSearchInProgress = false;
                __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCustomerSearchInProgress));
                __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCustomerSearchSpinnerVisibility));
                __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCustomerNoResultsVisibility));
                __mainWindow.NotifyOneScreenCustomerGuardStateChanged();
            }
        }
    }

    internal static async Task OpenOneScreenCustomerAddAfterSearchAsync(this MainWindow __mainWindow)
    {
        var query = __mainWindow.OneScreenCustomerSearchText.Trim();
        // The comparison ignores case, so "smith" and "Smith" count as the same search.
        var searchMatchesQuery = string.Equals(
            __mainWindow.oneScreenCustomerLastSearchText,
            query,
            StringComparison.OrdinalIgnoreCase);
        // An empty query skips the search requirement and opens a blank form.
        if (query.Length > 0)
        {
            if (query.Length < 2)
            {
                __mainWindow.FooterRight = "Enter at least two characters before adding a customer.";
                return;
            }

            // If this text has not been searched yet, it is searched now, unless a search of the
            // same text already failed; in that case adding manually is allowed.
            if (!__mainWindow.oneScreenCustomerSearchCompleted || !searchMatchesQuery)
            {
                if (!(__mainWindow.oneScreenCustomerSearchFailed && searchMatchesQuery))
                {
                    __mainWindow.FooterRight = "Searching the entered customer information before creating a new customer.";
                    // Stops if the search fails or finds anyone, leaving staff to review the
                    // results; only a completed search with no matches falls through.
                    if (!await __mainWindow.SearchOneScreenCustomersAsync(query) || __mainWindow.OneScreenCustomerResults.Count > 0)
                        return;
                }
            }

            // Matches from a completed search of this text mean staff reviewed them and chose to
            // add anyway.
            if (__mainWindow.oneScreenCustomerSearchCompleted && searchMatchesQuery &&
                __mainWindow.OneScreenCustomerResults.Count > 0)
            {
                __mainWindow.FooterRight = "You confirmed that none of the reviewed customers is the correct person.";
            }
        }

        __mainWindow.oneScreenCustomerAddMode = true;
        __mainWindow.oneScreenCustomerEditMode = false;
        // When coming back from a duplicate review, the typed form and the reviewed fingerprint
        // are kept; otherwise the form is rebuilt from the query and the guard is reset.
        var returningFromReview = __mainWindow.oneScreenCustomerReturnToFormAfterReview;
        __mainWindow.oneScreenCustomerReturnToFormAfterReview = false;
        if (!returningFromReview)
        {
            __mainWindow.PopulateOneScreenCustomerForm(null);
            __mainWindow.PrefillOneScreenCustomerFormFromSearch(query);
            // Passing false keeps the search failure, so the Continue Manually path stays open.
            __mainWindow.ResetOneScreenCustomerDuplicateGuard(false);
        }
        else
        {
            __mainWindow.NotifyOneScreenCustomerGuardStateChanged();
        }
        __mainWindow.RefreshOneScreenCustomerModeBindings();
        __mainWindow.FocusOneScreenModalTextBox(__mainWindow.OneScreenCustomerFirstNameBox);
    }

    internal static void PrefillOneScreenCustomerFormFromSearch(this MainWindow __mainWindow, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return;
        if (query.Contains('@'))
        {
            __mainWindow.OneScreenNewCustomerEmail = query;
            return;
        }
        var digits = PhoneNumberInputPolicy.Digits(query);
        // Seven or more digits make the query a phone number, so "555 1234" fills the phone field.
        if (digits.Length >= 7 && query.Any(char.IsDigit))
        {
            __mainWindow.OneScreenNewCustomerPhone = query;
            return;
        }
        // Otherwise the first word becomes the first name and the rest the last name: "Mary Ann
        // Lee" gives "Mary" and "Ann Lee".
        var parts = query.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        __mainWindow.OneScreenNewCustomerFirstName = parts.ElementAtOrDefault(0) ?? "";
        __mainWindow.OneScreenNewCustomerLastName = parts.ElementAtOrDefault(1) ?? "";
    }

    internal static string OneScreenCustomerCreationFingerprint(this MainWindow __mainWindow)
    {
        static string Part(string value) => value.Trim().ToUpperInvariant();
        return string.Join(
            "|",
            Part(__mainWindow.OneScreenNewCustomerFirstName),
            Part(__mainWindow.OneScreenNewCustomerLastName),
            PhoneNumberInputPolicy.Digits(__mainWindow.OneScreenNewCustomerPhone),
            Part(__mainWindow.OneScreenNewCustomerEmail));
    }

    internal static IReadOnlyList<string> OneScreenCustomerDuplicateQueries(this MainWindow __mainWindow)
    {
        var queries = new List<string>();
        var phone = PhoneNumberInputPolicy.Digits(__mainWindow.OneScreenNewCustomerPhone);
        // The phone is searched only when exactly ten digits remain.
        if (phone.Length == 10)
            queries.Add(phone);
        var email = __mainWindow.OneScreenNewCustomerEmail.Trim();
        if (email.Length >= 3)
            queries.Add(email);
        var name = string.Join(
            " ",
            new[]
            {
                __mainWindow.OneScreenNewCustomerFirstName.Trim(),
                __mainWindow.OneScreenNewCustomerLastName.Trim()
            }.Where(value => value.Length > 0));
        // The name query joins the non-empty first and last names and is skipped below two
        // characters; repeated queries, compared ignoring case, are searched once.
        if (name.Length >= 2)
            queries.Add(name);
        return queries.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    internal static async Task<bool> EnsureNoExistingCustomerBeforeCreateAsync(this MainWindow __mainWindow)
    {
        // A check already running returns false, which blocks this create.
        if (__mainWindow.oneScreenCustomerDuplicateCheckInProgress)
            return false;

        var fingerprint = __mainWindow.OneScreenCustomerCreationFingerprint();
        // An unchanged form that already searched clean, or whose matches were reviewed, passes
        // without another search.
        if (string.Equals(__mainWindow.oneScreenCustomerDuplicateNoMatchFingerprint, fingerprint, StringComparison.Ordinal))
            return true;
        if (string.Equals(__mainWindow.oneScreenCustomerReviewedMatchesFingerprint, fingerprint, StringComparison.Ordinal))
            return true;

        // After a failed check, the next attempt on the same form passes once and clears the mark;
        // this is the Continue Manually path named in the footer.
        if (string.Equals(__mainWindow.oneScreenCustomerDuplicateCheckFailedFingerprint, fingerprint, StringComparison.Ordinal))
        {
            __mainWindow.oneScreenCustomerDuplicateCheckFailedFingerprint = "";
            __mainWindow.NotifyOneScreenCustomerGuardStateChanged();
            return true;
        }

        var queries = __mainWindow.OneScreenCustomerDuplicateQueries();
        // With no usable phone, email or name there is nothing to search, so creation goes ahead.
        if (queries.Count == 0)
            return true;

        __mainWindow.oneScreenCustomerDuplicateCheckInProgress = true;
        __mainWindow.NotifyOneScreenCustomerGuardStateChanged();
        try
        {
            // Keyed by customer id, so a customer found by several queries appears once; rows with
            // an id of zero or below are ignored.
            var matches = new Dictionary<int, CustomerSummary>();
            foreach (var query in queries)
            {
                var rows = await __mainWindow.api.SearchCustomersAsync(query, __mainWindow.lifetime.Token);
                foreach (var row in rows)
                {
                    if (row.Id > 0)
                        matches[row.Id] = row;
                }
            }

            if (matches.Count == 0)
            {
                __mainWindow.oneScreenCustomerDuplicateNoMatchFingerprint = fingerprint;
                __mainWindow.oneScreenCustomerDuplicateCheckFailedFingerprint = "";
                return true;
            }

            __mainWindow.OneScreenCustomerResults.Clear();
            foreach (var row in matches.Values.OrderBy(customer => customer.DisplayName))
                __mainWindow.OneScreenCustomerResults.Add(row);
            __mainWindow.OneScreenCustomerSelection = null;
            // Puts the first query in the search box and marks that search completed, so the add
            // flow then treats these matches as reviewed.
            __mainWindow.OneScreenCustomerSearchText = queries[0];
            __mainWindow.oneScreenCustomerSearchCompleted = true;
            __mainWindow.oneScreenCustomerSearchFailed = false;
            __mainWindow.oneScreenCustomerLastSearchText = __mainWindow.OneScreenCustomerSearchText.Trim();
            __mainWindow.oneScreenCustomerReviewedMatchesFingerprint = fingerprint;
            // Switches the overlay back to the result list; the flag tells the next add to keep
            // the typed form.
            __mainWindow.oneScreenCustomerReturnToFormAfterReview = true;
            __mainWindow.oneScreenCustomerAddMode = false;
            __mainWindow.oneScreenCustomerEditMode = false;
            __mainWindow.RefreshOneScreenCustomerModeBindings();
            __mainWindow.NotifyOneScreenCustomerGuardStateChanged();
            __mainWindow.FooterRight = matches.Count == 1
                ? "A possible existing customer was found. Review and select it, or search again before adding another customer."
                : $"{matches.Count} possible existing customers were found. Review them before adding another customer.";
            __mainWindow.FocusOneScreenModalTextBox(__mainWindow.OneScreenCustomerSearchBox);
            // False stops the create so staff can review the matches first.
            return false;
        }
        catch (Exception ex)
        {
            // Remembers the failure for this form, so the next create attempt with the same fields
            // is let through.
            __mainWindow.oneScreenCustomerDuplicateCheckFailedFingerprint = fingerprint;
            __mainWindow.oneScreenCustomerDuplicateNoMatchFingerprint = "";
            FileLogger.Error("Customer duplicate check failed.", ex);
            __mainWindow.FooterRight = "Existing customers could not be checked. Retry, or choose Continue Manually and Add Customer.";
            return false;
        }
        finally
        {
            // Always cleared, including after cancellation or failure, so later checks are not
            // blocked.
            __mainWindow.oneScreenCustomerDuplicateCheckInProgress = false;
            __mainWindow.NotifyOneScreenCustomerGuardStateChanged();
        }
    }
}
