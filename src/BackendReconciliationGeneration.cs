using System.Security.Cryptography;
using System.Text;

namespace MelreVo;

public static class BackendReconciliationGeneration
{
    /// <summary>
    /// A 64-character lowercase SHA-256 hex digest of the backend build: its backend, API and
    /// release versions and every capability flag. The server clock and release notes are left
    /// out, so the value changes only when the backend itself does. No version, or one without a
    /// backend version, gives "".
    /// </summary>
    public static string Compute(BackendVersionResult? version)
    {
        if (version is null || string.IsNullOrWhiteSpace(version.BackendVersion))
        {
            return "";
        }

        bool[] flags =
        [
            version.OrderContextSnapshotReplay, version.SafeOfflineTerminalHandoff, version.RecoverPriorTerminalApprovals,
            version.ClosedShadowReconciliation, version.IdempotentVehicleCreation, version.IdempotentDiscountOperations,
            version.KeyedOrderStart, version.IdempotentItemOperations, version.IdempotentInvoiceSnapshots,
            version.DurableDiscountRejection, version.NonterminalCloseProof, version.DurableVehicleRejections,
            version.LocalShiftEventJournal, version.IdempotentLocalCashMovements, version.LocalAdjustmentProof,
            version.LocalRecallProof, version.TerminalCloseProof
        ];
        var text = string.Join('\n',
            "backend=" + version.BackendVersion.Trim(),
            "api=" + (version.ApiVersion ?? "").Trim(),
            "release=" + (version.ReleaseVersion ?? "").Trim(),
            "flags=" + string.Concat(flags.Select(flag => flag ? '1' : '0')));
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
