/*
 * Exposes the customer phone values for binding. The standard form's phone and its invalid state
 * are passed straight through to CustomerFormScreen. The one-screen order's phone is held in this
 * class, and it is formatted on every set. When that formatted value changes, the phone's invalid
 * flag is cleared and the duplicate guard is told to check again. After a clear-invoice order
 * call, the window also checks whether the response confirmed a discount reset; if it did not, it
 * removes the discount itself.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace MelreVo;

public partial class MainWindow
{
    public string CustomerPhone { get => CustomerFormScreen.Phone; set => CustomerFormScreen.Phone = value; }
    public bool CustomerPhoneInvalid => CustomerFormScreen.PhoneInvalid;
    public Visibility CustomerPhoneValidationVisibility => CustomerFormScreen.PhoneValidationVisibility;

    public string OneScreenNewCustomerPhone
    {
        get => oneScreenNewCustomerPhone;
        set
        {
            // Formatting happens before Set, so the stored value and the change check both use the
            // formatted text. An edit that formats to the same string raises nothing and does not
            // run the guard.
            var formatted = PhoneNumberInputPolicy.Format(value);
            if (Set(ref oneScreenNewCustomerPhone, formatted))
            {
                SetOneScreenCustomerPhoneInvalid(false);
                CustomerDuplicateGuardController.NotifyOneScreenCustomerGuardStateChanged(Host);
            }
        }
    }

    public bool OneScreenCustomerPhoneInvalid => oneScreenCustomerPhoneInvalid;

    public Visibility OneScreenCustomerPhoneValidationVisibility => oneScreenCustomerPhoneInvalid
        ? Visibility.Visible
        : Visibility.Collapsed;

    internal void SetCustomerPhoneInvalid(bool invalid) => CustomerFormScreen.PhoneInvalid = invalid;

    internal void SetOneScreenCustomerPhoneInvalid(bool invalid)
    {
        // Returning early when the flag is unchanged keeps both properties from raising redundant
        // change notices.
        if (oneScreenCustomerPhoneInvalid == invalid)
        {
            return;
        }

        oneScreenCustomerPhoneInvalid = invalid;
        OnPropertyChanged(nameof(OneScreenCustomerPhoneInvalid));
        OnPropertyChanged(nameof(OneScreenCustomerPhoneValidationVisibility));
    }

    internal async Task<bool> EnsureClearInvoiceDiscountResetAsync(string action, OrderCreateResult result, int orderId)
    {
        // Only a "clear" action, compared without regard to case, needs more work, and only when
        // the response did not set DiscountReset. Every other case returns true at once.
        if (!string.Equals(action, "clear", StringComparison.OrdinalIgnoreCase) || result.DiscountReset)
        {
            return true;
        }

        FileLogger.Info($"Clear Invoice response did not confirm discount reset; applying backward-compatible cleanup for order {orderId}.");
        // The removal is awaited before activeOrderId is read, because the active order can change
        // during the await.
        await financialCoordinator.RemoveDiscountAsync(orderId);
        if (activeOrderId == orderId)
        {
            return true;
        }

        // This return of false means another order became active while the removal ran. The
        // discount was still removed from orderId.
        FileLogger.Info($"Ignored stale Clear Invoice discount cleanup. RequestedOrder={orderId}; CurrentOrder={activeOrderId.GetValueOrDefault()}.");
        return false;
    }
}
