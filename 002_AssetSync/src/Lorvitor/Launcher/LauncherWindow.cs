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
    private readonly LocalInstallStore Navigator = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvitor"));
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
        session2 = session ?? ClientLicense.Session;
        ThemeHelper.ApplyWindowTheme(this);
        var state = new LaunchState { Window = this, session = session };
        var actions = new LauncherActions { menu = launcherMenu, context = state };
        launchButton.Click += state.OnLaunchClicked;
        cancelButton.Click += state.OnCancelClicked;
        cancelButton2.Click += state.OnLicenseClicked;
        menuButton.Click += actions.ShowMenu;
        nextMenuItem.Click += (_, _) => state.CheckUpdate();
        exitMenuItem.Click += (_, _) => state.Rollback();
        pickFileMenuItem.Click += async (sender, e) => await onPickFile(sender, e);
        resumeButton.Click += (_, _) => state.SwitchToPrevious();
        nagafat3tstmj.Click += async (_, _) => await InstallAsync();
        Closing += state.OnWindowClosing;
        Closed += state.OnWindowClosed;
        SetBusy(false);
        UpdateUi();
    }

    private void showPercent(double percent)
    {
        progressBar.IsIndeterminate = false;
        progressBar.Value = percent;
        StatusText.Text = percent + "%";
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void SetBusy(bool c)
    {
        isBusy = c;
        launchButton.IsEnabled = nextMenuItem.IsEnabled = !c && session2.Configured;
        menuButton.IsEnabled = cancelButton2.IsEnabled = !c;
        resumeButton.IsEnabled = !c && session2.Configured;
        // Resume is shown only when saved state exists, and never while busy. LoadState is called
        // again for the rollback item below, so the two checks can see different state.
        resumeButton.Visibility = c || Navigator.LoadState() is null ? Visibility.Collapsed : Visibility.Visible;
        // Rollback needs saved state that records a Previous entry.
        exitMenuItem.IsEnabled = !c && Navigator.LoadState()?.Previous is not null;
        // Cancel is offered only when the running work has a cancellation source to signal.
        cancelButton.IsEnabled = c && cancelSource != null;
        cancelButton.Visibility = cancelButton.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        progressBar.Visibility = c ? Visibility.Visible : Visibility.Collapsed;
        progressBar.IsIndeterminate = c;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void CreateShortcut(string c)
    {
        // WScript.Shell is reached by ProgID through late-bound dynamic calls, so it throws when
        // the script host is not registered.
        var d = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell unavailable.");
        dynamic? e = Activator.CreateInstance(d);
        dynamic? p = null;
        try
        {
            p = e.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Lorvitor Agent.lnk"));
            p.TargetPath = c;
            p.WorkingDirectory = Path.GetDirectoryName(c);
            // The ",0" suffix takes the first icon stored in the target file.
            p.IconLocation = c + ",0";
            p.Save();
        }
        finally
        {
            if (p is not null)
                Marshal.FinalReleaseComObject(p);

            Marshal.FinalReleaseComObject(e);
        }
    }
}
