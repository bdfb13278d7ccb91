/*
 * Starts the desktop app: it opens a centered, themed window, awaits an activation check, then
 * shows either the workspace page or the activation page, and checks for updates in the
 * background. A single lifetime token, cancelled when the window closes, stops activation, update
 * polling and dialogs. Update downloads run from a dialog and share the `_updateDownload` field
 * with the window-closing handler, so closing during a download cancels it first and closes the
 * window only once the download has finished its cleanup. Closing while the workspace is
 * processing is deferred until that processing ends.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using VideoTools.Views;
using Activation;
using ActivationMarkup;
using System;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WinRT.Interop;

namespace VideoTools;
public partial class App : Application
{
    private Window _window;
    /// <summary>
    /// Cancelled when the window closes; every background await in this class observes it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards against overlapping update checks, so only one update dialog can be pending at a
    /// time.
    /// </summary>
    private bool _checkingUpdates;
    /// <summary>
    /// Set once a deferred close is waiting on processing, so repeated close attempts don't start a
    /// second wait.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Non-null only while a download is running; the closing handlers use this to tell whether one
    /// is in progress.
    /// </summary>
    private CancellationTokenSource _updateDownload;
    /// <summary>
    /// Tells the download's cleanup to close the window instead of offering a retry.
    /// </summary>
    private bool _closeAfterDownload;
    public App() => InitializeComponent();

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new Window { Title = "视频工作台" };
        var appWindow = _window.AppWindow;
        var workArea = DisplayArea.GetFromWindowId(appWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Nearest).WorkArea;
        // Caps the size to the work area: on a 1366×728 area this gives 1220×728, placed at X+73,
        // Y+0.
        var size = new Windows.Graphics.SizeInt32(Math.Min(1220, workArea.Width), Math.Min(840, workArea.Height));
        appWindow.MoveAndResize(new Windows.Graphics.RectInt32(workArea.X + (workArea.Width - size.Width) / 2, workArea.Y + (workArea.Height - size.Height) / 2, size.Width, size.Height));
        if (AppWindowTitleBar.IsCustomizationSupported())
        {
            var titleBar = appWindow.TitleBar;
            titleBar.BackgroundColor = titleBar.InactiveBackgroundColor = titleBar.ButtonBackgroundColor = titleBar.ButtonInactiveBackgroundColor = Color(16, 23, 25);
            titleBar.ForegroundColor = titleBar.ButtonForegroundColor = Color(238, 246, 243);
            titleBar.InactiveForegroundColor = titleBar.ButtonInactiveForegroundColor = Color(167, 186, 183);
        }
        _window.Closed += (_, _) =>
        {
            // Cancelling here ends any pending activation or update work that is still awaiting.
            _lifetime.Cancel();
            if (_window.Content is MainPage page) page.Shutdown();
        };
        appWindow.Closing += async (_, closingArgs) =>
        {
            if (_updateDownload is { } download)
            {
                // The close is cancelled and the download is cancelled instead; the download
                // handler's finally block then calls Close once cleanup is done.
                closingArgs.Cancel = true;
                _closeAfterDownload = true;
                download.Cancel();
            }
            else if (_window.Content is MainPage page && page.IsProcessing)
            {
                closingArgs.Cancel = true;
                if (_closing) return;
                _closing = true;
                // After the wait, Close raises Closing again, which then passes through if
                // processing has ended.
                await page.WaitForProcessingAsync();
                _window.Close();
            }
        };
        // Placeholder content shown while the activation check runs.
        _window.Content = new Grid { Background = (Microsoft.UI.Xaml.Media.Brush)Resources["WorkspaceBrush"], Children = { new TextBlock { Text = "正在联网验证授权…", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = (Microsoft.UI.Xaml.Media.Brush)Resources["TextBrush"] } } };
        _window.Activate();
        try
        {
            var coordinator = new ActivationClient();
            var state = await coordinator.EnsureActivatedAsync(_lifetime.Token);
            // If the window closed during the check, this skips building pages; the first catch
            // filter swallows that cancellation.
            _lifetime.Token.ThrowIfCancellationRequested();
            if (state.Status == ActivationStatus.Activated) OpenWorkspace(coordinator); else OpenActivation(coordinator, state.Message);
            // Not awaited, so a slow update check never delays the first page; it is
            // non-interactive, so it stays silent unless an update exists.
            _ = CheckUpdatesAsync(false);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception failure) when (!_lifetime.IsCancellationRequested) { _window.Content = new TextBlock { Text = $"无法初始化授权。{Environment.NewLine}{failure.Message}", Margin = new Thickness(32), TextWrapping = TextWrapping.Wrap }; }
    }

    /// <summary>
    /// BackAction starts an interactive update check, and StatusAction replaces the workspace with
    /// the activation page and the given message.
    /// </summary>
    private void OpenWorkspace(ActivationClient activation) => _window.Content = new VideoTools.Views.MainPage(WindowNative.GetWindowHandle(_window))
    {
        ViewModel = activation,
        BackAction = () => _ = CheckUpdatesAsync(true),
        StatusAction = message => OpenActivation(activation, message)
    };

    private void OpenActivation(ActivationClient activation, string message)
    {
        // The old workspace is shut down before being replaced, so it can release its work.
        if (_window.Content is MainPage page) page.Shutdown();
        _window.Content = new ActivationPage(activation, message, () => OpenWorkspace(activation), () => _ = CheckUpdatesAsync(true), _lifetime.Token);
    }

    private async Task CheckUpdatesAsync(bool interactive)
    {
        // Interactive checks also report "already up to date" and failures; silent ones show a
        // dialog only when an update exists.
        if (_checkingUpdates || _lifetime.IsCancellationRequested) return;
        _checkingUpdates = true;
        CancellationToken cancellationToken = _lifetime.Token;
        try
        {
            ReleaseInfo release = await UpdateService.FetchLatestManifestAsync(cancellationToken);
            if (release is null)
            {
                if (interactive) await ShowMessageAsync("已是最新版本", $"当前版本 {UpdateService.GetCurrentVersion().ToString(3)}");
                return;
            }
            // Polls every 300 ms until the current page is not busy and has a XamlRoot, so the
            // dialog never interrupts work; the delay also ends on window close.
            while ((_window.Content is MainPage page ? page.IsBusy : _window.Content is ActivationPage activation && activation.IsBusy) || _window.Content.XamlRoot is null)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(300), cancellationToken);
            }
            cancellationToken.ThrowIfCancellationRequested();
            await ShowUpdateAsync(_window.Content.XamlRoot, release, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception failure)
        {
            if (!cancellationToken.IsCancellationRequested && interactive) await ShowMessageAsync("更新未完成", failure.Message);
        }
        finally
        {
            _checkingUpdates = false;
        }
    }

    private async Task ShowUpdateAsync(XamlRoot root, ReleaseInfo release, CancellationToken cancellationToken)
    {
        // Size is shown in whole megabytes, e.g. 52,400,000 bytes shows as 52.
        var message = new TextBlock { Text = $"当前版本 {UpdateService.GetCurrentVersion().ToString(3)} · 下载约 {release.Size / 1_000_000d:0} MB", TextWrapping = TextWrapping.Wrap, Foreground = (Microsoft.UI.Xaml.Media.Brush)Resources["MutedBrush"] };
        var status = new TextBlock { Text = "更新会在此窗口下载，校验通过后软件将自动重启。", TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetLiveSetting(status, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        var progress = new ProgressBar { Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed };
        AutomationProperties.SetName(progress, "更新下载进度");
        var dialog = new ContentDialog { XamlRoot = root, Title = $"发现新版本 {release.Version}", Content = new StackPanel { Spacing = 12, Children = { message, status, progress } }, DefaultButton = ContentDialogButton.Primary, PrimaryButtonText = "下载并更新", CloseButtonText = "稍后" };
        // The secondary button only exists during a download; it cancels the download but keeps
        // the dialog open for the result.
        dialog.SecondaryButtonClick += (_, closingArgs) => { closingArgs.Cancel = true; status.Text = "正在取消下载…"; dialog.IsSecondaryButtonEnabled = false; _updateDownload?.Cancel(); };
        // Any close while a download runs is turned into a cancel request; once `_updateDownload`
        // is cleared, closing proceeds normally.
        dialog.Closing += (_, closingArgs) => { if (_updateDownload is null) return; closingArgs.Cancel = true; status.Text = "正在取消下载…"; dialog.IsSecondaryButtonEnabled = false; _updateDownload?.Cancel(); };
        dialog.PrimaryButtonClick += async (_, closingArgs) =>
        {
            closingArgs.Cancel = true;
            // A second click during a download, or a click after the window has closed, is
            // ignored.
            if (_updateDownload is not null || cancellationToken.IsCancellationRequested) return;
            // Linked to the lifetime token, so closing the window also cancels the download.
            using var download = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _updateDownload = download;
            dialog.IsPrimaryButtonEnabled = false;
            dialog.CloseButtonText = "";
            dialog.SecondaryButtonText = "取消下载";
            dialog.IsSecondaryButtonEnabled = true;
            progress.Value = 0;
            progress.IsIndeterminate = true;
            progress.Visibility = Visibility.Visible;
            status.Text = "正在连接下载服务…";
            // Progress<int> is created on the UI thread, so reports run there; stale reports from
            // an earlier or cancelled download are dropped. A value of 100 switches to an
            // indeterminate bar while the file is verified.
            var progressReport = new Progress<int>(value =>
            {
                if (_updateDownload != download || download.IsCancellationRequested) return;
                progress.IsIndeterminate = value == 100;
                progress.Value = value;
                status.Text = value == 100 ? "正在校验更新文件…" : $"正在下载更新 · {value}%";
            });
            string downloadedPackage = null;
            bool completed = false;
            try
            {
                // Runs the download on the thread pool to keep the UI responsive.
                downloadedPackage = await Task.Run(() => UpdateService.DownloadUpdateAsync(release, progressReport, download.Token));
                // A cancel arriving after the download finished still prevents staging.
                download.Token.ThrowIfCancellationRequested();
                status.Text = "正在重启软件…";
                UpdateService.StageUpdate(downloadedPackage);
                completed = true;
            }
            catch (OperationCanceledException) when (download.IsCancellationRequested)
            {
                status.Text = "下载已取消。";
            }
            catch (Exception failure)
            {
                status.Text = "更新未完成。" + failure.Message;
            }
            finally
            {
                // A downloaded but unstaged package has its staging directory removed.
                if (downloadedPackage is not null && !completed) UpdateService.RemoveStagingDirectory(downloadedPackage);
                // Cleared before Hide, so the Closing handler lets the dialog close instead of
                // treating it as a cancel.
                _updateDownload = null;
                if (completed || _closeAfterDownload)
                {
                    dialog.Hide();
                    _window.Close();
                }
                else
                {
                    // On failure or cancel, the dialog offers a retry and a close button again.
                    progress.Visibility = Visibility.Collapsed;
                    dialog.SecondaryButtonText = "";
                    dialog.PrimaryButtonText = "重新下载";
                    dialog.IsPrimaryButtonEnabled = true;
                    dialog.CloseButtonText = "关闭";
                }
            }
        };
        await dialog.ShowAsync();
    }

    private async Task ShowMessageAsync(string title, string message)
    {
        // Returns without a message when there is no window or visual root yet.
        if (_window?.Content.XamlRoot is not { } root) return;
        try { await new ContentDialog { XamlRoot = root, Title = title, Content = message, CloseButtonText = "关闭" }.ShowAsync(); }
        catch (COMException) { }
    }

    /// <summary>
    /// Builds a fully opaque color from RGB components.
    /// </summary>
    private static Windows.UI.Color Color(byte r, byte g, byte b) => Windows.UI.Color.FromArgb(255, r, g, b);
}
