using System.Windows;

namespace Lorvitor.Launcher;

/// <summary>The launcher's start: one window.</summary>
internal sealed class LauncherApplication : Application
{
    [STAThread]
    private static void Main() => new LauncherApplication().Run(new LauncherWindow());
}
