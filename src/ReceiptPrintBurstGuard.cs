namespace MelreVo;

/// <summary>
/// Coalesces bursts of receipt print requests for one document owner.
/// Repeated calls for that owner within the protection window are rejected,
/// unless they belong to the same print batch and stay within its copy limit.
/// A different owner, or a call after the window has elapsed, starts a new window.
/// </summary>
public sealed class ReceiptPrintBurstGuard
{
    public static readonly TimeSpan DefaultWindow = TimeSpan.FromSeconds(5);
    private readonly TimeSpan window;
    private readonly object sync = new();
    private string activeDocumentKey = "";
    private string activeBatchId = "";
    private DateTimeOffset windowStartedAt;
    private int acceptedCopies;
    private int allowedCopies;

    public ReceiptPrintBurstGuard(TimeSpan? window = null)
    {
        this.window = window ?? DefaultWindow;
        if (this.window <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(window), "The receipt print protection window must be positive.");
    }

    public bool TryAccept(string documentKey, string batchId, int batchCopyLimit, DateTimeOffset now, out TimeSpan retryAfter)
    {
        // Blank or whitespace keys share the "receipt" key, so unnamed requests still guard
        // against each other.
        var key = string.IsNullOrWhiteSpace(documentKey) ? "receipt" : documentKey.Trim();
        var id = batchId?.Trim() ?? "";
        // Zero or negative copy limits are raised to one so a batch can always print at least
        // once.
        var limit = Math.Max(1, batchCopyLimit);
        lock (sync)
        {
            // An empty active key means no request has been accepted yet, so the first call always
            // opens a window.
            var startsWindow = activeDocumentKey.Length == 0 || now - windowStartedAt >= window;
            var startsNewOwner = !string.Equals(activeDocumentKey, key, StringComparison.Ordinal);
            if (startsWindow || startsNewOwner)
            {
                activeDocumentKey = key;
                activeBatchId = id;
                windowStartedAt = now;
                acceptedCopies = 1;
                // Without a batch id only the opening copy is allowed; e.g. id "" with limit 2
                // still permits one print per window.
                allowedCopies = id.Length == 0 ? 1 : limit;
                retryAfter = TimeSpan.Zero;
                return true;
            }

            // Extra copies never extend the window; they count against the limit set when the
            // window opened.
            if (id.Length > 0 && string.Equals(activeBatchId, id, StringComparison.Ordinal) && acceptedCopies < allowedCopies)
            {
                acceptedCopies++;
                retryAfter = TimeSpan.Zero;
                return true;
            }

            // Example: a 5 s window opened at 0 s and a rejected call at 3.2 s gives a retry after
            // 1.8 s.
            retryAfter = window - (now - windowStartedAt);
            if (retryAfter < TimeSpan.Zero) retryAfter = TimeSpan.Zero;
            return false;
        }
    }
}
