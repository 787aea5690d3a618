/*
 * Starts the desktop Shell and keeps it to one running instance per product directory. OnStartup
 * works in a fixed order: it decides platform mode, normalises path arguments into process
 * environment variables, starts diagnostics in platform mode, runs the environment guard, resolves
 * the product directory, acquires the single-instance coordinator and runtime lease, and then
 * shows the main window. The coordinator and lease are held in fields so that OnExit can dispose
 * them. Diagnostics exception handlers are registered only when logging is enabled, and the same
 * flag decides whether OnExit unregisters them. Class-wide handlers remove native focus rings and
 * stop a bare Alt press from reaching the window.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using ZalleBex.Contracts.Packs;
using ZalleBex.PlatformCore;
using ZalleBex.Shell.Desktop.Startup;
using ZalleBex.Shell.Desktop.Updates;

namespace ZalleBex.Shell.Desktop;

/// <summary>
/// 桌面应用入口。
/// </summary>
public partial class App : Application
{
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr windowHandle);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr windowHandle, int command);

    /// <summary>
    /// Set by TryAcquire in OnStartup; stays null when startup stops before that call, which is why
    /// OnExit disposes it with a null check.
    /// </summary>
    private DesktopSingleInstanceCoordinator? singleInstanceCoordinator;
    /// <summary>
    /// Acquired only after this process wins the single-instance check, and released in OnExit.
    /// </summary>
    private ProductRuntimeLease? productRuntimeLease;
    /// <summary>
    /// Copied from PlatformDiagnosticLog.IsEnabled after Initialize; OnExit writes the exit record
    /// and unregisters the exception handlers only when this is true.
    /// </summary>
    private bool platformDiagnosticsEnabled;

    /// <summary>
    /// 初始化应用对象。
    /// </summary>
    public App()
    {
        // Keep click focus fully owned by our styled controls. In particular, the
        // native focus ring around symmetric "minus/add" controls looks like an
        // old selection state that has to be clicked multiple times to clear.
        EventManager.RegisterClassHandler(
            typeof(Control),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnControlLoaded),
            true);
        // The final true argument (handledEventsToo) makes these class handlers run even after
        // another handler has already marked the key event handled.
        EventManager.RegisterClassHandler(
            typeof(Window),
            Keyboard.PreviewKeyDownEvent,
            new KeyEventHandler(OnPreviewKeyDown),
            true);
        EventManager.RegisterClassHandler(
            typeof(Window),
            Keyboard.PreviewKeyUpEvent,
            new KeyEventHandler(OnPreviewKeyUp),
            true);
    }

    private static void OnControlLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is Control control)
        {
            control.FocusVisualStyle = null;
        }
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so a bare
        // Alt press is detected through SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.LeftAlt or Key.RightAlt)
        {
            // Keyboard accelerators stay available; bare Alt only toggles native menu focus.
            e.Handled = true;
        }
    }

    private static void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.LeftAlt or Key.RightAlt)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// 处理应用启动。
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Startup order matters: ApplyLaunchPathArguments writes the environment variables before
        // diagnostics start and before any later code reads them.
        base.OnStartup(e);

        bool platformMode = ResolvePlatformMode(e.Args);
        ApplyLaunchPathArguments(e.Args, platformMode);
        if (platformMode)
        {
            InitializePlatformDiagnostics(e.Args);
        }
        ReleaseRuntimeEnvironmentCheckResult environmentCheck = ReleaseRuntimeEnvironmentGuard.Check();
        if (!environmentCheck.Passed)
        {
            PlatformDiagnosticLog.WriteError(
                "shell.environment_guard_failed",
                environmentCheck.Message);
            MessageBox.Show(
                environmentCheck.Message,
                "运行环境异常",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Shutdown(1);
            return;
        }

        // An explicit --product-dir wins. When it is absent or blank, the folder tree above the
        // executable is searched, and that search may return an empty string.
        string productDirectory = ResolveProductDirectoryArgument(e.Args);
        if (string.IsNullOrWhiteSpace(productDirectory))
        {
            productDirectory = ResolvePackagedProductDirectory();
        }

        try
        {
            // A false result means another instance already owns this product directory. This
            // process exits with code 0 and does not acquire a runtime lease.
            if (!DesktopSingleInstanceCoordinator.TryAcquire(productDirectory, out singleInstanceCoordinator))
            {
                PlatformDiagnosticLog.WriteInfo(
                    "shell.secondary_instance_exit",
                    "A secondary platform Shell instance exited after activating the existing instance.");
                Shutdown(0);
                return;
            }

            // Failures in the single-instance check and in the lease share this catch, and both
            // stop startup with exit code 1.
            productRuntimeLease = ProductRuntimeLease.AcquireIfInstalled(productDirectory);
        }
        catch (Exception ex)
        {
            PlatformDiagnosticLog.WriteException(
                "shell.runtime_lease_failed",
                ex,
                "The platform Shell could not establish its runtime protection.");
            MessageBox.Show(
                "无法建立产品运行保护，软件不会继续启动。\n\n" + ex.Message,
                "启动失败",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        try
        {
            var mainWindow = new MainWindow(productDirectory, platformMode);
            MainWindow = mainWindow;
            mainWindow.Show();
            // The activation listener starts only after MainWindow is assigned and shown, so an
            // activation request always finds a window to bring forward.
            singleInstanceCoordinator.StartActivationListener(ActivateMainWindow);
            PlatformDiagnosticLog.WriteInfo(
                "shell.main_window_shown",
                "The platform Shell main window was shown.");
        }
        catch (Exception ex)
        {
            PlatformDiagnosticLog.WriteException(
                "shell.main_window_failed",
                ex,
                "The platform Shell main window could not be created.");
            // The message shows the diagnostic support reference instead of the exception text,
            // unlike the runtime lease failure above.
            MessageBox.Show(
                "平台界面暂时无法打开，请重新启动后再试。\n\n诊断编号：" + PlatformDiagnosticLog.SupportReference,
                "启动失败",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// 处理应用退出。
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // The runtime lease is disposed before the coordinator. Both are null-checked because
        // startup can exit before either is created.
        productRuntimeLease?.Dispose();
        singleInstanceCoordinator?.Dispose();

        if (platformDiagnosticsEnabled)
        {
            PlatformDiagnosticLog.WriteInfo(
                "shell.exit",
                "The platform Shell is exiting.",
                new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["exitCode"] = e.ApplicationExitCode
                });
            UnregisterPlatformExceptionHandlers();
            // Clean shutdown is marked only after the exception handlers are unregistered, so no
            // handler can mark the run unclean after this point.
            PlatformDiagnosticLog.MarkCleanShutdown();
        }

        base.OnExit(e);
    }

    private void InitializePlatformDiagnostics(string[] args)
    {
        // Install root precedence: --install-root argument, then the ZALLEBEX_INSTALL_ROOT
        // variable that ApplyLaunchPathArguments has already normalised, then the platform
        // default.
        string installRoot = ResolveArgumentValue(args, "--install-root");
        if (string.IsNullOrWhiteSpace(installRoot))
        {
            installRoot = Environment.GetEnvironmentVariable("ZALLEBEX_INSTALL_ROOT");
        }
        if (string.IsNullOrWhiteSpace(installRoot))
        {
            installRoot = PlatformInstallLayout.GetDefaultInstallRoot();
        }

        PlatformDiagnosticLog.Initialize(installRoot, "shell");
        platformDiagnosticsEnabled = PlatformDiagnosticLog.IsEnabled;
        if (!platformDiagnosticsEnabled)
        {
            return;
        }

        // These handlers are added only when logging is enabled. This matches the condition OnExit
        // uses to remove them.
        DispatcherUnhandledException += App_OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_OnUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_OnUnobservedTaskException;
        PlatformDiagnosticLog.WriteInfo(
            "shell.start",
            "Platform Shell started.",
            new System.Collections.Generic.Dictionary<string, object?>
            {
                ["is64BitProcess"] = Environment.Is64BitProcess,
                ["osVersion"] = Environment.OSVersion.VersionString
            });
    }

    private void UnregisterPlatformExceptionHandlers()
    {
        DispatcherUnhandledException -= App_OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_OnUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= TaskScheduler_OnUnobservedTaskException;
    }

    private static void App_OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // The handler leaves e.Handled unset, so WPF's own unhandled-exception behaviour still
        // follows the log entry.
        PlatformDiagnosticLog.MarkUncleanShutdown();
        PlatformDiagnosticLog.WriteException(
            "shell.dispatcher_unhandled_exception",
            e.Exception,
            "An unhandled UI thread exception occurred.");
    }

    private static void CurrentDomain_OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        PlatformDiagnosticLog.MarkUncleanShutdown();
        PlatformDiagnosticLog.WriteException(
            "shell.appdomain_unhandled_exception",
            e.ExceptionObject as Exception,
            "An unhandled AppDomain exception occurred.",
            new System.Collections.Generic.Dictionary<string, object?>
            {
                ["isTerminating"] = e.IsTerminating
            });
    }

    /// <summary>
    /// Unlike the other two handlers, this one only logs. It does not mark an unclean shutdown and
    /// does not call SetObserved.
    /// </summary>
    private static void TaskScheduler_OnUnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        PlatformDiagnosticLog.WriteException(
            "shell.unobserved_task_exception",
            e.Exception,
            "An unobserved task exception occurred.");
    }

    private void ActivateMainWindow()
    {
        // BeginInvoke queues the work on the UI dispatcher, so this method can be called from any
        // thread, such as the coordinator's activation listener.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            Window? window = MainWindow;
            if (window == null)
            {
                return;
            }

            // A hidden window is shown and a minimised one is restored before it is brought
            // forward.
            if (!window.IsVisible)
            {
                window.Show();
            }
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            IntPtr handle = new WindowInteropHelper(window).Handle;
            // The handle stays Zero until the window has a native HWND, so the Win32 calls are
            // skipped in that case and only WPF Activate runs.
            if (handle != IntPtr.Zero)
            {
                ShowWindow(handle, 5);
                SetForegroundWindow(handle);
            }

            window.Activate();
        }));
    }

    /// <summary>
    /// Uses the same rules as ResolveArgumentValue, applied to --product-dir.
    /// </summary>
    private static string ResolveProductDirectoryArgument(string[] args)
    {
        if (args == null)
        {
            return string.Empty;
        }

        for (int index = 0; index < args.Length - 1; index++)
        {
            if (string.Equals(args[index], "--product-dir", StringComparison.OrdinalIgnoreCase))
            {
                return args[index + 1] ?? string.Empty;
            }
        }

        return string.Empty;
    }

    private static string ResolvePackagedProductDirectory()
    {
        try
        {
            // Walks from the executable's folder up through each parent. The first folder that
            // holds both app/product/ui.pack and app/product/product-install.manifest is the
            // product directory.
            DirectoryInfo? current = new DirectoryInfo(Path.GetFullPath(AppContext.BaseDirectory));
            while (current != null)
            {
                string candidate = current.FullName;
                if (File.Exists(Path.Combine(candidate, "app", "product", "ui.pack")) &&
                    File.Exists(Path.Combine(candidate, "app", "product", "product-install.manifest")))
                {
                    return candidate;
                }
                current = current.Parent;
            }
        }
        catch
        {
        }

        // Any I/O or path exception during the walk also leads to this empty result.
        return string.Empty;
    }

    private static void ApplyLaunchPathArguments(string[] args, bool platformMode)
    {
        // For each root the order is: command-line argument, then the environment variable and the
        // default (platform mode only). A found value is expanded and made absolute, then written
        // back to the environment variable for the rest of the process. For example, "%TEMP%\\gt"
        // becomes a full path such as C:\\Users\\x\\AppData\\Local\\Temp\\gt.
        string installRoot = ResolveArgumentValue(args, "--install-root");
        if (platformMode && string.IsNullOrWhiteSpace(installRoot))
        {
            installRoot = Environment.GetEnvironmentVariable("ZALLEBEX_INSTALL_ROOT");
        }
        if (platformMode && string.IsNullOrWhiteSpace(installRoot))
        {
            installRoot = PlatformInstallLayout.GetDefaultInstallRoot();
        }
        if (!string.IsNullOrWhiteSpace(installRoot))
        {
            installRoot = Path.GetFullPath(Environment.ExpandEnvironmentVariables(installRoot));
            Environment.SetEnvironmentVariable("ZALLEBEX_INSTALL_ROOT", installRoot);
        }

        string userDataRoot = ResolveArgumentValue(args, "--user-data-root");
        if (platformMode && string.IsNullOrWhiteSpace(userDataRoot))
        {
            userDataRoot = Environment.GetEnvironmentVariable("ZALLEBEX_USER_DATA_ROOT");
        }
        if (platformMode && string.IsNullOrWhiteSpace(userDataRoot) && !string.IsNullOrWhiteSpace(installRoot))
        {
            userDataRoot = Path.Combine(installRoot, "user-data");
        }
        if (!string.IsNullOrWhiteSpace(userDataRoot))
        {
            userDataRoot = Path.GetFullPath(Environment.ExpandEnvironmentVariables(userDataRoot));
            Environment.SetEnvironmentVariable("ZALLEBEX_USER_DATA_ROOT", userDataRoot);
        }

        // The entry root and host executable are passed through exactly as given, without
        // expansion or GetFullPath.
        string entryRoot = ResolveArgumentValue(args, "--entry-root");
        if (!string.IsNullOrWhiteSpace(entryRoot))
        {
            Environment.SetEnvironmentVariable("ZALLEBEX_ENTRY_ROOT", entryRoot);
        }

        string hostExe = ResolveArgumentValue(args, "--host-exe");
        if (!string.IsNullOrWhiteSpace(hostExe))
        {
            Environment.SetEnvironmentVariable("ZALLEBEX_HOST_EXE", hostExe);
        }
    }

    private static string ResolveArgumentValue(string[] args, string name)
    {
        if (args == null)
        {
            return string.Empty;
        }

        // The loop stops one item early, so a flag given as the last argument has no value and is
        // ignored. The first matching flag wins, and flag names are compared case-insensitively.
        for (int index = 0; index < args.Length - 1; index++)
        {
            if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[index + 1] ?? string.Empty;
            }
        }

        return string.Empty;
    }

    private static bool ResolvePlatformMode(string[] args)
    {
        // Platform mode is on when --platform appears at any position in the arguments, or when a
        // platform.mode marker file sits next to the executable. An error while checking for the
        // file counts as off.
        if (args != null && args.Any(argument => string.Equals(argument, "--platform", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        try
        {
            return File.Exists(Path.Combine(AppContext.BaseDirectory, "platform.mode"));
        }
        catch
        {
            return false;
        }
    }
}
