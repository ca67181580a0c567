/*
 * Loads and holds the payment methods and terminals offered at checkout. The API factory is called
 * on each load or refresh, so each call uses whichever client the factory returns then. LoadAsync
 * falls back to built-in default methods whenever the backend returns none or fails.
 * RefreshTerminalAvailabilityAsync reloads only the terminals, and clears the selected terminal
 * when it is no longer active and online.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelreVo;

public sealed class PaymentSetupCoordinator
{
    private readonly Func<ITechApiClient> api;
    private readonly CancellationToken cancellationToken;
    public IReadOnlyList<PaymentMethodSummary> PaymentMethods { get; private set; } = Array.Empty<PaymentMethodSummary>();
    public IReadOnlyList<ValorTerminalSummary> Terminals { get; private set; } = Array.Empty<ValorTerminalSummary>();
    public PaymentSetupCoordinator(Func<ITechApiClient> api, CancellationToken cancellationToken)
    {
        this.api = api;
        this.cancellationToken = cancellationToken;
    }
    public int? SelectedTerminalId { get; set; }

    /// <summary>
    /// Any failure, including cancellation or a failed terminal request after methods loaded,
    /// replaces the methods with the defaults and clears the terminals.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            var currentApi = api();
            PaymentMethods = await currentApi.GetPaymentMethodsAsync(cancellationToken);
            Terminals = await currentApi.GetValorTerminalsAsync(cancellationToken);
            if (PaymentMethods.Count == 0)
            {
                PaymentMethods = DefaultPaymentMethods();
            }
        }
        catch
        {
            FileLogger.Warning("Payment setup could not be loaded from backend. Default payment methods are being used.");
            PaymentMethods = DefaultPaymentMethods();
            Terminals = Array.Empty<ValorTerminalSummary>();
        }
    }

    public async Task RefreshTerminalAvailabilityAsync()
    {
        var currentApi = api();
        // When signed out or offline, terminals and the selection are cleared without calling the
        // backend.
        if (!currentApi.IsAuthenticated || currentApi.IsOfflineMode)
        {
            ClearTerminals();
            return;
        }
        try
        {
            Terminals = await currentApi.GetValorTerminalsAsync(cancellationToken);
            // The selection is kept only if that terminal is still both active and online.
            if (SelectedTerminalId is { } id && !Terminals.Any(row => row.Id == id && row.IsActive && row.IsOnline))
            {
                SelectedTerminalId = null;
            }
        }
        catch (Exception exception)
        {
            FileLogger.Warning("Terminal availability refresh failed. Manual card processing remains available. Reason=" + exception.Message);
            ClearTerminals();
        }
    }

    /// <summary>
    /// Default methods all use id 0, so selection among them falls back to matching by name or
    /// type. A new list is built on each call.
    /// </summary>
    public static IReadOnlyList<PaymentMethodSummary> DefaultPaymentMethods() =>
    [
        new PaymentMethodSummary(0, "Cash", "cash", true, false, null, "", "", "Cash drawer"),
        new PaymentMethodSummary(0, "Card", "card", true, false, null, "", "", "Card terminal"),
        new PaymentMethodSummary(0, "Fleet Account", "fleet", true, false, null, "", "", "Fleet billing")
    ];

    private void ClearTerminals() { Terminals = Array.Empty<ValorTerminalSummary>(); SelectedTerminalId = null; }
}
