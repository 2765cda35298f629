using AssetSync.Bundles;

namespace Lorvitor.Launcher;

/// <summary>The launcher's texts, names and release settings.</summary>
internal static class Strings
{
    public const string Process = "Lorvitor Agent";
    public const string AlreadyRunning = "Lorvitor is running. Close it and try again.";
    public const string ClosingBusy = "Please wait until the current operation finishes, or cancel it.";
    public const string Folder = "Lorvitor";
    /// <summary>
    /// FindPayloadPath checks for this file to decide whether the Documents subfolder is used.
    /// </summary>
    public const string Icon = "lorvitor.ico";
    public const string Fallback = "Lorvitor Files";
    /// <summary>
    /// Must match the manifest resource name of the embedded payload that the launch installs.
    /// </summary>
    public const string Resource = "Lorvitor.Payload.zip";

    /// <summary>Where the newest release is published.</summary>
    public static readonly AssetReference Release = new("lorvitor/lorvitor", "Lorvitor-*-win64.zip");
}
