/*
 * Adds the licence-session check and the install flow to the launcher window. EnsureSessionAsync
 * reuses a loaded session snapshot or refreshes it, and opens the licence window when the licence
 * is denied. InstallAsync hashes an archive stream off the UI thread, asks the session's client
 * for the matching update, checks the size and imports the archive into installStore, then copies
 * the launcher executable into the install root. Both methods share session2, cancelSource, the
 * busy state and StatusText with the rest of the window, and a refresh started while an install
 * has set cancelSource uses that install's token.
 */
using Lorvitor.Licensing;
using Lorvitor.Licensing.Desktop;
using Mixing;
using SecureStrings;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Lorvitor.Launcher;

internal sealed partial class LauncherWindow : Window
{
    /// <summary>Refreshes the licence session when none is loaded; a denied licence opens the licence window.</summary>
    private async Task<bool> EnsureSessionAsync()               //// UI thread
    {
        if(session2.Snapshot is not null)               //// a session is already in memory
        {
            return true;
        }
        // The denial is recorded in the catch and acted on after the finally, so the busy state is
        // already cleared when the licence dialog opens.
        var licenseDenied = false;
        SetBusy(true);
        this.StatusText.Visibility = Visibility.Visible;
        // Each BitMixer mix call here comes right after its own ThreadCounter assignment from
        // KeyMaterial; every status or error text in this file is built from such a pair passed to
        // StringDecryptor.GetString, so keep each pair together and in order.
        BitMixer.ThreadCounter = -1792875611 ^ BitMixer.KeyMaterial;
        var checkingKey = BitMixer.MixSignedWords(856397891, -1357089529, -1714321449, -1792875611);
        BitMixer.ThreadCounter = -241423535 ^ BitMixer.KeyMaterial;
        StatusText.Text = string.Intern(StringDecryptor.GetString(checkingKey, BitMixer.MixWords(38740866, 1982319009, 1245650644, -241423535)));
        // With no cancelSource the default token is used. Exceptions other than
        // LicenseDeniedException reach the caller, after SetBusy(false) has run.
        try { await session2.RefreshAsync(cancelSource?.Token ?? default); }
        catch(LicenseDeniedException) { licenseDenied = true; }
        finally { SetBusy(false); }
        if(licenseDenied)                                    //// denied → the licence window
        {
            // ShowDialog blocks until the window closes, and the result below is read only
            // afterwards, so it reflects whatever that window left in session2.
            new LicenseWindow(session2, null) { Owner = this }.ShowDialog();
        }
        UpdateUi(null);
        return session2.Snapshot is not null;
    }

    /// <summary>
    /// The stream factory is called on a worker thread, and the stream it returns is disposed here.
    /// </summary>
    private async Task InstallAsync(Func<Stream> open, CancellationToken token)   //// UI thread
    {
        // A linked source lets either the caller's token or a cancel through cancelSource stop the
        // work. It is disposed in the outer finally, which runs after cancelSource has been
        // cleared.
        var operation = CancellationTokenSource
            .CreateLinkedTokenSource(token);
        try
        {
            cancelSource = operation;
            try
            {
                try
                {
                    KillRunningInstances();
                    SetBusy(true);
                    StatusText.Visibility = Visibility.Visible;
                    BitMixer.ThreadCounter = -757169485 ^ BitMixer.KeyMaterial;
                    var statusKey = BitMixer.MixSignedWords(1954017967, -2105241517, -1206578697, -757169485);
                    BitMixer.ThreadCounter = 2130052898 ^ BitMixer.KeyMaterial;
                    StatusText.Text = string.Intern(StringDecryptor.GetString(statusKey, BitMixer.MixWords(-1417272158, 810806347, 51282657, 2130052898)));
                    await Task.Run(async () =>
                    {
                        using var stream = open();
                        // The stream is read twice, once to hash and once to import, and its
                        // Length is compared, so a non-seekable stream is rejected.
                        if(!stream.CanSeek)
                        {
                            BitMixer.ThreadCounter = 561473600 ^ BitMixer.KeyMaterial;
                            var seekKey = BitMixer.MixSignedWords(-1639566707, 31108379, -715024668, 561473600);
                            BitMixer.ThreadCounter = 975513984 ^ BitMixer.KeyMaterial;
                            throw new InvalidDataException(string.Intern(StringDecryptor.GetString(seekKey, BitMixer.MixWords(765971080, 1644391342, 1120455145, 975513984))));
                        }
                        var hash = await SHA256.HashDataAsync(stream, operation.Token);
                        // Lowercase hex of the digest, for example bytes AB 01 give "ab01".
                        var hashHex = Convert.ToHexString(hash).ToLowerInvariant();
                        // Rewind after hashing so the import reads the archive from its first
                        // byte.
                        stream.Position = 0L;
                        var update = await session2.Client.GetUpdateAsync("app", hashHex, operation.Token);
                        // The local stream must match the size the server reports for this hash
                        // exactly, or nothing is imported.
                        if(stream.Length != update.Size)
                        {
                            BitMixer.ThreadCounter = 475340965 ^ BitMixer.KeyMaterial;
                            var sizeKey = BitMixer.MixWordsSecondary(852323578, 655526503, -186672700, 475340965);
                            BitMixer.ThreadCounter = -1963471792 ^ BitMixer.KeyMaterial;
                            throw new InvalidDataException(string.Intern(StringDecryptor.GetString(sizeKey, BitMixer.MixSignedWords(-1549287568, -1378752202, -609950651, -1963471792))));
                        }
                        installStore.ImportArchive(stream, null, hashHex, update.Version, update.ManifestSha256, operation.Token);
                    });
                    var processPath = Environment.ProcessPath;
                    var root = installStore.Root;
                    BitMixer.ThreadCounter = 1188325156 ^ BitMixer.KeyMaterial;
                    var targetKey = BitMixer.MixWordsSecondary(-1849718766, 1098784039, 1696842249, 1188325156);
                    BitMixer.ThreadCounter = 324560737 ^ BitMixer.KeyMaterial;
                    // The launcher's destination is a fixed file name inside the install root.
                    var targetPath = Path.Combine(root, string.Intern(StringDecryptor.GetString(targetKey, BitMixer.MixWordsSecondary(-252478784, -675749123, 803099497, 324560737))));
                    string? copyError = null;
                    var fullProcessPath = Path.GetFullPath(processPath);
                    BitMixer.ThreadCounter = 754092400 ^ BitMixer.KeyMaterial;
                    // The copy is skipped when the process already runs from the target path.
                    if(!fullProcessPath.Equals(targetPath, (StringComparison)BitMixer.MixWords(1860732388, 279264215, -1651829088, 754092400)))
                    {
                        var fileName = Path.GetFileName(processPath);
                        BitMixer.ThreadCounter = -307952636 ^ BitMixer.KeyMaterial;
                        var nameKey = BitMixer.MixSignedWords(-703142934, 451452232, -1538532538, -307952636);
                        BitMixer.ThreadCounter = 210808088 ^ BitMixer.KeyMaterial;
                        var launcherName = string.Intern(StringDecryptor.GetString(nameKey, BitMixer.MixSignedWords(933574961, -1080205224, -1168707991, 210808088)));
                        BitMixer.ThreadCounter = 166846877 ^ BitMixer.KeyMaterial;
                        // Only a process whose file name matches the expected launcher name is
                        // copied. The copy overwrites the target and then gets a shortcut. A
                        // failure here does not fail the install: its message is kept for the
                        // status line.
                        if(fileName.Equals(launcherName, (StringComparison)BitMixer.MixWordsSecondary(784053163, 779966773, 923452212, 166846877)))
                        {
                            try
                            {
                                System.IO.File.Copy(processPath, targetPath, true);
                                LauncherWindow.CreateShortcut(targetPath);
                            }
                            catch(Exception ex) { copyError = ex.Message; }
                        }
                    }
                    // The flag is cleared on the success path and in the catch below, before each
                    // UI refresh.
                    updateInProgress = false;
                    string statusDetail;
                    if(copyError is not null)
                    {
                        BitMixer.ThreadCounter = -1661737848 ^ BitMixer.KeyMaterial;
                        var detailKey = BitMixer.MixWords(-69864427, 1580718406, 91267113, -1661737848);
                        BitMixer.ThreadCounter = -1748276350 ^ BitMixer.KeyMaterial;
                        // The copy error message is appended to a fixed prefix.
                        statusDetail = string.Intern(StringDecryptor.GetString(detailKey, BitMixer.MixWords(-1408366171, 1810330309, -1599126370, -1748276350))) + copyError;
                    }
                    else
                    {
                        BitMixer.ThreadCounter = -635271015 ^ BitMixer.KeyMaterial;
                        var doneKey = BitMixer.MixWords(493593885, -1419687223, 842638060, -635271015);
                        BitMixer.ThreadCounter = -1855608028 ^ BitMixer.KeyMaterial;
                        statusDetail = string.Intern(StringDecryptor.GetString(doneKey, BitMixer.MixWordsSecondary(573550663, 1515619005, -1271495653, -1855608028)));
                    }
                    UpdateUi(statusDetail);
                }
                catch(Exception ex)
                {
                    updateInProgress = false;
                    // A failing UI refresh is swallowed so the original exception is still shown.
                    try { UpdateUi(null); } catch { }
                    ShowError(ex);
                }
            }
            finally
            {
                // cancelSource is cleared here, and the outer finally disposes the linked source
                // after that.
                cancelSource = null;
                SetBusy(false);
            }
        }
        finally { operation.Dispose(); }
    }
}
