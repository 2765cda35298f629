/*
 * Wires the launcher window's buttons and menu items to a per-window LaunchState and
 * LauncherActions, and keeps control availability in step with the busy flag, whether the session
 * is configured and the saved install state. It also shows download progress and can write a
 * desktop shortcut through the WScript.Shell COM object.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows;
using App.Theme;
using AssetSync.Bundles;
using Lorvitor.Licensing;
using Lorvitor.Licensing.Desktop;

namespace Lorvitor.Launcher;

internal sealed partial class LauncherWindow : Window
{
    /// <summary>
    /// Install state lives under the user's LocalApplicationData in a Lorvitor folder, and SetBusy
    /// reads it to decide on resume and rollback.
    /// </summary>
    private readonly LocalInstallStore installStore = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvitor"));
    private readonly SubscriptionSession session2;
    private CancellationTokenSource? cancelSource;
    private bool isBusy;
    private bool handingOff;
    private bool updateInProgress;

    /// <summary>True when this launcher carries the app package as an embedded resource.</summary>
    private static bool HasPayload => Assembly.GetExecutingAssembly().GetManifestResourceInfo(Strings.Resource) is not null;

    /// <summary>Without a session of its own the window uses the shared one, and closes it when it closes.</summary>
    public LauncherWindow(SubscriptionSession? session = null)
    {
        InitializeComponent();
        // With no argument, the shared ClientLicense.Session is used for the Configured checks in
        // SetBusy.
        session2 = session ?? ClientLicense.Session;
        ThemeHelper.ApplyWindowTheme(this);
        // LaunchState gets the constructor argument as passed, which may be null, not the resolved
        // session2.
        var state = new LaunchState { Window = this, session = session };
        var actions = new LauncherActions { menu = launcherMenu, context = state };
        launchButton.Click += state.OnLaunchClicked;
        cancelButton.Click += state.OnCancelClicked;
        licenseButton.Click += state.OnLicenseClicked;
        menuButton.Click += actions.ShowMenu;
        checkUpdatesMenuItem.Click += (_, _) => state.CheckUpdate();
        rollbackMenuItem.Click += (_, _) => state.Rollback();
        pickFileMenuItem.Click += async (sender, e) => await onPickFile(sender, e);
        resumeButton.Click += (_, _) => state.SwitchToPrevious();
        installLatestButton.Click += async (_, _) => await InstallAsync();
        Closing += state.OnWindowClosing;
        Closed += state.OnWindowClosed;
        // This sets the idle control layout before UpdateUi runs.
        SetBusy(false);
        UpdateUi();
    }

    private void showPercent(double percent)
    {
        progressBar.IsIndeterminate = false;
        progressBar.Value = percent;
        // The value is not rounded, so 42.5 shows as "42.5%".
        StatusText.Text = percent + "%";
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void SetBusy(bool busy)
    {
        isBusy = busy;
        // Launch and update checks need both an idle window and a configured session.
        launchButton.IsEnabled = checkUpdatesMenuItem.IsEnabled = !busy && session2.Configured;
        menuButton.IsEnabled = licenseButton.IsEnabled = !busy;
        resumeButton.IsEnabled = !busy && session2.Configured;
        // Resume is hidden while busy, or when LoadState returns null because no install is
        // recorded.
        resumeButton.Visibility = busy || installStore.LoadState() is null ? Visibility.Collapsed : Visibility.Visible;
        rollbackMenuItem.IsEnabled = !busy && installStore.LoadState()?.Previous is not null;
        // Cancel shows only when there is a token source to cancel.
        cancelButton.IsEnabled = busy && cancelSource != null;
        cancelButton.Visibility = cancelButton.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        progressBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // The bar spins until showPercent sets a real value.
        progressBar.IsIndeterminate = busy;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void CreateShortcut(string target)
    {
        // The ProgID lookup returns null when the scripting host is absent, so that case throws.
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell unavailable.");
        dynamic? shell = Activator.CreateInstance(shellType);
        dynamic? shortcut = null;
        try
        {
            shortcut = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Lorvitor Agent.lnk"));
            shortcut.TargetPath = target;
            shortcut.WorkingDirectory = Path.GetDirectoryName(target);
            // ",0" selects the first icon embedded in the target file.
            shortcut.IconLocation = target + ",0";
            shortcut.Save();
        }
        finally
        {
            // The shortcut is null if shell.CreateShortcut threw, but the shell object is released
            // either way.
            if (shortcut is not null)
                Marshal.FinalReleaseComObject(shortcut);

            Marshal.FinalReleaseComObject(shell);
        }
    }
}
