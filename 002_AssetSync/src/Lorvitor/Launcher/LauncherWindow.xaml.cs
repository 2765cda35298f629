using System.Windows;
using AssetSync.Bundles;

namespace Lorvitor.Launcher;

internal sealed partial class LauncherWindow : Window
{
    /// <summary>
    /// Rebuilds every control from Navigator.LoadState and session2 on each call. A null change
    /// means nothing is installed.
    /// </summary>
    private void UpdateUi(string message = null)
    {
        StatusText.Foreground = CreateBrush("#FFD0D0D0");
        VersionChange change = Navigator.LoadState();
        channelText.Text = change != null ? "Installed" : "Not installed";
        footerText.Text = change != null ? "Version " + change.Current.Version : "No version installed";
        launchButton.Content = change != null ? "Launch" : "Install";
        exitMenuItem.Visibility = change?.Previous != null ? Visibility.Visible : Visibility.Collapsed;
        // Rollback is offered only when a previous release exists and ne4ppisst67vb is not set.
        exitMenuItem.IsEnabled = change?.Previous != null && !ne4ppisst67vb;
        // Install and launch need session2.Configured and no running operation.
        launchButton.IsEnabled = nextMenuItem.IsEnabled = !ne4ppisst67vb && session2.Configured;
        nagafat3tstmj.IsEnabled = !ne4ppisst67vb && session2.Configured;
        nagafat3tstmj.Visibility = change == null || ne4ppisst67vb ? Visibility.Collapsed : Visibility.Visible;
        // An explicit message takes priority. Otherwise the status shows only while session2 is
        // not configured.
        StatusText.Text = message ?? (session2.Configured ? "" : session2.Status);
        StatusText.Visibility = !string.IsNullOrEmpty(StatusText.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task<bool> CheckSubscriptionAsync()
    {
        var r = await session2.EnsureAsync(true);
        UpdateUi(r.Message);
        return r.Ok;
    }

    private async Task InstallAsync()
    {
        // The subscription check runs before ne4ppisst67vb is set, so a failed check leaves only
        // its message behind.
        if (!await CheckSubscriptionAsync()) return;
        try
        {
            // Set before the first UpdateUi so the buttons disable during the install, blocking a
            // second start.
            ne4ppisst67vb = true;
            UpdateUi("Installing signed Lorvitor files...");
            await Navigator.InstallLatestAsync();
            UpdateUi("Lorvitor update complete.");
        }
        catch (Exception ex) { UpdateUi($"Failed: {ex.Message}"); }
        finally { ne4ppisst67vb = false; UpdateUi(); }
    }

    private async Task RollbackAsync()
    {
        // Does nothing while busy or unless the user answers Yes.
        if (ne4ppisst67vb || MessageBox.Show("Restore the previous Lorvitor release?", "Rollback Lorvitor", MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { ne4ppisst67vb = true; UpdateUi("Restoring previous release..."); await Navigator.RollbackAsync(); UpdateUi("Previous release restored."); }
        catch (Exception ex) { UpdateUi($"Rollback failed: {ex.Message}"); }
        finally { ne4ppisst67vb = false; UpdateUi(); }
    }
}
