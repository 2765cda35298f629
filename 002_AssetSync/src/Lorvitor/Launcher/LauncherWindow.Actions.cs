/*
 * Nested helper classes hold the launcher window's menu and update handlers. LaunchState passes
 * update checks and rollbacks to the window. It switches to the previous runner only after that
 * release's update manifest and directory pass verification. The other classes keep fields for
 * callbacks: a menu and state, a file dialog, a download target with progress display, and a
 * stream opener.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AssetSync.Bundles;
using Microsoft.Win32;
using Lorvitor.Licensing;

namespace Lorvitor.Launcher;

internal sealed partial class LauncherWindow : Window
{
    private sealed partial class LaunchState
    {
        /// <summary>
        /// This is async void so it can be wired straight to an event, and nothing here catches
        /// exceptions from the awaited call.
        /// </summary>
        internal async void CheckUpdate()
        {
            await Window.CheckForUpdatesAsync();
        }

        internal async void Rollback()
        {
            await Window.RollbackAsync();
        }

        /// <summary>以前のランナーの情報を検査してから、以前のランナーへ切り替える。</summary>
        internal async void SwitchToPrevious()
        {
            // The method returns before the try block, so a click while busy never reaches the
            // finally that clears the busy flag.
            if (Window.isBusy) return;
            try
            {
                KillRunningInstances();
                Window.SetBusy(true);
                // A missing state or missing Previous entry throws, and ShowError reports it like
                // any other failure.
                ArchiveDescriptor previousRelease = Window.installStore.LoadState()?.Previous
                    ?? throw new InvalidOperationException("マゲアから現在のランナー情報が送られていません。マゲアを起動してから実行してください");
                if (previousRelease.ArchiveSha256 is null)
                    throw new InvalidOperationException("現在のランナーの署名付き情報が不足しています。署名済みの redundancy、期限、過去署名鍵を含む情報をマゲアへ送ってください");
                UpdateDescriptor previous = await Window.session2.Client.GetUpdateAsync(
                    "app",
                    previousRelease.ArchiveSha256,
                    CancellationToken.None);

                // 以前のランナーの簡易情報ファイルが正規の情報と同じかを確認する。
                string previousDirectory = Path.GetDirectoryName(Window.installStore.LocateExecutable(previousRelease))!;
                byte[] bytes = await File.ReadAllBytesAsync(
                    Path.Combine(previousDirectory, "app-update.json"));
                // The manifest file on disk is hashed and compared with the descriptor fetched for
                // the release's archive hash, and a mismatch aborts before the directory check.
                if (Wire.Hash(bytes) != previous.ManifestSha256)
                    throw new InvalidDataException("以前のランナーのアップデート情報が認められません。ランナーの文字は変わらないが、認められていない他の情報は元の場所に置いている");
                // Directory verification runs off the UI thread, and the store rollback below runs
                // only if it returns without throwing.
                await Task.Run(() => ReleaseIntegrity.VerifyDirectory(previousDirectory));

                Window.installStore.Rollback();
                Window.UpdateUi("ゲーム情報の更新に成功しました");
            }
            catch (Exception exception)
            {
                Window.ShowError(exception);
            }
            finally
            {
                Window.SetBusy(false);
            }
        }
    }

    private sealed class LauncherActions
    {
        public ContextMenu menu = null!;
        public LaunchState context = null!;

        internal void ShowMenu(object sender, RoutedEventArgs args)
        {
            menu.PlacementTarget = context.Window.menuButton;
            menu.IsOpen = true;
        }
    }

    private sealed class PickerContext
    {
        public OpenFileDialog picker = null!;

        internal Stream OpenSelectedFile() => File.OpenRead(picker.FileName);
    }

    private sealed class DownloadContext
    {
        public LauncherWindow window = null!;
        public UpdateDescriptor release = null!;
        public string file = null!;

        internal void ReportProgress(double progress)
        {
            // The progress value is a fraction, so 0.42 is shown as a whole percentage near 42 and
            // sets the bar value to 42.
            window.StatusText.Text = "データを受け取っています… " + release.Version + ": " + progress.ToString("P0");
            window.progressBar.IsIndeterminate = false;
            window.progressBar.Value = progress * 100;
        }

        internal Stream OpenFileStream() => File.OpenRead(file);
    }

    private sealed partial class OpenStreamContext
    {
        public Func<Stream> open = null!;
        public CancellationTokenSource operation = null!;
        public LauncherWindow window = null!;
    }
}
