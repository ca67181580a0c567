using System;
using System.Threading.Tasks;

namespace MelreVo;

/// <summary>
/// Centralized exception fence for direct XAML button handlers. Keeping this
/// at the UI-entry layer lets every unique row command share identical behavior
/// without forcing every downstream handler through a single large try block.
/// </summary>
public static class UiCommandSafety
{
    /// <summary>
    /// Returns false after passing the exception to onFailure, instead of letting it reach the
    /// dispatcher from an async void handler.
    /// </summary>
    public static bool Run(Action action, Action<Exception> onFailure)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception exception)
        {
            onFailure(exception);
            return false;
        }
    }

    /// <summary>
    /// After a failure has been reported, recoverInteractionState puts the screen back into a
    /// usable state, for example by re-querying the commands.
    /// </summary>
    public static async Task<bool> RunAsync(
        Func<Task> action,
        Action<Exception> onFailure,
        Action? recoverInteractionState = null)
    {
        try
        {
            await action();
            return true;
        }
        catch (Exception exception)
        {
            onFailure(exception);
            recoverInteractionState?.Invoke();
            return false;
        }
    }
}
