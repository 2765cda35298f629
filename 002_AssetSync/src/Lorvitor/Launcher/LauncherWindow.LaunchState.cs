/*
 * Handles the launcher window's button and window events through the nested LaunchState, which
 * reaches into the window's fields. Launching first reads the saved install state. If a version is
 * recorded, it starts that executable. Otherwise it installs from an embedded resource once a
 * session is ensured, or rolls back when there is no payload. Any exception is shown in the status
 * text, and closing is refused while the window is busy.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using App.Theme;
using AssetSync.Bundles;
using Lorvitor.Licensing;
using Lorvitor.Licensing.Desktop;

namespace Lorvitor.Launcher;

internal sealed partial class LauncherWindow : Window
{
  // ─────────────────────────────────────────────────────────────────────
  #region orchestration

  private static void KillRunningInstances()
  {
    // Gathers processes under either name into one array, so the check below sees both.
    Process[] running = Process.GetProcessesByName("Lorvitor")
      .Concat(Process.GetProcessesByName(Strings.Process))
      .ToArray();

    // The finally disposes every Process handle, even when the throw fires; the processes
    // themselves keep running.
    try
    {
      if (running.Length != 0)
        throw new InvalidOperationException(Strings.AlreadyRunning);
    }
    finally
    {
      foreach (Process process in running)
        process.Dispose();
    }
  }

  private static void LaunchExecutable(string exe)
  {
    KillRunningInstances();

    // The working directory is the executable's own folder, so its relative paths resolve there.
    ProcessStartInfo launch = new(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe)! };

    Process.Start(launch);
  }
  #endregion

  // ─────────────────────────────────────────────────────────────────────
  #region presentation

  private void ShowError(Exception ex)
  {
    // Cancellation is reported as "Cancelled." instead of as an error message.
    this.StatusText.Text =
      ex is OperationCanceledException
        ? "Cancelled."
        : "Error: " + ex.Message;

    this.StatusText.Visibility = Visibility.Visible;

    this.StatusText.Foreground = ThemeHelper.ParseBrush("#ff6a6a");
  }

  private static string GetApplicationDirectory()
  {
    string? process = Environment.ProcessPath;
    // ProcessPath may be null, and GetDirectoryName returns null for a root path; both fall back
    // to AppContext.BaseDirectory.
    return process is null
      ? AppContext.BaseDirectory
      : Path.GetDirectoryName(process) ?? AppContext.BaseDirectory;
  }

  private static string FindPayloadPath()
  {
    string documents = Environment.GetFolderPath(
      Environment.SpecialFolder.MyDocuments);

    string icon = Path.Combine(documents, Strings.Folder);

    // The fallback folder is returned without checking that it exists.
    return File.Exists(Path.Combine(icon, Strings.Icon))
      ? icon
      : Path.Combine(documents, Strings.Fallback);
  }
  #endregion

  private sealed partial class LaunchState
  {
    public LauncherWindow Window;
    public SubscriptionSession session;

    internal void OnLicenseClicked(object sender, RoutedEventArgs e)
    {
      new LicenseWindow(this.Window.session2, null) { Owner = this.Window }.ShowDialog();
      this.Window.UpdateUi(null);
    }

    internal void OnCancelClicked(object sender, RoutedEventArgs e) =>
      this.Window.cancelSource?.Cancel();

    internal async void OnLaunchClicked(object sender, RoutedEventArgs e)
    {
      try
      {
        VersionChange change = this.Window.installStore.LoadState();
        // A non-null saved state means an installed version exists, so the install path is
        // skipped.
        if (change != null)
        {
          LaunchExecutable(this.Window.installStore.LocateExecutable(change.Current));
          return;
        }

        if (HasPayload)
        {
          // Install runs only when EnsureSessionAsync returns true, with the default cancellation
          // token.
          if (await this.Window.EnsureSessionAsync())
            await this.Window.InstallAsync(
              () => Assembly.GetExecutingAssembly().GetManifestResourceStream(Strings.Resource),
              default);
        }
        else
        {
          await this.Window.RollbackAsync();
        }
      }
      catch (Exception ex)
      {
        this.Window.ShowError(ex);
      }
    }

    internal void OnWindowClosing(object sender, CancelEventArgs e)
    {
      if (this.Window.isBusy)
      {
        // Setting Cancel keeps the window open while work is in progress.
        e.Cancel = true;
        this.Window.StatusText.Text = Strings.ClosingBusy;
      }
    }

    internal void OnWindowClosed(object sender, EventArgs e)
    {
      if (this.session == null)
        ClientLicense.Close();
    }
  }
}
