using System.Windows;
using App.Theme;

namespace Lorvitor.Licensing.Desktop;

/// <summary>Activates a licence key on the session and shows the session's status.</summary>
internal sealed partial class LicenseWindow : Window
{
    private readonly SubscriptionSession session;

    public LicenseWindow(SubscriptionSession session, string? key)
    {
        this.session = session;
        InitializeComponent();
        ThemeHelper.ApplyWindowTheme(this);
        keyBox.Text = key ?? string.Empty;
        statusText.Text = session.Status;
        activateButton.Click += async (_, _) => await ActivateAsync();
    }

    private async Task ActivateAsync()
    {
        activateButton.IsEnabled = false;
        // The session records every failure in its status, which is shown below.
        try { await session.ActivateAsync(keyBox.Text); }
        catch (Exception error) when (error is not OutOfMemoryException) { }
        finally
        {
            statusText.Text = session.Status;
            activateButton.IsEnabled = true;
        }
    }
}
