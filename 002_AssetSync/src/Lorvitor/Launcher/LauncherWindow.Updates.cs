/*
 * Updates the app through the launcher window. The first path ends running instances, makes sure a
 * session exists, asks the client for the "app" release and compares it with the installed
 * version. If an update is needed, it downloads the release to a temporary file and passes that
 * file to InstallAsync. The second path installs a local file the user picks. Both paths do
 * nothing while handingOff is set and report failures through ShowError.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Lorvitor.Licensing;

namespace Lorvitor.Launcher;

/// <summary>
/// The release-channel updater: sign in with a license, discover the app release,
/// stage its files and hand off to the app.
/// </summary>
internal sealed partial class LauncherWindow : Window
{
    /// <summary>Runs the update flow on the window, so the user sees where it stopped if anything fails.</summary>
    private async Task CheckForUpdatesAsync()
    {
        if (handingOff) return;

        using var cancellation = new CancellationTokenSource();
        // The source is shared through cancelSource only for this run. The outer finally clears
        // it, and this happens before the using disposes it.
        cancelSource = cancellation;
        try
        {
            try
            {
                KillRunningInstances();
                if (!await EnsureSessionAsync()) return;

                SetBusy(true);
                StatusText.Visibility = Visibility.Visible;
                StatusText.Text = "Checking for updates…";
                var release = await session2.Client.GetUpdateAsync("app", null, cancellation.Token);
                var current = installStore.LoadState()?.Current;
                // Version compares each number in turn, so installed 1.2.0 against release 1.10.0
                // is older and the download goes ahead. If either version fails to parse, it
                // downloads too.
                if (current != null
                    && Version.TryParse(current.Version, out var installed)
                    && Version.TryParse(release.Version, out var latest)
                    && installed >= latest)
                { SetBusy(false); UpdateUi("You're up to date: " + current.Version + "."); return; }

                // The GUID in "N" format keeps each run's file name distinct, and the finally
                // deletes the file even after a failure.
                var file = Path.Combine(Path.GetTempPath(), "LorvitorNxk" + Guid.NewGuid().ToString("N") + ".exe");
                try
                {
                    // The fraction f is scaled to a percent, so 0.456 shows as 46.
                    await session2.Client.DownloadAsync(release, file, new Progress<double>(f => showPercent(Math.Round(f * 100))), cancellation.Token);
                    await InstallAsync(() => File.OpenRead(file), cancellation.Token);
                }
                finally
                { if (File.Exists(file)) File.Delete(file); }
            }
            catch (Exception ex)
            {
                // Clearing handingOff lets later attempts run again. UpdateUi is guarded so that a
                // failure there cannot hide the original exception.
                handingOff = false;
                try { UpdateUi(null); } catch { }
                ShowError(ex);
            }
        }
        finally
        { cancelSource = null; SetBusy(false); }
    }

    /// <summary>Pick a runtime file by hand and stage it once signed in.</summary>
    private async Task onPickFile(object sender, RoutedEventArgs e)
    {
        if (handingOff) return;
        try
        {
            if (!await EnsureSessionAsync()) return;
            var picker = new OpenFileDialog { Title = "Add a runtime file", Filter = "Lorvitor runtime files (*.exe, *.dll)|*.exe;*.dll", CheckFileExists = true };
            if (picker.ShowDialog(this) != true) return;
            // The default token means this install cannot be cancelled.
            await InstallAsync(() => File.OpenRead(picker.FileName), default);
        }
        catch (Exception ex) { ShowError(ex); }
    }
}
