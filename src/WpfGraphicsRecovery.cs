/*
 * Switches the app to software-only WPF rendering after a display failure, and keeps that choice
 * across restarts. ConfigureBeforeWpfWindow reads the saved mode and, when it is software, sets
 * the process render mode. IsRenderThreadFailure tells a caller whether an exception tree holds
 * the render-thread COM failure. TrySetRenderingMode saves a normalized mode and
 * TryRestartSameExecutable relaunches the same executable with the same arguments, each logging
 * and returning false on failure. The Show methods post blocking native warning boxes.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Windows.Interop;
using System.Windows.Media;

namespace MelreVo;

public static class WpfGraphicsRecovery
{
    public const string AutomaticMode = "automatic";
    public const string SoftwareMode = "software";
    /// <summary>
    /// Needs unchecked because the HRESULT is above int.MaxValue, while Exception.HResult is an
    /// int.
    /// </summary>
    public const int RenderThreadFailureHResult = unchecked((int)0x88980406);
    public const string PatchRequiredTitle = "Important display compatibility patch required";
    public const string PatchRequiredMessage = "PitPro detected a Windows display failure on this workstation. PitPro must restart using Safe Display Mode. Completed orders and payments will not be changed. Select OK to restart.";
    const uint MbOk = 0x00000000;
    const uint MbIconWarning = 0x00000030;
    const uint MbSetForeground = 0x00010000;
    const uint MbTopMost = 0x00040000;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    /// <summary>
    /// Trims and compares without case, so " Software " gives "software". Null, empty or any other
    /// text gives "automatic".
    /// </summary>
    public static string NormalizeMode(string? value) =>
        string.Equals(value?.Trim(), SoftwareMode, StringComparison.OrdinalIgnoreCase)
            ? SoftwareMode
            : AutomaticMode;

    /// <summary>
    /// Ordinal comparison matches only the exact lowercase "software", so it relies on values
    /// having been saved through NormalizeMode.
    /// </summary>
    public static bool IsSoftwareRenderingConfigured(NativeRuntimeProfile profile) =>
        string.Equals(AppSettingsLoader.ReadGraphicsRenderingMode(profile), SoftwareMode, StringComparison.Ordinal);

    public static void ConfigureBeforeWpfWindow(NativeRuntimeProfile profile)
    {
        if (!IsSoftwareRenderingConfigured(profile))
        {
            return;
        }

        // Process-wide setting, applied here only when the saved mode is software, so automatic
        // mode leaves WPF's default selection untouched.
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        FileLogger.Warning($"Safe Display Mode enabled before WPF window creation. Channel={profile.EnvironmentName}; Rendering=SoftwareOnly.");
    }

    /// <summary>
    /// Walks the exception tree depth-first with an explicit stack. For example, an
    /// AggregateException wrapping a TargetInvocationException whose inner exception is a
    /// COMException with the matching HResult returns true.
    /// </summary>
    public static bool IsRenderThreadFailure(Exception exception)
    {
        var pending = new Stack<Exception>();
        pending.Push(exception);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (current is COMException comException && comException.HResult == RenderThreadFailureHResult)
            {
                return true;
            }

            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    pending.Push(inner);
                }
                // Skips InnerException here because for an AggregateException it is the first
                // entry of InnerExceptions, which was already pushed.
                continue;
            }

            if (current.InnerException is not null)
            {
                pending.Push(current.InnerException);
            }
        }

        return false;
    }

    public static bool TrySetRenderingMode(NativeRuntimeProfile profile, string mode)
    {
        try
        {
            // Unrecognized modes are saved as "automatic", so a bad value can never persist an
            // unknown mode.
            AppSettingsLoader.UpdateGraphicsRenderingMode(profile, NormalizeMode(mode));
            return true;
        }
        catch (Exception exception)
        {
            FileLogger.Error("PitPro POS could not save the workstation graphics rendering mode.", exception);
            return false;
        }
    }

    public static bool TryRestartSameExecutable(
        IReadOnlyList<string> currentArguments,
        string? executablePath)
    {
        // Guards against a missing or deleted path before Process.Start would throw.
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            FileLogger.Warning("Safe Display Mode restart was unavailable because the launched executable could not be resolved.");
            return false;
        }

        try
        {
            var restart = new ProcessStartInfo(executablePath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory
            };
            foreach (var argument in currentArguments)
            {
                // ArgumentList passes each argument as a separate value, so arguments containing
                // spaces keep their boundaries.
                restart.ArgumentList.Add(argument);
            }

            // Only launches the new process; it neither waits nor exits this one, so the caller
            // must close the current instance.
            Process.Start(restart);
            FileLogger.Warning("PitPro POS started the same signed executable with the same runtime arguments after changing the workstation graphics mode.");
            return true;
        }
        catch (Exception exception)
        {
            FileLogger.Error("PitPro POS could not restart after changing the workstation graphics mode.", exception);
            return false;
        }
    }

    public static void ShowPatchRequiredMessage() =>
        ShowNativeMessage(PatchRequiredMessage, PatchRequiredTitle);

    public static void ShowSafeModeFailureMessage() =>
        ShowNativeMessage(
            "PitPro detected another Windows display failure while Safe Display Mode was already active. PitPro must close to protect the current screen. Restart the workstation and contact support if the issue continues.",
            "PitPro display recovery could not continue");

    public static void ShowRestartUnavailableMessage() =>
        ShowNativeMessage(
            "PitPro saved the display compatibility setting but could not restart automatically. Close PitPro and open the same installed application again.",
            "PitPro restart required");

    public static void ShowModeSaveFailureMessage() =>
        ShowNativeMessage(
            "PitPro could not save Safe Display Mode on this workstation and must close. Restart Windows and contact support before reopening PitPro.",
            "PitPro display patch could not be saved");

    static void ShowNativeMessage(string message, string title)
    {
        try
        {
            // A zero owner handle gives an unowned box, and the flags keep it in front and on top.
            // The call blocks until OK is selected.
            MessageBoxW(
                nint.Zero,
                message,
                title,
                MbOk | MbIconWarning | MbSetForeground | MbTopMost);
        }
        catch (Exception exception)
        {
            // Failure is only logged, so a caller continues its recovery path even when no notice
            // could be shown.
            FileLogger.Error("PitPro POS could not display the native graphics recovery notice.", exception);
        }
    }
}
