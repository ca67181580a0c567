/*
 * Backs a release-details panel and the status-bar version line: it asks the backend for version
 * data, keeps the last result, and fills bindable text properties from it plus support facts about
 * the business, session and device. RefreshAsync only updates the cache and status line. OpenAsync
 * shows the panel, fills it at once from the cached result and placeholder support data, then
 * fetches fresh version data and a device id at the same time. Apply is where every fetched result
 * lands, and it repopulates the panel only while the panel is visible.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace MelreVo;

public sealed class ReleaseInformationWorkflow : ObservableViewModel
{
    /// <summary>
    /// The API client, preview prefix and support context are factories called on each use, so each
    /// refresh sees whatever they return at that moment.
    /// </summary>
    private readonly Func<ITechApiClient> api;
    private readonly Func<string> deploymentPreviewPrefix;
    private readonly Func<ReleaseSupportContext> supportContext;
    private readonly Func<CancellationToken, Task<string>> deviceIdProvider;
    private readonly string appVersion;
    private readonly string releaseChannel;
    /// <summary>
    /// One token shared by both backend fetches and the device id lookup; once it is cancelled,
    /// those calls end quietly and leave the text as it was.
    /// </summary>
    private readonly CancellationToken cancellationToken;
    /// <summary>
    /// Last successful backend result; it stays null until a fetch succeeds, and OpenAsync shows it
    /// before the new fetch returns.
    /// </summary>
    private BackendVersionResult? currentReleaseInfo;
    private bool isVisible;
    private string versionStatusText;
    private string title = "SyviDex POS release";
    private string components = "";
    private string published = "";
    private string notes = "Release details are loading.";
    private string licensedTo = ReleaseSupportPresentation.Unavailable;
    private string storeContact = ReleaseSupportPresentation.Unavailable;
    private string deviceId = ReleaseSupportPresentation.Unavailable;
    private string sessionDetails = ReleaseSupportPresentation.Unavailable;
    private string supportCopyGlyph = "\uE8C8";
    private string supportCopyStatus = "Copy support information";

    public ReleaseInformationWorkflow(
        Func<ITechApiClient> api,
        Func<string> deploymentPreviewPrefix,
        Func<ReleaseSupportContext> supportContext,
        Func<CancellationToken, Task<string>> deviceIdProvider,
        string appVersion,
        string releaseChannel,
        CancellationToken cancellationToken)
    {
        this.api = api;
        this.deploymentPreviewPrefix = deploymentPreviewPrefix;
        this.supportContext = supportContext;
        this.deviceIdProvider = deviceIdProvider;
        this.appVersion = appVersion;
        this.releaseChannel = releaseChannel;
        this.cancellationToken = cancellationToken;
        // The line reads as checking until Apply or the failure branch of RefreshAsync rewrites
        // it.
        versionStatusText = $"{deploymentPreviewPrefix()}App v{appVersion} - {releaseChannel}  |  Backend checking";
    }

    public string VersionStatusText { get => versionStatusText; set => SetProperty(ref versionStatusText, value); }
    /// <summary>
    /// Visibility is computed from IsVisible, so its change notification is raised only when
    /// SetProperty reports that the value actually changed.
    /// </summary>
    public bool IsVisible { get => isVisible; private set { if (SetProperty(ref isVisible, value)) OnPropertyChanged(nameof(Visibility)); } }
    public Visibility Visibility => IsVisible ? Visibility.Visible : Visibility.Collapsed;
    public string Title { get => title; private set => SetProperty(ref title, value); }
    public string Components { get => components; private set => SetProperty(ref components, value); }
    public string Published { get => published; private set => SetProperty(ref published, value); }
    public string Notes { get => notes; private set => SetProperty(ref notes, value); }
    public string LicensedTo { get => licensedTo; private set => SetProperty(ref licensedTo, value); }
    public string StoreContact { get => storeContact; private set => SetProperty(ref storeContact, value); }
    public string DeviceId { get => deviceId; private set => SetProperty(ref deviceId, value); }
    public string SessionDetails { get => sessionDetails; private set => SetProperty(ref sessionDetails, value); }
    public string SupportCopyGlyph { get => supportCopyGlyph; private set => SetProperty(ref supportCopyGlyph, value); }
    public string SupportCopyStatus { get => supportCopyStatus; private set => SetProperty(ref supportCopyStatus, value); }

    public async Task RefreshAsync()
    {
        try
        {
            // Apply caches the result and rewrites the status line; the panel itself is touched
            // only if it is open.
            Apply(await api().GetBackendVersionAsync(cancellationToken));
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Any failure other than cancellation keeps the cached result but marks the backend
            // unavailable in the status line.
            FileLogger.Warning("Backend version check failed.");
            VersionStatusText = $"{deploymentPreviewPrefix()}App v{appVersion} - {releaseChannel}  |  Backend unavailable";
        }
    }

    public async Task OpenAsync()
    {
        IsVisible = true;
        // Clears any copy glyph and message left over from an earlier opening.
        ReportCopyResult(null);
        Populate(currentReleaseInfo);
        // Shows the support facts with the device id as not available right away; the lookup
        // started next replaces it when it resolves.
        PopulateSupport(null);
        // Started before the version fetch and awaited last, so both requests run at the same
        // time.
        var supportRefresh = RefreshSupportDeviceIdAsync();
        try
        {
            Apply(await api().GetBackendVersionAsync(cancellationToken));
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            FileLogger.Warning("Release details could not be refreshed. " + exception.Message);
            // Details from an earlier successful fetch stay on screen; the offline message
            // replaces the loading text only when nothing was ever fetched.
            if (currentReleaseInfo is null) Notes = "Release details are unavailable while this workstation is offline.";
        }
        await supportRefresh;
    }

    public void Close() => IsVisible = false;

    /// <summary>
    /// Built from the property values currently shown, so the copy matches the panel, placeholders
    /// included.
    /// </summary>
    public string SupportClipboardText() =>
        ReleaseSupportPresentation.ToClipboardText(new ReleaseSupportDetails(
            LicensedTo, StoreContact, DeviceId, SessionDetails));

    public void ReportCopyResult(bool? copied)
    {
        // true, false and null select the success, failure and idle glyph and message; null is the
        // reset state used when the panel opens.
        SupportCopyGlyph = copied switch { true => "\uE73E", false => "\uE783", null => "\uE8C8" };
        SupportCopyStatus = copied switch {
            true => "Support information copied to clipboard",
            false => "Clipboard unavailable; select Copy to try again",
            null => "Copy support information"
        };
    }

    private async Task RefreshSupportDeviceIdAsync()
    {
        try
        {
            // The context factory is read again here, so support facts reflect the moment the
            // device id arrives.
            PopulateSupport(await deviceIdProvider(cancellationToken));
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            FileLogger.Warning("Release support device identity was unavailable. " + exception.Message);
            // Falls back to the placeholder device id but still refreshes the other support
            // fields.
            PopulateSupport(null);
        }
    }

    private void PopulateSupport(string? resolvedDeviceId)
    {
        ReleaseSupportDetails details;
        try
        {
            // If the context factory or Build throws, the panel still shows the device id, with
            // every other field as not available.
            details = ReleaseSupportPresentation.Build(supportContext(), resolvedDeviceId);
        }
        catch (Exception exception)
        {
            FileLogger.Warning("Release support information was unavailable. " + exception.Message);
            details = ReleaseSupportPresentation.Build(null, resolvedDeviceId);
        }
        LicensedTo = details.LicensedTo;
        StoreContact = details.StoreContact;
        DeviceId = details.DeviceId;
        SessionDetails = details.SessionDetails;
    }

    private void Apply(BackendVersionResult result)
    {
        currentReleaseInfo = result;
        var backend = string.IsNullOrWhiteSpace(result.BackendVersion) ? "unknown" : result.BackendVersion;
        var api = string.IsNullOrWhiteSpace(result.ApiVersion) ? "unknown" : result.ApiVersion;
        VersionStatusText = $"{deploymentPreviewPrefix()}App v{appVersion} - {releaseChannel}  |  Backend v{backend}  |  API v{api}";
        // While the panel is hidden only the cache changes; OpenAsync fills the panel from it
        // later.
        if (IsVisible) Populate(result);
    }

    private void Populate(BackendVersionResult? result)
    {
        // Unlike Apply, the values are trimmed here; a blank or missing release version keeps the
        // generic title.
        var release = result?.ReleaseVersion?.Trim() ?? "";
        var backend = string.IsNullOrWhiteSpace(result?.BackendVersion) ? "unknown" : result!.BackendVersion!.Trim();
        var api = string.IsNullOrWhiteSpace(result?.ApiVersion) ? "unknown" : result!.ApiVersion!.Trim();
        Title = release.Length > 0 ? "Release " + release : "SyviDex POS release";
        Components = $"Windows app v{appVersion}  ·  Backend v{backend}  ·  API v{api}";

        var releasedText = result?.ReleasedAt?.Trim() ?? "";
        // A parseable timestamp is read with invariant culture and shown in local time as month,
        // day, year and 12-hour time; text that does not parse is shown raw after "Published", and
        // empty text leaves the line blank.
        Published = DateTimeOffset.TryParse(
            releasedText,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AllowWhiteSpaces,
            out var released)
            ? $"Published {released.ToLocalTime():MMMM d, yyyy 'at' h:mm tt}"
            : releasedText.Length > 0 ? "Published " + releasedText : "";

        // Notes are trimmed, blanks are dropped, duplicates that differ only in case keep their
        // first spelling, and at most 20 remain; for example " Fix ", "fix" and "" yield a single
        // "Fix".
        var notes = (result?.ReleaseNotes ?? Array.Empty<string>())
            .Select(note => (note ?? "").Trim())
            .Where(note => note.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(20)
            .ToArray();
        // Each kept note becomes a bulleted paragraph, with a blank line between paragraphs.
        Notes = notes.Length == 0
            ? "No customer-facing notes were published for this release."
            : string.Join(Environment.NewLine + Environment.NewLine,
                notes.Select(note => "• " + note));
    }
}
