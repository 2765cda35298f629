using System.Windows;
using App.Theme;
using AssetSync.Bundles;

namespace Lorvitor.Launcher;

internal sealed partial class LauncherWindow : Window
{
    /// <summary>
    /// Rebuilds every control from installStore.LoadState and session2 on each call. A null change
    /// means nothing is installed.
    /// </summary>
    private void UpdateUi(string message = null)
    {
        StatusText.Foreground = ThemeHelper.ParseBrush("#FFD0D0D0");
        VersionChange change = installStore.LoadState();
        channelText.Text = change != null ? "Installed" : "Not installed";
        footerText.Text = change != null ? "Version " + change.Current.Version : "No version installed";
        launchButton.Content = change != null ? "Launch" : "Install";
        rollbackMenuItem.Visibility = change?.Previous != null ? Visibility.Visible : Visibility.Collapsed;
        // Rollback is offered only when a previous release exists and isBusy is not set.
        rollbackMenuItem.IsEnabled = change?.Previous != null && !isBusy;
        // Install and launch need session2.Configured and no running operation.
        launchButton.IsEnabled = checkUpdatesMenuItem.IsEnabled = !isBusy && session2.Configured;
        installLatestButton.IsEnabled = !isBusy && session2.Configured;
        installLatestButton.Visibility = change == null || isBusy ? Visibility.Collapsed : Visibility.Visible;
        // An explicit message takes priority. Otherwise the status shows only while session2 is
        // not configured.
        StatusText.Text = message ?? (session2.Configured ? "" : session2.Status);
        StatusText.Visibility = !string.IsNullOrEmpty(StatusText.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task<bool> CheckSubscriptionAsync()
    {
        return await EnsureSessionAsync();
    }

    private async Task InstallAsync()
    {
        // Does nothing while busy, which includes a subscription check still awaiting. The check
        // runs before isBusy is set here, so a failed check leaves only its message behind.
        if (isBusy || !await CheckSubscriptionAsync()) return;
        try
        {
            // Set before the first UpdateUi so the buttons disable during the install, blocking a
            // second start.
            isBusy = true;
            UpdateUi("Installing signed Lorvitor files...");
            using var handler = new System.Net.Http.HttpClientHandler();
            await installStore.InstallLatestAsync(Strings.Release, handler);
            UpdateUi("Lorvitor update complete.");
        }
        catch (Exception ex) { UpdateUi($"Failed: {ex.Message}"); }
        finally { isBusy = false; UpdateUi(); }
    }

    private async Task RollbackAsync()
    {
        // Does nothing while busy or unless the user answers Yes.
        if (isBusy || MessageBox.Show("Restore the previous Lorvitor release?", "Rollback Lorvitor", MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { isBusy = true; UpdateUi("Restoring previous release..."); await Task.Run(installStore.Rollback); UpdateUi("Previous release restored."); }
        catch (Exception ex) { UpdateUi($"Rollback failed: {ex.Message}"); }
        finally { isBusy = false; UpdateUi(); }
    }
}
