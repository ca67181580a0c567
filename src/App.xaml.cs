/*
 * Controls how the desktop process starts, stays single-instance and shuts down. The static
 * constructor reads the command line before any window exists, so graphics and input guards can be
 * configured early. OnStartup may hand off to a print or cash-drawer helper, a legacy recovery, a
 * managed-install relaunch, an already running instance or an update-filename relaunch. Otherwise
 * it initializes the local secure store behind a progress window and shows MainWindow. A second
 * launch signals the first over a named pipe, which brings its main window forward. Unhandled
 * render-thread or legacy-stylus failures release the instance mutex and restart in a safe mode,
 * sharing the mutex and listener state with OnExit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Text.Json;
using WpfApplication = System.Windows.Application;
using WpfWindow = System.Windows.Window;

namespace MelreVo;

public partial class App : WpfApplication
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session; OnStartup appends the profile's
    /// InstanceSuffix so differently profiled copies get separate names.
    /// </summary>
    private const string DefaultInstanceMutexName = "Local\\MelreVo.SingleInstance";
    private const string DefaultActivationPipeName = "MelreVo.Activate";

    /// <summary>
    /// Effective names start as the defaults and are replaced together when
    /// RuntimeProfile.InstanceSuffix is non-empty, so the mutex and the pipe always share one
    /// suffix.
    /// </summary>
    private string instanceMutexName = DefaultInstanceMutexName;
    private string activationPipeName = DefaultActivationPipeName;
    private Mutex? instanceMutex;
    /// <summary>
    /// True only when this process created the mutex; ReleaseMutex is only valid for the owning
    /// thread, so OnExit and recovery check this flag first.
    /// </summary>
    private bool ownsInstanceMutex;
    /// <summary>
    /// Stays null until the main window is shown; cancelling it ends ListenForActivationAsync.
    /// </summary>
    private CancellationTokenSource? activationCancellation;
    /// <summary>
    /// Set when the process only ran as a print or cash-drawer helper, which suppresses the exit
    /// log line in OnExit.
    /// </summary>
    private bool isAuxiliaryProcess;
    /// <summary>
    /// Used as a 0/1 flag through Interlocked.Exchange so graphics recovery runs at most once, even
    /// if both the dispatcher and the AppDomain handlers report the failure.
    /// </summary>
    private int graphicsRecoveryStarted;

    public static bool IsDeploymentPreview { get; private set; }
    public static bool IsProductionLivePreview { get; private set; }
    public static bool IsDemoChannel { get; private set; }
    public static bool IsStagingChannel { get; private set; }
    public static bool IsBetaChannel { get; private set; }
    public static bool AllowsNativeUpdates => RuntimeProfile.AllowsNativeUpdates;
    public static bool AllowsPublicConfigRefresh => RuntimeProfile.AllowsPublicConfigRefresh;
    /// <summary>
    /// True once the sanitized --ui-test-run= value is non-empty.
    /// </summary>
    public static bool IsUiAutomationTest => UiAutomationTestRunId.Length > 0;
    public static string DeploymentPreviewBuildId { get; private set; } = "";
    /// <summary>
    /// Resolved from empty inputs until OnStartup resolves the real profile from the startup
    /// arguments.
    /// </summary>
    public static NativeRuntimeProfile RuntimeProfile { get; private set; } =
        NativeRuntimeProfile.Resolve("", "", "", "", "");
    public static string RuntimeBaseUrlOverride { get; private set; } = "";
    public static string RuntimeChannelOverride { get; private set; } = "";
    public static string UiAutomationTestRunId { get; private set; } = "";
    private static string[] StartupArguments { get; set; } = Array.Empty<string>();
    private static string PendingUpdateTransactionId { get; set; } = "";

    /// <summary>
    /// Runs before OnStartup creates any window; the profile resolved here stays local and is used
    /// only to configure rendering and input before WPF starts, while App.RuntimeProfile is
    /// assigned later.
    /// </summary>
    static App()
    {
        // Skip(1) drops the executable path that GetCommandLineArgs puts first.
        StartupArguments = Environment.GetCommandLineArgs().Skip(1).ToArray();
        var runtimeProfile = NativeRuntimeProfile.Resolve(
            Environment.ProcessPath,
            ParseRuntimeBaseUrl(StartupArguments),
            ParseDeploymentPreviewBuildId(StartupArguments),
            ParseSafeArgument(StartupArguments, "--ui-test-run="),
            ParseRuntimeChannel(StartupArguments));
        WpfGraphicsRecovery.ConfigureBeforeWpfWindow(runtimeProfile);
        WpfInputStartupGuard.ConfigureBeforeWpfWindow(StartupArguments);
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Helper modes are tested before anything else, so they exit with their own code without
        // logging, handlers, a mutex or any window.
        if (PrintWorkerHelper.TryRun(e.Args, out var printExitCode))
        {
            isAuxiliaryProcess = true;
            Shutdown(printExitCode);
            return;
        }

        if (CashDrawerHelper.TryRun(e.Args, out var drawerExitCode))
        {
            isAuxiliaryProcess = true;
            Shutdown(drawerExitCode);
            return;
        }

        ButtonPressFeedback.Install();
        DeploymentPreviewBuildId = ParseDeploymentPreviewBuildId(e.Args);
        // Preview mode turns on for any build id that is still non-empty after sanitizing.
        IsDeploymentPreview = DeploymentPreviewBuildId != "";
        // The live-production flag counts only in preview mode and only when its sanitized value
        // is exactly "1".
        IsProductionLivePreview = IsDeploymentPreview
            && ParseSafeArgument(e.Args, "--production-live-preview=") == "1";
        UiAutomationTestRunId = ParseSafeArgument(e.Args, "--ui-test-run=");
        RuntimeBaseUrlOverride = ParseRuntimeBaseUrl(e.Args);
        RuntimeChannelOverride = ParseRuntimeChannel(e.Args);

        // Legacy recovery is skipped for previews and UI test runs; a true result means it has
        // already relaunched, so this process exits with 0.
        if (!IsDeploymentPreview && UiAutomationTestRunId == ""
            && LegacyDemoUpdateRecovery.TryRecoverAndRestart(Environment.ProcessPath, e.Args, null))
        {
            Shutdown(0);
            return;
        }

        // The profile is re-resolved from e.Args.
        RuntimeProfile = NativeRuntimeProfile.Resolve(
            Environment.ProcessPath,
            RuntimeBaseUrlOverride,
            DeploymentPreviewBuildId,
            UiAutomationTestRunId,
            RuntimeChannelOverride);
        IsDemoChannel = RuntimeProfile.IsDemo;
        IsStagingChannel = RuntimeProfile.IsStaging;
        IsBetaChannel = RuntimeProfile.IsBeta;

        // Handlers are registered only after the helper and legacy-recovery exits, so those early
        // exits never reach them.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        PendingUpdateTransactionId = ParseSafeArgument(e.Args, "--update-transaction=");

        if (!IsDeploymentPreview && !IsUiAutomationTest && ManagedNativeInstall.RequiresManagedLaunch(RuntimeProfile))
        {
            // Explicit shutdown keeps closing the install window from ending the app before this
            // method chooses an exit code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var managedInstallWindow = new ManagedInstallWindow();
            managedInstallWindow.Show();
            // An empty Render-priority invoke yields until the window has been drawn, so it is
            // visible before the blocking work begins; the same pattern recurs below.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

            // Runs on the thread pool so the window stays responsive; true means the managed copy
            // has taken over and this process exits, false falls through to a normal start in this
            // process.
            if (await Task.Run(() => ManagedNativeInstall.EnsureManagedLaunch(RuntimeProfile, e.Args)))
            {
                managedInstallWindow.SetStage("SyviDex POS is ready. Opening the managed desktop application.");
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                managedInstallWindow.Close();
                Shutdown(0);
                return;
            }

            managedInstallWindow.Close();
        }

        if (RuntimeProfile.InstanceSuffix.Length > 0)
        {
            instanceMutexName = string.Concat(DefaultInstanceMutexName, RuntimeProfile.InstanceSuffix);
            activationPipeName = string.Concat(DefaultActivationPipeName, RuntimeProfile.InstanceSuffix);
        }

        // Requests initial ownership; createdNew false means another instance already holds the
        // name, so this process only signals it over the pipe and exits with 0.
        instanceMutex = new Mutex(true, instanceMutexName, out var createdNew);
        ownsInstanceMutex = createdNew;
        if (!createdNew)
        {
            NotifyRunningInstance();
            Shutdown(0);
            return;
        }

        FileLogger.LogAppStart();
        FileLogger.Info(
            $"Native runtime environment selected. Channel={RuntimeProfile.EnvironmentName}; "
            + $"Updates={RuntimeProfile.AllowsNativeUpdates}; "
            + $"IsolatedData={RuntimeProfile.IsolatedDataDirectory ?? "(legacy production storage)"}");
        if (IsDeploymentPreview)
        {
            FileLogger.Info($"Deployment preview started. Build={DeploymentPreviewBuildId}; LiveProduction={IsProductionLivePreview}; Executable={Environment.ProcessPath}");
        }

        if (IsUiAutomationTest)
        {
            FileLogger.Info(string.Concat("Isolated WPF UI automation fixture started. Run=", UiAutomationTestRunId, "; Executable=", Environment.ProcessPath));
        }

        // Skipped in preview mode; when the relaunch under the canonical filename succeeds, this
        // process exits before creating the store.
        if (!IsDeploymentPreview && TryCompleteAccidentalUpdateLaunch())
        {
            Shutdown(0);
            return;
        }

        base.OnStartup(e);
        // The display resolution is changed only on normal launches, never for tests or previews.
        if (!IsUiAutomationTest && !IsDeploymentPreview)
        {
            DisplayResolutionService.TryApplyMaximumPrimaryResolution();
        }

        // Explicit shutdown covers the period when only the startup window exists; it is switched
        // to OnMainWindowClose once MainWindow is set.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var startupWindow = new StartupWindow();
        startupWindow.SetStage("Starting SyviDex POS", "Preparing the protected technician workstation.", 8);
        startupWindow.Show();
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

        // Repeats only when the recovery dialog returns Retry or ResetWithBackup; success breaks
        // out, and every other path returns after Shutdown.
        while (true)
        {
            try
            {
                // A fresh store is created on each attempt, so a retry does not reuse a
                // half-initialized instance.
                var localStore = CreateLocalSecureStore();
                // Progress<T> captures the UI synchronization context here, so SetStage runs on
                // the dispatcher even though InitializeAsync runs on a pool thread.
                var startupProgress = new Progress<LocalStoreInitializationProgress>(
                    progress => startupWindow.SetStage(progress.Title, progress.Detail, progress.Percent));
                await Task.Run(async () => await localStore.InitializeAsync(CancellationToken.None, startupProgress));

                startupWindow.SetStage("Preparing the first screen", "Connecting the protected workspace to the technician interface.", 94);
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

                var mainWindow = new MainWindow(localStore);
                MainWindow = mainWindow;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                mainWindow.Show();
                WpfInputStartupGuard.MarkWindowShown(RuntimeProfile);
                // Failing to record the visible-window phase is only logged and does not stop
                // startup.
                try
                {
                    NativeUpdateTransactionStore.RecordWindowVisible(RuntimeProfile, PendingUpdateTransactionId, Environment.ProcessPath);
                }
                catch (Exception ex)
                {
                    FileLogger.Error(string.Concat("Native update visible-window phase could not be recorded. Transaction=", PendingUpdateTransactionId), ex);
                }

                startupWindow.SetStage("Workstation ready", "Opening SyviDex POS.", 100);
                startupWindow.Close();
                // Fire-and-forget; the method catches and logs its own exceptions.
                _ = ConfirmUpdateStartupAfterStabilityAsync(mainWindow, PendingUpdateTransactionId, Environment.ProcessPath);
                break;
            }
            catch (Exception exception)
            {
                // Only a workspace key-access failure found anywhere in the exception tree offers
                // recovery; any other failure shows an error box and exits with 1.
                var securityFailure = FindWorkspaceSecurityFailure(exception);
                if (securityFailure is null)
                {
                    startupWindow.Close();
                    FileLogger.Error("SyviDex POS could not complete native startup.", exception);
                    MessageBox.Show(
                        "SyviDex POS could not complete startup.\n\nNo local data was deleted or reset. Close any other SyviDex POS process and try again. If the problem continues, send the support log to SyviDex POS.",
                        "SyviDex POS could not start",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    Shutdown(1);
                    return;
                }

                // Hidden rather than closed, so the same window can be shown again if recovery is
                // retried.
                startupWindow.Hide();
                FileLogger.Error("SyviDex POS detected a protected local workspace key-access failure. No automatic reset was performed.", securityFailure);
                var recoveryWindow = new WorkspaceRecoveryWindow(securityFailure, RuntimeProfile);
                recoveryWindow.ShowDialog();
                // Any decision other than Retry or ResetWithBackup ends the process with code 1.
                if (recoveryWindow.Decision is not (WorkspaceRecoveryDecision.Retry or WorkspaceRecoveryDecision.ResetWithBackup))
                {
                    startupWindow.Close();
                    Shutdown(1);
                    return;
                }

                startupWindow.SetStage("Restarting protected workspace", "Applying the selected recovery action without deleting the preserved backup.", 10);
                startupWindow.Show();
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            }
        }

        // The listener starts only after a successful startup; until then a second launch finds no
        // pipe server and its notification simply fails.
        activationCancellation = new CancellationTokenSource();
        _ = ListenForActivationAsync(activationCancellation.Token);
    }

    /// <summary>
    /// Confirms an update transaction only if, 15 seconds after startup, the same window is still
    /// MainWindow, loaded and visible; an empty or whitespace id returns at once, and failures are
    /// logged, not thrown.
    /// </summary>
    private async Task ConfirmUpdateStartupAfterStabilityAsync(WpfWindow startedWindow, string transactionId, string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(transactionId))
        {
            return;
        }

        try
        {
            await Task.Delay(TimeSpan.FromSeconds(15));
            await Dispatcher.InvokeAsync(() =>
            {
                // Checked on the dispatcher because window properties may only be read on the UI
                // thread.
                if (MainWindow != startedWindow || !startedWindow.IsLoaded || !startedWindow.IsVisible)
                {
                    FileLogger.Warning("Native update startup confirmation withheld because the main window was not stable. Transaction=" + transactionId);
                    return;
                }

                NativeUpdateTransactionStore.CompleteStartup(RuntimeProfile, transactionId, executablePath);
            }, DispatcherPriority.Normal);
        }
        catch (Exception ex)
        {
            FileLogger.Error("Native update startup stability confirmation failed. Transaction=" + transactionId, ex);
        }
    }

    /// <summary>
    /// Passes a local-store folder under the isolated data directory when one is configured,
    /// otherwise null.
    /// </summary>
    private static LocalSecureStore CreateLocalSecureStore()
    {
        var isolatedDirectory = RuntimeProfile.IsolatedDataDirectory;
        return new LocalSecureStore(
            !string.IsNullOrEmpty(isolatedDirectory) ? Path.Combine(isolatedDirectory, "local-store") : null,
            null);
    }

    /// <summary>
    /// Walks the InnerException chain; at an AggregateException it flattens and searches each inner
    /// exception depth-first. For example, AggregateException{IOException,
    /// AggregateException{LocalWorkspaceSecurityException}} flattens to the IOException and the
    /// security exception, and the latter is returned.
    /// </summary>
    private static LocalWorkspaceSecurityException? FindWorkspaceSecurityFailure(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is LocalWorkspaceSecurityException securityException)
            {
                return securityException;
            }

            if (current is AggregateException aggregate)
            {
                var nested = aggregate.Flatten().InnerExceptions
                    .Select(FindWorkspaceSecurityFailure)
                    .FirstOrDefault(candidate => candidate is not null);
                if (nested is not null)
                {
                    return nested;
                }
            }
        }

        return null;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Cancelling stops the activation listener before its token source is disposed.
        activationCancellation?.Cancel();
        activationCancellation?.Dispose();
        // The mutex is released only if this process owns it, since a non-owner's ReleaseMutex
        // throws.
        if (ownsInstanceMutex)
        {
            instanceMutex?.ReleaseMutex();
        }

        instanceMutex?.Dispose();
        if (!isAuxiliaryProcess)
        {
            FileLogger.Info($"App exit. Code={e.ApplicationExitCode}");
        }

        base.OnExit(e);
    }

    /// <summary>
    /// Best effort: it connects for up to 1500 ms and writes one byte, and any failure is swallowed
    /// so the second launch still exits normally.
    /// </summary>
    private void NotifyRunningInstance()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", activationPipeName, PipeDirection.Out);
            client.Connect(1500);
            client.WriteByte(1);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each loop builds a single-instance pipe server, waits for one client, reads one byte and
    /// activates the window. Cancellation ends the loop, while any other error is logged and the
    /// loop starts a new server.
    /// </summary>
    private async Task ListenForActivationAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(
                    activationPipeName,
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(cancellationToken);
                // The byte's value is ignored; the connection itself is the signal.
                server.ReadByte();
                await Dispatcher.InvokeAsync(ActivateMainWindow);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                FileLogger.Warning("Single-instance activation listener failed: " + ex.Message);
            }
        }
    }

    private void ActivateMainWindow()
    {
        var window = MainWindow;
        if (window is null)
        {
            return;
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Show();
        window.Activate();
        // Setting Topmost on and then off brings the window to the front without leaving it always
        // on top.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    /// <summary>
    /// Render-thread failures are handled first, then legacy stylus startup failures; any other
    /// exception leaves e.Handled false, so WPF's default unhandled behaviour applies after
    /// logging.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        FileLogger.Error("Unhandled UI exception.", e.Exception);
        if (WpfGraphicsRecovery.IsRenderThreadFailure(e.Exception))
        {
            e.Handled = true;
            BeginGraphicsRecovery();
            // Exits with 1 whether or not recovery started a new process.
            Shutdown(1);
            return;
        }

        if (!WpfInputStartupGuard.IsLegacyStylusStartupFailure(e.Exception))
        {
            return;
        }

        e.Handled = true;
        // The mutex is released before safe mode starts, so the new process can claim the instance
        // name.
        ReleaseSingleInstanceForRecovery("safe-input recovery");
        if (WpfInputStartupGuard.TryStartSafeMode(RuntimeProfile, StartupArguments, Environment.ProcessPath))
        {
            Shutdown(1);
            return;
        }

        FileLogger.Warning("Legacy WPF input recovery was unavailable; SyviDex POS is stopping without repeating the startup loop.");
        Shutdown(1);
    }

    /// <summary>
    /// The first call wins the flag. If software rendering is already configured, it shows a
    /// message and does not restart again. Otherwise it saves software mode, releases the mutex and
    /// restarts the same executable.
    /// </summary>
    private void BeginGraphicsRecovery()
    {
        if (Interlocked.Exchange(ref graphicsRecoveryStarted, 1) != 0)
        {
            return;
        }

        if (WpfGraphicsRecovery.IsSoftwareRenderingConfigured(RuntimeProfile))
        {
            FileLogger.Warning("Exact UCEERR_RENDERTHREADFAILURE 0x88980406 occurred while Safe Display Mode was already active; restart was not repeated.");
            WpfGraphicsRecovery.ShowSafeModeFailureMessage();
            return;
        }

        FileLogger.Warning("Exact UCEERR_RENDERTHREADFAILURE 0x88980406 detected. Applying workstation-only Safe Display Mode without changing orders or payments.");
        WpfGraphicsRecovery.ShowPatchRequiredMessage();
        // If the mode cannot be saved, the process does not restart.
        if (!WpfGraphicsRecovery.TrySetRenderingMode(RuntimeProfile, "software"))
        {
            WpfGraphicsRecovery.ShowModeSaveFailureMessage();
            return;
        }

        ReleaseSingleInstanceForRecovery("Safe Display Mode recovery");
        if (!WpfGraphicsRecovery.TryRestartSameExecutable(StartupArguments, Environment.ProcessPath))
        {
            WpfGraphicsRecovery.ShowRestartUnavailableMessage();
        }
    }

    /// <summary>
    /// Returns false with no side effects when software rendering is not configured or automatic
    /// mode cannot be saved; otherwise it shuts down with 0 and returns whether the restart
    /// started.
    /// </summary>
    internal bool TryRestoreAutomaticGraphicsMode()
    {
        if (!WpfGraphicsRecovery.IsSoftwareRenderingConfigured(RuntimeProfile))
        {
            return false;
        }

        if (!WpfGraphicsRecovery.TrySetRenderingMode(RuntimeProfile, "automatic"))
        {
            return false;
        }

        ReleaseSingleInstanceForRecovery("automatic graphics mode restore");
        var restarted = WpfGraphicsRecovery.TryRestartSameExecutable(StartupArguments, Environment.ProcessPath);
        if (!restarted)
        {
            WpfGraphicsRecovery.ShowRestartUnavailableMessage();
        }

        Shutdown(0);
        return restarted;
    }

    /// <summary>
    /// Cancels the listener, releases the mutex if owned and disposes it so a replacement process
    /// can claim the name. The ownership flag and field are cleared so OnExit does not release them
    /// again, and failures are logged, not thrown.
    /// </summary>
    private void ReleaseSingleInstanceForRecovery(string recoveryName)
    {
        try
        {
            activationCancellation?.Cancel();
            if (ownsInstanceMutex)
            {
                instanceMutex?.ReleaseMutex();
                ownsInstanceMutex = false;
            }

            instanceMutex?.Dispose();
            instanceMutex = null;
        }
        catch (Exception ex)
        {
            FileLogger.Warning("Single-instance release during " + recoveryName + " failed: " + ex.Message);
        }
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        var exception = e.ExceptionObject as Exception;
        FileLogger.Error("Unhandled application exception.", exception);
        // This handler does not set a handled flag; it only logs and may start graphics recovery.
        if (exception is not null && WpfGraphicsRecovery.IsRenderThreadFailure(exception))
        {
            BeginGraphicsRecovery();
        }
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        FileLogger.Error("Unobserved task exception.", e.Exception);
        // Marking the exception as observed stops it from being treated as unhandled after
        // logging.
        e.SetObserved();
    }

    private static string ParseDeploymentPreviewBuildId(IReadOnlyList<string> args) =>
        ParseSafeArgument(args, "--deployment-preview=");

    /// <summary>
    /// Each argument is split on spaces, and the first token starting with the prefix, in any case,
    /// is used; only letters, digits, '-' and '_' are kept, up to 80 characters. For example,
    /// "--ui-test-run=run_42!;x" gives "run_42x", and a missing argument gives "".
    /// </summary>
    private static string ParseSafeArgument(IReadOnlyList<string> args, string prefix)
    {
        var value = args
            .SelectMany(arg => arg.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .FirstOrDefault(arg => arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            ?.Substring(prefix.Length).Trim() ?? "";
        return new string(value
            .Where(character => char.IsLetterOrDigit(character) || character is '-' or '_')
            .Take(80)
            .ToArray());
    }

    /// <summary>
    /// Returns "" unless the value, after quote trimming, is an absolute http or https URI;
    /// trailing slashes are removed. Because arguments are split on spaces, a URL containing spaces
    /// cannot be passed.
    /// </summary>
    private static string ParseRuntimeBaseUrl(IReadOnlyList<string> args)
    {
        const string prefix = "--runtime-url=";
        var value = args
            .SelectMany(arg => arg.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .FirstOrDefault(arg => arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            ?.Substring(prefix.Length).Trim().Trim('"') ?? "";
        if (value == ""
            || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return "";
        }

        return value.TrimEnd('/');
    }

    private static string ParseRuntimeChannel(IReadOnlyList<string> args)
    {
        // The value is lowercased, and only demo, staging or beta are kept; anything else becomes
        // "".
        var channel = ParseSafeArgument(args, "--runtime-channel=").ToLowerInvariant();
        return channel is "demo" or "staging" or "beta" ? channel : "";
    }

    /// <summary>
    /// Runs only when the executable's own filename is the update filename. It copies itself over
    /// the canonical filename in the same folder, starts that copy, schedules its own deletion and
    /// returns true so the caller exits.
    /// </summary>
    private static bool TryCompleteAccidentalUpdateLaunch()
    {
        try
        {
            var currentPath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(currentPath) || !File.Exists(currentPath))
            {
                return false;
            }

            if (!Path.GetFileName(currentPath).Equals("IxraRen.update.exe", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var directory = Path.GetDirectoryName(currentPath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return false;
            }

            var targetPath = Path.Combine(directory, "IxraRen.exe");
            FileLogger.Warning("App was launched from update filename. Completing replacement before normal startup. Current=" + currentPath + "; Target=" + targetPath);
            Exception? lastError = null;
            // Up to 80 attempts 250 ms apart, roughly 20 seconds; a failure in either the copy or
            // Process.Start triggers another attempt.
            for (var attempt = 1; attempt <= 80; attempt++)
            {
                try
                {
                    File.Copy(currentPath, targetPath, true);
                    FileLogger.Info($"Copied update executable into canonical app filename. Attempt={attempt}; Target={targetPath}");
                    Process.Start(new ProcessStartInfo(targetPath)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = directory
                    });
                    ScheduleDeleteAfterExit(currentPath, Environment.ProcessId);
                    return true;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    Thread.Sleep(250);
                }
            }

            FileLogger.Error("Could not complete accidental update launch replacement.", lastError);
        }
        catch (Exception ex)
        {
            FileLogger.Error("Unexpected update launch recovery failure.", ex);
        }

        return false;
    }

    /// <summary>
    /// Writes a PowerShell script to the temp folder and runs it hidden. The script waits up to 60
    /// seconds for the given process to exit, sleeps 2 seconds, then deletes the file and itself;
    /// failures are only logged.
    /// </summary>
    private static void ScheduleDeleteAfterExit(string filePath, int processId)
    {
        try
        {
            var scriptPath = Path.Combine(Path.GetTempPath(), "IxraRenCleanupUpdate.ps1");
            var script = "param(\n    [Parameter(Mandatory=$true)][string]$Path,\n    [Parameter(Mandatory=$true)][int]$ProcessId\n)\n\n$ErrorActionPreference = \"SilentlyContinue\"\nWait-Process -Id $ProcessId -Timeout 60\nStart-Sleep -Seconds 2\nRemove-Item -LiteralPath $Path -Force\nRemove-Item -LiteralPath $MyInvocation.MyCommand.Path -Force";
            File.WriteAllText(scriptPath, script);
            var powerShellPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell",
                "v1.0",
                "powershell.exe");
            if (!File.Exists(powerShellPath))
            {
                // Falls back to resolving powershell.exe by name when the system-folder copy is
                // missing.
                powerShellPath = "powershell.exe";
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = powerShellPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            startInfo.ArgumentList.Add("-NoProfile");
            startInfo.ArgumentList.Add("-ExecutionPolicy");
            startInfo.ArgumentList.Add("Bypass");
            startInfo.ArgumentList.Add("-File");
            startInfo.ArgumentList.Add(scriptPath);
            startInfo.ArgumentList.Add("-Path");
            startInfo.ArgumentList.Add(filePath);
            startInfo.ArgumentList.Add("-ProcessId");
            // Invariant culture keeps the process id digits free of culture-specific formatting.
            startInfo.ArgumentList.Add(processId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            FileLogger.Warning("Could not schedule update cleanup. Path=" + filePath + "; Error=" + ex.Message);
        }
    }
}
