/*
 * Manages a queue of local video files: it previews the selected one, collects subtitle,
 * enhancement and audio options plus an optional crop region, and runs the whole queue through
 * VideoProcessor. Paths from the picker or a drop pass through AddVideosAsync, which removes
 * duplicates. Selecting an entry probes the file and renders a frame. Dragging on the preview
 * stores the region as fractions of the frame. Starting a batch first checks activation, takes a
 * snapshot of the options, runs ProcessBatchAsync off the UI thread and writes progress back to
 * the queue items. The busy flags, combined in IsLoading, guard every handler, and UpdateUi
 * recomputes every control's state from the fields after each change; every cancellation source is
 * linked to lifetime, which Shutdown cancels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Activation;
using ActivationMarkup;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace VideoTools.Views;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Owner window handle passed to each picker through InitializeWithWindow, which desktop WinUI
    /// pickers require before they can be shown.
    /// </summary>
    private readonly nint windowHandle;
    /// <summary>
    /// Tools folder beside the assembly; falls back to AppContext.BaseDirectory when the assembly
    /// location has no directory name.
    /// </summary>
    private readonly VideoProcessor processor = new(Path.Combine(Path.GetDirectoryName(typeof(MainPage).Assembly.Location) ?? AppContext.BaseDirectory, "tools"));
    /// <summary>
    /// Root cancellation for the page: the frame, detection, GPU and processing sources are all
    /// linked to it, so cancelling it stops every running operation, and handlers skip UI updates
    /// once it is cancelled.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Bound to QueueList; list order is processing order, and AddVideosAsync keeps paths unique
    /// without regard to case.
    /// </summary>
    private readonly ObservableCollection<QueuedVideo> videos = new();
    private VideoSource? currentSource;
    /// <summary>
    /// Crop region as fractions of the frame (the pointer release handler divides by the displayed
    /// image bounds); reset to CropRegion.Default for each newly shown video.
    /// </summary>
    private CropRegion region = CropRegion.Default;
    /// <summary>
    /// Last automatic detection result, kept so the reset button can restore it after a manual
    /// drag.
    /// </summary>
    private SubtitleRegion? detectedRegion;
    /// <summary>
    /// Non-null only while a detection runs; UpdateUi reads this as "detecting" and disables the
    /// related controls.
    /// </summary>
    private CancellationTokenSource? detectionCancellation;
    private string regionMessage = "";
    private Point? dragStart;
    private BitmapImage? previewBitmap;
    /// <summary>
    /// Source for the latest frame render; each new render cancels the previous one, so only the
    /// newest request can update the preview.
    /// </summary>
    private CancellationTokenSource? frameCancellation;
    /// <summary>
    /// Non-null for the whole batch run; it makes IsLoading true and shows the cancel button and
    /// progress bar.
    /// </summary>
    private CancellationTokenSource? processingCancellation;
    /// <summary>
    /// Kept after the click handler returns so that IsProcessing and WaitForProcessingAsync can
    /// observe the running batch.
    /// </summary>
    private Task<IReadOnlyList<ProcessingResult>>? processingTask;
    private string? outputFolder;
    private string? errorDetails;
    /// <summary>
    /// Backend whose GPU list was last requested; UpdateUi starts a refresh when the selected
    /// backend differs from it.
    /// </summary>
    private LicenseTier? loadedBackend;
    private CancellationTokenSource? gpuCancellation;
    private IReadOnlyList<GpuDevice> gpuDevices = Array.Empty<GpuDevice>();
    private string? gpuError;
    /// <summary>
    /// Stays false during InitializeComponent, so value-changed events raised while the XAML loads
    /// are ignored, as are calls to UpdateUi.
    /// </summary>
    private bool isInitialized;
    private bool isLoadingVideo;
    private bool isPicking;
    private bool isDropping;
    /// <summary>
    /// Set while ShowVideo resets the controls; it makes UpdateUi and OnTimeChanged return early,
    /// so the many programmatic changes trigger no frame render and no partial refresh.
    /// </summary>
    private bool isShowingVideo;
    /// <summary>
    /// Set while code changes the queue selection, so OnQueueSelectionChanged does not load a
    /// preview that the caller loads itself.
    /// </summary>
    private bool isChangingSelection;
    /// <summary>
    /// True only while activation is being checked before a batch; it is part of IsLoading.
    /// </summary>
    private bool isStarting;
    /// <summary>
    /// Counts toward IsBusy but not IsLoading, so an open dialog does not disable the page's own
    /// controls.
    /// </summary>
    private bool isShowingDialog;

    internal ActivationClient ViewModel { get; init; }

    internal Action? BackAction { get; init; }

    /// <summary>
    /// Receives the license message when activation does not end in the Activated status.
    /// </summary>
    internal Action<string>? StatusAction { get; init; }

    public MainPage(nint windowHandle)
    {
        this.windowHandle = windowHandle;
        InitializeComponent();
        QueueList.ItemsSource = videos;
        // Matches the 0–16 clamp in ThreadCount.
        ThreadCountBox.Maximum = 16;
        // Must be set before UpdateUi, which returns immediately while this is false.
        isInitialized = true;
        UpdateUi();
    }

    /// <summary>
    /// Cancelling lifetime also cancels every linked source; the batch itself is not awaited here,
    /// so callers that need it to finish use WaitForProcessingAsync.
    /// </summary>
    internal void Shutdown()
    {
        lifetime.Cancel();
        frameCancellation?.Cancel();
        CancelDetection();
    }

    internal bool IsProcessing => processingTask is { IsCompleted: false };

    internal bool IsBusy => IsLoading || isPicking || isShowingDialog;

    /// <summary>
    /// Cancels the running batch and waits for it to end, swallowing its exception so the caller
    /// only waits for cleanup; returns at once if no batch was ever started.
    /// </summary>
    internal async Task WaitForProcessingAsync()
    {
        processingCancellation?.Cancel();
        Task<IReadOnlyList<ProcessingResult>>? task = processingTask;
        if (task == null)
        {
            return;
        }

        try
        {
            await task;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// isPicking blocks the other entry points while the picker is open; the selected files are
    /// added while the flag is still set.
    /// </summary>
    private async void OnPickVideoFilesClick(object sender, RoutedEventArgs e)
    {
        if (IsLoading || isPicking)
        {
            return;
        }

        try
        {
            isPicking = true;
            UpdateUi();
            FileOpenPicker picker = new() { SuggestedStartLocation = PickerLocationId.VideosLibrary };
            InitializeWithWindow.Initialize(picker, windowHandle);
            // Accepts any file type; a file that cannot be read fails later, when it is probed for
            // preview.
            picker.FileTypeFilter.Add("*");
            // Dismissing the picker yields an empty list, so nothing is added.
            IReadOnlyList<StorageFile> files = await picker.PickMultipleFilesAsync();
            await AddVideosAsync(files.Select(file => file.Path));
        }
        catch (Exception exception) when (!lifetime.IsCancellationRequested)
        {
            SetStatus("无法打开视频", exception.Message, true);
        }
        finally
        {
            isPicking = false;
            if (!lifetime.IsCancellationRequested)
            {
                UpdateUi();
            }
        }
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Offers a copy only for storage items and only when the page is not busy; otherwise the
        // drop is not accepted.
        if (!IsLoading && !isPicking && e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "添加到处理队列";
        }
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (IsLoading || isPicking || !e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            return;
        }

        // The deferral keeps the drag data usable across the await below; it is completed in
        // finally whether or not reading succeeded.
        e.Handled = true;
        DragOperationDeferral deferral = e.GetDeferral();
        string[] paths = Array.Empty<string>();
        try
        {
            isDropping = true;
            UpdateUi();
            IReadOnlyList<IStorageItem> items = await e.DataView.GetStorageItemsAsync();
            // Only files are kept; folders and items without a local path are dropped, so an
            // all-folder drop ends in the "empty" status.
            paths = items.OfType<StorageFile>()
                .Select(file => file.Path)
                .Where(path => !string.IsNullOrEmpty(path))
                .ToArray();
            if (paths.Length == 0 && !lifetime.IsCancellationRequested)
            {
                SetStatus("请拖入本地视频文件", "可以一次拖入多个文件。", true);
            }
        }
        catch (Exception exception) when (!lifetime.IsCancellationRequested)
        {
            SetStatus("无法读取拖入的文件", exception.Message, true);
        }
        finally
        {
            isDropping = false;
            deferral.Complete();
            if (!lifetime.IsCancellationRequested)
            {
                UpdateUi();
            }
        }

        // Checked again after the await, because a load or batch may have started while the items
        // were being read.
        if (IsLoading || isPicking)
        {
            return;
        }

        await AddVideosAsync(paths);
    }

    /// <summary>
    /// Adds new paths in order. If nothing is selected afterwards, it selects the first entry and
    /// loads its preview, which sets its own status; otherwise it shows the ready status only when
    /// at least one path was new.
    /// </summary>
    private async Task AddVideosAsync(IEnumerable<string> paths)
    {
        if (lifetime.IsCancellationRequested)
        {
            return;
        }

        int previousCount = videos.Count;
        // Case-insensitive set seeded with the queue, so "C:\a.mp4" and "c:\A.MP4" give one entry
        // whether they come from the queue or from the same drop.
        HashSet<string> known = videos.Select(video => video.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string path in paths)
        {
            if (!string.IsNullOrEmpty(path) && known.Add(path))
            {
                videos.Add(new QueuedVideo(path));
            }
        }

        // No selection means the queue was empty before, or was just cleared.
        if (videos.Count > 0 && QueueList.SelectedItem == null)
        {
            await SelectVideoAsync(videos[0]);
            return;
        }

        if (videos.Count > previousCount)
        {
            ShowReadyStatus();
        }

        UpdateUi();
    }

    /// <summary>
    /// Handles only selections made by the user; after the preview loads, a previous failure
    /// (status PlaybackMode.Max) for this video is shown again as an error so its details can be
    /// opened.
    /// </summary>
    private async void OnQueueSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isChangingSelection || IsLoading || isPicking)
        {
            return;
        }

        if (QueueList.SelectedItem is not QueuedVideo video)
        {
            return;
        }

        await LoadPreviewAsync(video.Path);
        if (!lifetime.IsCancellationRequested)
        {
            ProcessingResult? result = video.Result;
            if (result != null && result.Status == PlaybackMode.Max && result.Message is { } message)
            {
                SetStatus("", message, true);
            }
        }
    }

    /// <summary>
    /// Sets the selection under isChangingSelection so the selection handler stays quiet, then
    /// loads the preview itself.
    /// </summary>
    private async Task SelectVideoAsync(QueuedVideo video)
    {
        isChangingSelection = true;
        try
        {
            QueueList.SelectedItem = video;
        }
        finally
        {
            isChangingSelection = false;
        }

        await LoadPreviewAsync(video.Path);
    }

    private async void OnRemoveSelectedClick(object sender, RoutedEventArgs e)
    {
        if (IsLoading || isPicking || QueueList.SelectedItem is not QueuedVideo video)
        {
            return;
        }

        // The old index picks the neighbour: removing index 2 of 3 leaves 2 items, and Math.Min(2,
        // 1) selects the new last item.
        int index = videos.IndexOf(video);
        isChangingSelection = true;
        try
        {
            videos.Remove(video);
        }
        finally
        {
            isChangingSelection = false;
        }

        if (videos.Count == 0)
        {
            ResetToEmpty();
            return;
        }

        await SelectVideoAsync(videos[Math.Min(index, videos.Count - 1)]);
    }

    private void OnClearQueueClick(object sender, RoutedEventArgs e)
    {
        if (IsLoading || isPicking)
        {
            return;
        }

        isChangingSelection = true;
        try
        {
            videos.Clear();
        }
        finally
        {
            isChangingSelection = false;
        }

        ResetToEmpty();
    }

    /// <summary>
    /// Returns the preview area, header texts and status line to the empty-queue state; the callers
    /// have already emptied the queue.
    /// </summary>
    private void ResetToEmpty()
    {
        ClearPreview();
        PlaceholderAddButton.Visibility = Visibility.Visible;
        PlaceholderTitle.Text = "拖入一个或多个视频";
        PlaceholderDetail.Text = "支持 MP4、MKV、MOV、WebM 等";
        VideoNameText.Text = "尚未导入视频";
        ToolTipService.SetToolTip(VideoNameText, null);
        VideoInfoText.Text = "导入后可预览画面和查看轨道";
        SetStatus("等待导入视频", "可一次导入多条视频，按队列顺序处理。");
        UpdateUi();
    }

    /// <summary>
    /// Keeps isLoadingVideo set for the probe and the first frame, which makes IsLoading true and
    /// blocks other handlers; ClearPreview first cancels any frame render or detection from the
    /// previous video.
    /// </summary>
    private async Task LoadPreviewAsync(string path)
    {
        if (lifetime.IsCancellationRequested)
        {
            return;
        }

        isLoadingVideo = true;
        ClearPreview();
        PlaceholderAddButton.Visibility = Visibility.Collapsed;
        PlaceholderTitle.Text = "正在加载画面";
        PlaceholderDetail.Text = "";
        VideoNameText.Text = Path.GetFileName(path);
        ToolTipService.SetToolTip(VideoNameText, path);
        VideoInfoText.Text = "";
        SetStatus("正在读取视频", Path.GetFileName(path));
        UpdateUi();
        try
        {
            VideoSource source = await processor.ProbeAsync(path, lifetime.Token);
            ShowVideo(source);
            // Renders at the slider position that ShowVideo just set, without the debounce delay.
            await RenderFrameAsync(TimeSlider.Value);
            if (!lifetime.IsCancellationRequested)
            {
                ShowReadyStatus();
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (!lifetime.IsCancellationRequested)
        {
            PlaceholderTitle.Text = "无法预览此视频";
            VideoInfoText.Text = "请选择队列中的其他视频预览";
            SetStatus("无法读取视频", exception.Message, true);
        }
        finally
        {
            isLoadingVideo = false;
            if (!lifetime.IsCancellationRequested)
            {
                UpdateUi();
            }
        }
    }

    /// <summary>
    /// Cancels work tied to the old video and drops its source and bitmap, so GetImageBounds
    /// returns an empty rectangle and the selection canvas is hidden.
    /// </summary>
    private void ClearPreview()
    {
        frameCancellation?.Cancel();
        CancelDetection();
        currentSource = null;
        previewBitmap = null;
        regionMessage = "";
        PreviewImage.Source = null;
        PreviewImage.Visibility = Visibility.Collapsed;
        PlaceholderPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Resets every per-video choice for the new source: the region goes back to the default, the
    /// detection result is forgotten, subtitle mode returns to the first item, and the default
    /// audio and subtitle tracks are preselected (the first track when none is marked default).
    /// </summary>
    private void ShowVideo(VideoSource source)
    {
        isShowingVideo = true;
        try
        {
            CancelDetection();
            currentSource = source;
            previewBitmap = null;
            PreviewImage.Source = null;
            PreviewImage.Visibility = Visibility.Collapsed;
            PlaceholderPanel.Visibility = Visibility.Visible;
            PlaceholderTitle.Text = "正在加载画面";
            PlaceholderDetail.Text = "";
            PlaceholderAddButton.Visibility = Visibility.Collapsed;
            VideoNameText.Text = Path.GetFileName(source.Path);
            ToolTipService.SetToolTip(VideoNameText, source.Path);
            VideoInfoText.Text = $"{source.Width} × {source.Height}  ·  {FormatTime(source.Duration)}  ·  {source.Format.ToUpperInvariant()}";
            region = CropRegion.Default;
            detectedRegion = null;
            regionMessage = "";
            SubtitleModeComboBox.SelectedIndex = 0;
            ((ComboBoxItem)SubtitleModeComboBox.Items[1]).IsEnabled = source.SubtitleTracks.Count > 0;
            SubtitleTrackComboBox.ItemsSource = source.SubtitleTracks;
            SubtitleTrackComboBox.SelectedItem = source.SubtitleTracks.FirstOrDefault(track => track.IsDefault) ?? source.SubtitleTracks.FirstOrDefault();
            AudioTrackComboBox.ItemsSource = source.AudioTracks;
            AudioTrackComboBox.SelectedItem = source.AudioTracks.FirstOrDefault(track => track.IsDefault) ?? source.AudioTracks.FirstOrDefault();
            // A floor of 0.001 keeps the slider range positive for zero-length sources.
            TimeSlider.Maximum = Math.Max(0.001, source.Duration);
            // Starts at the earlier of 2 s and a quarter of the duration: 60 s gives 2 s, 4 s
            // gives 1 s, and a zero duration gives 0.
            TimeSlider.Value = source.Duration > 0 ? Math.Min(2, source.Duration / 4) : 0;
            UpdateTimeText();
        }
        finally
        {
            isShowingVideo = false;
            UpdateUi();
        }
    }

    /// <summary>
    /// Responds only to user moves: it is ignored while ShowVideo resets the slider or while a load
    /// or batch is running. Moves made by detection also arrive here and render the sample frame.
    /// </summary>
    private async void OnTimeChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (!isInitialized || isShowingVideo || IsLoading || currentSource == null)
        {
            return;
        }

        UpdateTimeText();
        await RenderFrameAsync(e.NewValue, true);
    }

    /// <summary>
    /// Renders one preview frame. Each call cancels the previous render, and with debounce it first
    /// waits 170 ms, so fast slider drags only decode the last position.
    /// </summary>
    private async Task RenderFrameAsync(double seconds, bool debounce = false)
    {
        VideoSource? source = currentSource;
        if (source == null)
        {
            return;
        }

        frameCancellation?.Cancel();
        using CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        frameCancellation = cancellation;
        CancellationToken token = cancellation.Token;
        try
        {
            if (debounce)
            {
                await Task.Delay(170, token);
            }

            // Clamps to [0, duration − 0.1]: seeking 10 in a 10 s video asks for 9.9, and a 0.05 s
            // video asks for 0.
            double time = Math.Max(0, Math.Min(seconds, source.Duration - 0.1));
            byte[] frame = await processor.ExtractFrameAsync(source, time, token);
            // An empty result counts as no frame; a drag retries one second earlier (9.9 → 8.9),
            // and any other call falls back to the start.
            if (frame.Length == 0 && time > 0)
            {
                frame = await processor.ExtractFrameAsync(source, debounce ? Math.Max(0, time - 1) : 0, token);
            }

            if (frame.Length == 0)
            {
                throw new InvalidOperationException("此时间点没有可预览的画面。");
            }

            using InMemoryRandomAccessStream stream = new();
            // The writer copies the bytes into the memory stream and detaches, so disposing the
            // writer leaves the stream open for the decoder.
            using (DataWriter writer = new(stream))
            {
                writer.WriteBytes(frame);
                await writer.StoreAsync();
                writer.DetachStream();
            }

            // Rewinds the stream so the decoder reads from the first byte written.
            stream.Seek(0);
            BitmapImage bitmap = new();
            await bitmap.SetSourceAsync(stream);
            // A newer render or a shutdown may have begun during decoding; the stale bitmap is
            // then discarded.
            token.ThrowIfCancellationRequested();
            previewBitmap = bitmap;
            PreviewImage.Source = bitmap;
            PreviewImage.Visibility = Visibility.Visible;
            PlaceholderPanel.Visibility = Visibility.Collapsed;
            UpdateUi();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (!token.IsCancellationRequested)
        {
            // Placeholder text changes only while no frame has been shown yet. During the initial
            // load the status line is left to LoadPreviewAsync.
            if (previewBitmap == null)
            {
                PlaceholderTitle.Text = "无法预览此视频";
                PlaceholderDetail.Text = "可尝试拖动时间轴或选择其他视频";
            }

            if (!isLoadingVideo)
            {
                SetStatus("无法加载预览帧", exception.Message, true);
            }
        }
        finally
        {
            // Clears the field only if it still refers to this call's source, since a newer render
            // may already have replaced it.
            if (frameCancellation == cancellation)
            {
                frameCancellation = null;
            }
        }
    }

    private async void OnChooseOutputFolderClick(object sender, RoutedEventArgs e)
    {
        if (IsLoading || isPicking)
        {
            return;
        }

        try
        {
            isPicking = true;
            UpdateUi();
            FolderPicker picker = new() { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
            InitializeWithWindow.Initialize(picker, windowHandle);
            picker.FileTypeFilter.Add("*");
            // A dismissed picker returns null and the previous choice stays.
            StorageFolder? folder = await picker.PickSingleFolderAsync();
            if (folder != null)
            {
                outputFolder = folder.Path;
                UpdateOutputFolderText();
            }
        }
        catch (Exception exception) when (!lifetime.IsCancellationRequested)
        {
            SetStatus("无法选择输出位置", exception.Message, true);
        }
        finally
        {
            isPicking = false;
            if (!lifetime.IsCancellationRequested)
            {
                UpdateUi();
            }
        }
    }

    /// <summary>
    /// Order matters: first activation is checked (isStarting covers the wait), then options are
    /// read from the controls on the UI thread, and only then is the batch started. The batch
    /// therefore uses a snapshot, and IsLoading keeps the controls disabled while it runs.
    /// </summary>
    private async void OnProcessQueueClick(object sender, RoutedEventArgs e)
    {
        if (IsLoading || isPicking || videos.Count == 0)
        {
            return;
        }

        CloudLicense license;
        isStarting = true;
        UpdateUi();
        try
        {
            license = await ViewModel.EnsureActivatedAsync(lifetime.Token);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception) when (!lifetime.IsCancellationRequested)
        {
            SetStatus("无法验证授权", exception.Message, true);
            return;
        }
        finally
        {
            isStarting = false;
            if (!lifetime.IsCancellationRequested)
            {
                UpdateUi();
            }
        }

        if (lifetime.IsCancellationRequested)
        {
            return;
        }

        // Without activation the license message goes to the host through StatusAction and no
        // batch starts.
        if (license.Status != ActivationStatus.Activated)
        {
            StatusAction?.Invoke(license.Message);
            return;
        }

        // In a batch this is the selected video's source; it only feeds OutputSize and the audio
        // check.
        VideoSource? source = currentSource;
        bool colorEnhance = ColorEnhanceCheckBox.IsChecked == true;
        ProcessOptions options = new()
        {
            OutputFolder = outputFolder ?? "",
            SubtitleMode = SubtitleMode,
            SubtitleTrack = SubtitleTrackComboBox.SelectedItem as TrackInfo,
            Region = region,
            OcrLanguage = (string)((ComboBoxItem)OcrLanguageComboBox.SelectedItem).Tag,
            OcrOnly = OcrOnlyCheckBox.IsChecked == true,
            OcrFramesPerSecond = SampleRateComboBox.SelectedIndex switch { 0 => 2, 2 => 8, _ => 4 },
            RepairWholeVideo = RemovalModeComboBox.SelectedIndex == 1,
            Enhance = EnhanceToggle.IsOn,
            EnhanceMode = EnhanceModeComboBox.SelectedIndex == 1 ? ResultKind.Started : ResultKind.Stopped,
            Denoise = colorEnhance,
            Sharpening = colorEnhance ? 2 : 1,
            OutputSize = OutputSize(source),
            Gpu = GpuComboBox.SelectedItem as GpuDevice,
            Threads = ThreadCount,
            Backend = SelectedBackend,
            AudioFormat = AudioFormatComboBox.SelectedIndex switch { 1 => UpdateStage.Idle, 2 => UpdateStage.Paused, _ => UpdateStage.Working },
            AudioTrack = IsBatch ? null : AudioTrackComboBox.SelectedItem as TrackInfo,
        };
        // In a batch audio is assumed; a single video needs at least one audio track, and a null
        // source counts as having none.
        bool separateAudio = AudioToggle.IsOn && (IsBatch || source?.AudioTracks.Count > 0);
        QueuedVideo[] queued = GetVideosToProcess();
        string[] paths = queued.Select(video => video.Path).ToArray();
        foreach (QueuedVideo video in queued)
        {
            video.SetStatus("等待处理", null);
        }

        using CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        CancellationToken token = cancellation.Token;
        // Created on the UI thread, so its callbacks run there even though the batch runs on the
        // thread pool. With 4 files, a result for index 1 sets 2 × 100 / 4 = 50, and index 1 at 40
        // % sets 1.4 × 100 / 4 = 35. Updates arriving after a cancellation are ignored, so they do
        // not overwrite the cancelling status.
        Progress<ProgressReport> progress = new(report =>
        {
            QueuedVideo video = queued[report.FileIndex];
            if (report.Result is { } result)
            {
                ApplyResult(video, result);
                ProcessingProgress.Value = (report.FileIndex + 1) * 100d / queued.Length;
            }
            else if (report.Update is { } update && !token.IsCancellationRequested)
            {
                video.SetStatus(update.Percent is double percent ? $"{update.Title} · {percent:0}%" : update.Title, null);
                SetStatus(update.Title, update.Detail ?? video.Name);
                ProcessingProgress.Value = (report.FileIndex + (update.Percent ?? 0) / 100) * 100 / queued.Length;
            }
        });
        // From here IsLoading is true, which disables input until the finally below clears the
        // field.
        processingCancellation = cancellation;
        ProcessingProgress.Value = 0;
        CancelButton.IsEnabled = true;
        UpdateUi();
        IReadOnlyList<ProcessingResult> results = Array.Empty<ProcessingResult>();
        string? failure = null;
        try
        {
            // Task.Run moves the whole batch off the UI thread; the task is stored so shutdown
            // code can wait for it.
            processingTask = Task.Run(() => processor.ProcessBatchAsync(paths, options, separateAudio, progress, token));
            results = await processingTask;
        }
        catch (Exception exception)
        {
            failure = exception.Message;
        }
        finally
        {
            if (processingCancellation == cancellation)
            {
                processingCancellation = null;
            }
        }

        // After shutdown no controls are touched.
        if (lifetime.IsCancellationRequested)
        {
            return;
        }

        for (int index = 0; index < queued.Length; index++)
        {
            ApplyResult(queued[index], index < results.Count
                ? results[index]
                : new ProcessingResult(token.IsCancellationRequested ? PlaybackMode.Min : PlaybackMode.Max, null, failure));
        }

        int Count(PlaybackMode status) => queued.Count(video => video.Result?.Status == status);
        int failed = Count(PlaybackMode.Max);
        int cancelled = Count(PlaybackMode.Min);
        string summary = $"完成 {Count(PlaybackMode.Default)} 条 · 跳过 {Count(PlaybackMode.Custom)} 条 · 失败 {failed} 条 · 取消 {cancelled} 条";
        // Failures become an error status whose full detail lists each failed file with its
        // message, viewable through the details button; the title says whether every file failed
        // or only some.
        if (failed > 0)
        {
            IEnumerable<string> details = queued
                .Where(video => video.Result?.Status == PlaybackMode.Max)
                .Select(video => $"{video.Name}：{video.Result?.Message}");
            SetStatus(failed == queued.Length ? "处理失败" : "部分视频处理失败", summary + "\n" + string.Join("\n", details), true);
        }
        else
        {
            SetStatus(cancelled > 0 ? "处理已取消" : "处理完成", summary);
        }

        UpdateUi();
    }

    /// <summary>
    /// Picks the videos without a result or with status PlaybackMode.Min; when every video already
    /// has another result, the whole queue is run again, which matches the start button's "re-run"
    /// label.
    /// </summary>
    private QueuedVideo[] GetVideosToProcess()
    {
        QueuedVideo[] pending = videos
            .Where(video => video.Result == null || video.Result.Status == PlaybackMode.Min)
            .ToArray();
        if (pending.Length == 0)
        {
            return videos.ToArray();
        }

        return pending;
    }

    private static void ApplyResult(QueuedVideo video, ProcessingResult result)
    {
        // Any status other than the three named ones is shown as cancelled.
        string status = result.Status switch
        {
            PlaybackMode.Default => "已完成",
            PlaybackMode.Custom => "已跳过",
            PlaybackMode.Max => "处理失败",
            _ => "已取消",
        };
        // Only the first line of the message is appended; the full text stays in the stored
        // result.
        string detail = string.IsNullOrWhiteSpace(result.Message) ? "" : " · " + result.Message.Split('\n', 2)[0].TrimEnd();
        video.SetStatus(status + detail, result);
    }

    /// <summary>
    /// Disables the button so only one cancel is sent; results are applied when the batch task ends
    /// in OnProcessQueueClick.
    /// </summary>
    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        CancelButton.IsEnabled = false;
        SetStatus("正在取消处理", "正在清理临时文件。");
        processingCancellation?.Cancel();
    }

    private async void OnErrorDetailsClick(object sender, RoutedEventArgs e)
    {
        string? details = errorDetails;
        if (details == null)
        {
            return;
        }

        // ContentDialog needs the page's XamlRoot in WinUI before it can be shown; the read-only
        // box lets the full message be selected and copied.
        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Title = "处理错误详情",
            CloseButtonText = "关闭",
            Content = new TextBox
            {
                Text = details,
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinWidth = 300,
                MaxHeight = 320,
            },
        };
        // Raises IsBusy for the host while the dialog is open.
        isShowingDialog = true;
        try
        {
            await dialog.ShowAsync();
        }
        finally
        {
            isShowingDialog = false;
        }
    }

    private async void OnOpenResultFolderClick(object sender, RoutedEventArgs e)
    {
        // Uses the selected video's output folder, or else the latest one in the queue.
        string? folderPath = ResultFolder;
        if (folderPath == null)
        {
            return;
        }

        try
        {
            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(folderPath);
            // If the launch is refused, the path is shown as an error so it can still be found by
            // hand.
            if (!await Windows.System.Launcher.LaunchFolderAsync(folder))
            {
                SetStatus("", folderPath, true);
            }
        }
        catch (Exception exception) when (!lifetime.IsCancellationRequested)
        {
            SetStatus("无法打开结果文件夹", exception.Message, true);
        }
    }

    private void OnOptionToggled(object sender, RoutedEventArgs e)
    {
        UpdateUi();
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        BackAction?.Invoke();
    }

    private void OnOptionSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateUi();
    }

    private void OnPreviewSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateSelectionRectangle();
    }

    /// <summary>
    /// The item order in BackendComboBox must match the numeric values of LicenseTier.
    /// </summary>
    private LicenseTier SelectedBackend => (LicenseTier)BackendComboBox.SelectedIndex;

    /// <summary>
    /// The first item is a plain "auto" ComboBoxItem, not a GpuDevice, so choosing it falls back to
    /// GpuDevice.PickDefault over the detected devices.
    /// </summary>
    private GpuDevice SelectedGpu => GpuComboBox.SelectedItem as GpuDevice ?? GpuDevice.PickDefault(gpuDevices);

    /// <summary>
    /// An empty box (NaN) counts as 0; other values round half away from zero and clamp to 0–16, so
    /// 3.5 becomes 4 and 20 becomes 16.
    /// </summary>
    private int ThreadCount => !double.IsNaN(ThreadCountBox.Value)
        ? (int)Math.Clamp(Math.Round(ThreadCountBox.Value, MidpointRounding.AwayFromZero), 0, 16)
        : 0;

    private void OnThreadCountChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (!isInitialized)
        {
            return;
        }

        int threads = ThreadCount;
        // Writing back the normalized value raises this event again; on that second pass the
        // values match and the UI is refreshed. An empty box is left empty.
        if (sender.Value != threads && !double.IsNaN(sender.Value))
        {
            sender.Value = threads;
            return;
        }

        UpdateUi();
    }

    /// <summary>
    /// Reloads the GPU list for the selected backend; UpdateUi calls it and does not await it.
    /// loadedBackend is set first so the UpdateUi calls made along the way do not start it again.
    /// While it runs, gpuCancellation stays non-null, which disables the GPU selector and, in AI
    /// mode, the start button.
    /// </summary>
    private async void RefreshBackends()
    {
        LicenseTier backend = SelectedBackend;
        loadedBackend = backend;
        gpuCancellation?.Cancel();
        using CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        gpuCancellation = cancellation;
        gpuDevices = Array.Empty<GpuDevice>();
        gpuError = null;
        GpuComboBox.Items.Clear();
        GpuComboBox.Items.Add(new ComboBoxItem { Content = "自动选卡" });
        GpuComboBox.SelectedIndex = 0;
        try
        {
            // Enumeration runs on the thread pool; its result is dropped if a newer refresh or a
            // shutdown cancelled this one.
            IReadOnlyList<GpuDevice> devices = await Task.Run(() => processor.GetGpuDevicesAsync(backend, cancellation.Token), cancellation.Token);
            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            gpuDevices = devices;
            foreach (GpuDevice device in devices)
            {
                GpuComboBox.Items.Add(device);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            if (!cancellation.IsCancellationRequested)
            {
                gpuError = exception.Message;
            }
        }
        finally
        {
            // Only the newest refresh clears the field and refreshes the UI.
            if (gpuCancellation == cancellation)
            {
                gpuCancellation = null;
                if (!lifetime.IsCancellationRequested)
                {
                    UpdateUi();
                }
            }
        }
    }

    private async void OnAutoDetectRegionClick(object sender, RoutedEventArgs e)
    {
        if (IsLoading || isPicking)
        {
            return;
        }

        VideoSource? source = currentSource;
        if (source == null)
        {
            return;
        }

        await DetectRegionAsync(source);
    }

    private async Task DetectRegionAsync(VideoSource source)
    {
        // Sources under 12 px on a side are skipped; UpdateSelectionRectangle and the start check
        // use the same limit.
        if (source.Width < 12 || source.Height < 12)
        {
            return;
        }

        // Runs one detection at a time; the OCR language is read on the UI thread before the work
        // moves to the thread pool.
        CancelDetection();
        using CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        CancellationToken token = cancellation.Token;
        detectionCancellation = cancellation;
        regionMessage = "正在自动查找字幕区域…";
        UpdateUi();
        string language = (string)((ComboBoxItem)OcrLanguageComboBox.SelectedItem).Tag;
        try
        {
            SubtitleRegion? detected = await Task.Run(() => processor.OcrFramesAsync(source, language, token), token);
            token.ThrowIfCancellationRequested();
            // The early return still passes through finally, which refreshes the UI so the message
            // appears.
            if (detected == null)
            {
                regionMessage = "未找到稳定的字幕区域。请在预览中手动框选。";
                return;
            }

            detectedRegion = detected;
            region = detected.Region;
            regionMessage = "已自动找到字幕区域，可拖动重新框选。";
            // Moving the slider triggers OnTimeChanged, which renders the frame the region was
            // found in.
            TimeSlider.Value = detected.SampleTime;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            if (!token.IsCancellationRequested)
            {
                regionMessage = "自动检测失败，可手动框选。" + exception.Message;
            }
        }
        finally
        {
            if (detectionCancellation == cancellation)
            {
                detectionCancellation = null;
                if (!lifetime.IsCancellationRequested)
                {
                    UpdateUi();
                }
            }
        }
    }

    /// <summary>
    /// Clears the field before cancelling, so UpdateUi stops treating detection as running at once;
    /// the cancelled task then sees a different value in its finally and skips its refresh.
    /// </summary>
    private void CancelDetection()
    {
        CancellationTokenSource? cancellation = detectionCancellation;
        detectionCancellation = null;
        if (cancellation == null)
        {
            return;
        }

        cancellation.Cancel();
    }

    private void OnResetRegionClick(object sender, RoutedEventArgs e)
    {
        // Falls back to the detected region, or to the default when there is none.
        region = detectedRegion?.Region ?? CropRegion.Default;
        // While detection runs its progress message is kept; the result will replace the region
        // anyway.
        if (detectionCancellation == null)
        {
            regionMessage = detectedRegion == null ? "" : "已恢复自动检测的字幕区域。";
        }

        UpdateUi();
    }

    private void OnCanvasPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        PointerPoint point = e.GetCurrentPoint(SelectionCanvas);
        Rect bounds = GetImageBounds();
        // Drags can only start with the left button inside the displayed image, which keeps the
        // start point within bounds.
        if (!point.Properties.IsLeftButtonPressed || !bounds.Contains(point.Position))
        {
            return;
        }

        // Capturing the pointer keeps move and release events arriving even when the pointer
        // leaves the canvas.
        if (SelectionCanvas.CapturePointer(e.Pointer))
        {
            dragStart = point.Position;
            e.Handled = true;
        }
    }

    private void OnCanvasPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (dragStart is not Point start)
        {
            return;
        }

        ShowSelection(GetDragRect(start, e.GetCurrentPoint(SelectionCanvas).Position));
        e.Handled = true;
    }

    private void OnCanvasPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (dragStart is not Point start)
        {
            return;
        }

        Rect bounds = GetImageBounds();
        Rect selection = GetDragRect(start, e.GetCurrentPoint(SelectionCanvas).Position);
        // Selections under 12 × 10 count as clicks and keep the previous region, which UpdateUi
        // redraws. Otherwise the rectangle becomes fractions of the image bounds: bounds (100, 50,
        // 800, 450) and selection (100, 410, 800, 90) give (0, 0.8, 1, 0.2).
        if (selection.Width >= 12 && selection.Height >= 10 && bounds.Width > 0 && bounds.Height > 0)
        {
            // Cancels any running detection so it cannot overwrite the manual region.
            CancelDetection();
            region = new CropRegion(
                (selection.X - bounds.X) / bounds.Width,
                (selection.Y - bounds.Y) / bounds.Height,
                selection.Width / bounds.Width,
                selection.Height / bounds.Height);
            regionMessage = "正在使用手动选区。";
        }

        dragStart = null;
        SelectionCanvas.ReleasePointerCapture(e.Pointer);
        UpdateUi();
        e.Handled = true;
    }

    /// <summary>
    /// Drops the drag and redraws the stored region.
    /// </summary>
    private void OnCanvasPointerCanceled(object sender, PointerRoutedEventArgs e)
    {
        dragStart = null;
        UpdateSelectionRectangle();
    }

    /// <summary>
    /// Draws the stored region over the preview. It converts to source pixels with ToPixels, then
    /// scales into the image bounds: with a source 1920 px wide, bounds 960 wide starting at X = 20
    /// and pixels.X = 480, the left edge is 20 + 960 × 480 / 1920 = 260.
    /// </summary>
    private void UpdateSelectionRectangle()
    {
        if (!isInitialized || SelectionCanvas.Visibility != Visibility.Visible || currentSource is not VideoSource source)
        {
            return;
        }

        Rect bounds = GetImageBounds();
        if (bounds.Width <= 0 || bounds.Height <= 0 || source.Width < 12 || source.Height < 12)
        {
            SelectionRectangle.Visibility = Visibility.Collapsed;
            return;
        }

        RegionRect pixels = region.ToPixels(source);
        ShowSelection(new Rect(
            bounds.X + bounds.Width * pixels.X / source.Width,
            bounds.Y + bounds.Height * pixels.Y / source.Height,
            bounds.Width * pixels.Width / source.Width,
            bounds.Height * pixels.Height / source.Height));
    }

    /// <summary>
    /// Computes where the bitmap sits when fitted uniformly and centred in PreviewHost. A 1000 ×
    /// 500 host and a 1920 × 1080 frame give scale ≈ 0.463, size ≈ 889 × 500 and X ≈ 55.5, Y = 0.
    /// The result is empty when no frame is shown.
    /// </summary>
    private Rect GetImageBounds()
    {
        BitmapImage? bitmap = previewBitmap;
        if (bitmap == null || bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0)
        {
            return new Rect(0, 0, 0, 0);
        }

        double scale = Math.Min(PreviewHost.ActualWidth / bitmap.PixelWidth, PreviewHost.ActualHeight / bitmap.PixelHeight);
        double width = bitmap.PixelWidth * scale;
        double height = bitmap.PixelHeight * scale;
        return new Rect((PreviewHost.ActualWidth - width) / 2, (PreviewHost.ActualHeight - height) / 2, width, height);
    }

    /// <summary>
    /// Only the end point is clamped to the image, since the pressed handler has already required
    /// the start to be inside. Min and Abs make dragging up or left give a positive size.
    /// </summary>
    private Rect GetDragRect(Point start, Point end)
    {
        Rect bounds = GetImageBounds();
        end.X = Math.Clamp(end.X, bounds.X, bounds.X + bounds.Width);
        end.Y = Math.Clamp(end.Y, bounds.Y, bounds.Y + bounds.Height);
        return new Rect(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Abs(start.X - end.X), Math.Abs(start.Y - end.Y));
    }

    private void ShowSelection(Rect selection)
    {
        Canvas.SetLeft(SelectionRectangle, selection.X);
        Canvas.SetTop(SelectionRectangle, selection.Y);
        SelectionRectangle.Width = selection.Width;
        SelectionRectangle.Height = selection.Height;
        SelectionRectangle.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Recomputes enabled state, visibility and text for every control from the current fields, so
    /// it must run after any state change. idle is false during loading, starting, processing,
    /// dropping or picking; in a batch SubtitleMode is always InstallStage.Failed, and the mode
    /// selector is hidden.
    /// </summary>
    private void UpdateUi()
    {
        if (!isInitialized || isShowingVideo)
        {
            return;
        }

        bool idle = !IsLoading && !isPicking;
        BackButton.IsEnabled = idle;
        InstallStage mode = SubtitleMode;
        bool regionMode = mode == InstallStage.Ready;
        bool trackMode = mode == InstallStage.Pending;
        bool autoMode = mode == InstallStage.Failed;
        bool ocrOnly = OcrOnlyCheckBox.IsChecked == true;
        bool detecting = detectionCancellation != null;
        VideoSource? source = currentSource;
        bool hasSource = source != null;
        bool hasVideos = videos.Count > 0;
        bool batch = IsBatch;
        bool hasAudio = batch || source?.AudioTracks.Count > 0;
        // AI upscaling means enhancement is on and the second enhance mode is selected; it decides
        // whether GPU options are shown and loaded.
        bool aiUpscale = EnhanceToggle.IsOn && EnhanceModeComboBox.SelectedIndex == 1;
        PlaceholderAddButton.IsEnabled = idle;
        AddMoreButton.IsEnabled = idle;
        AddMoreButton.Visibility = ToVisibility(hasVideos);
        QueueBorder.Visibility = ToVisibility(hasVideos);
        QueueHeaderText.Text = $"处理队列（{videos.Count}）";
        QueueList.IsEnabled = idle;
        RemoveSelectedButton.IsEnabled = idle && QueueList.SelectedItem is QueuedVideo;
        ClearQueueButton.IsEnabled = idle & hasVideos;
        ChooseOutputFolderButton.IsEnabled = idle;
        SubtitleToggle.IsEnabled = idle & hasVideos;
        EnhanceToggle.IsEnabled = idle & hasVideos;
        AudioToggle.IsEnabled = idle & hasAudio;
        AudioOptionsGrid.Visibility = ToVisibility(AudioToggle.IsOn & hasAudio);
        AudioOptionsGrid.IsHitTestVisible = idle;
        AudioTrackComboBox.Visibility = ToVisibility(!batch);
        Grid.SetColumn(AudioFormatComboBox, !batch ? 1 : 0);
        Grid.SetColumnSpan(AudioFormatComboBox, batch ? 2 : 1);
        AudioTrackComboBox.IsEnabled = idle;
        AudioFormatComboBox.IsEnabled = idle;
        SubtitlePanel.Visibility = ToVisibility(mode != InstallStage.None);
        SubtitleModeComboBox.Visibility = ToVisibility(!batch);
        SubtitleModeComboBox.IsEnabled = idle & hasSource;
        SubtitleTrackComboBox.IsEnabled = idle;
        SubtitleTrackComboBox.Visibility = ToVisibility(trackMode);
        OcrOnlyCheckBox.IsEnabled = idle;
        RegionOptionsPanel.Visibility = ToVisibility(regionMode | autoMode);
        OcrLanguageComboBox.IsEnabled = idle && !detecting;
        AutoDetectButton.Visibility = ToVisibility(regionMode);
        AutoDetectButton.IsEnabled = idle && !detecting && previewBitmap != null;
        SampleRateComboBox.IsEnabled = idle;
        RemovalModeComboBox.IsEnabled = idle && !ocrOnly;
        ResetRegionButton.Visibility = ToVisibility(regionMode);
        ResetRegionButton.IsEnabled = idle && !detecting && previewBitmap != null;
        RegionStatusText.Text = regionMessage;
        RegionStatusText.Visibility = ToVisibility(regionMode && regionMessage.Length > 0);
        SubtitleHintText.Text = autoMode
            ? "逐条自动识别。有内嵌字幕时直接导出，否则自动定位并识别画面文字。"
            : trackMode
                ? SubtitleTrackComboBox.SelectedItem is TrackInfo track && track.IsText ? "文字轨将导出为 SRT。" : "图形字幕轨将导出为 MKS。"
                : "可手动框选，也可用「自动找字幕」定位字幕区域。";
        EnhanceOptionsPanel.Visibility = ToVisibility(EnhanceToggle.IsOn);
        EnhanceModeComboBox.IsEnabled = idle;
        ScaleComboBox.IsEnabled = idle;
        NativeResolutionItem.Content = aiUpscale ? "模型原生 4 倍" : "保持原分辨率";
        ResolutionComboBox.Visibility = ToVisibility(!aiUpscale);
        ResolutionComboBox.IsEnabled = idle && !aiUpscale;
        ColorEnhanceCheckBox.IsEnabled = idle;
        AiOptionsPanel.Visibility = ToVisibility(aiUpscale);
        BackendComboBox.IsEnabled = idle;
        ThreadCountBox.IsEnabled = idle;
        // GPU devices are loaded only when first needed, and again whenever the backend changes.
        if (aiUpscale && loadedBackend != SelectedBackend)
        {
            RefreshBackends();
        }

        GpuComboBox.IsEnabled = idle && gpuCancellation == null && gpuDevices.Count > 0;
        GpuInfoText.Visibility = ToVisibility(aiUpscale);
        if (aiUpscale)
        {
            // Precedence: detection in progress, then the first line of any GPU error, then no
            // devices, then the batch note, then the HDR warning, and finally the segment plan for
            // the current video.
            GpuInfoText.Text = gpuCancellation == null
                ? gpuError != null
                    ? gpuError.Split('\n', 2)[0].Trim()
                    : gpuDevices.Count == 0
                        ? $"未检测到 {SelectedBackend.ToBackendName()} 可用显卡。请选择另一个后端。"
                        : batch
                            ? "按每条视频的分辨率和所选显卡自动分段，处理完后合成。"
                            : source?.IsHdr == true
                                ? "此视频是 HDR，请选择「普通增强」。"
                                : source != null ? DescribeSegments(source) : ""
                : "正在检测可用显卡…";
        }

        TimelinePanel.Visibility = ToVisibility(source != null && source.Duration > 0);
        TimeSlider.IsEnabled = idle;
        SelectionCanvas.Visibility = ToVisibility(regionMode && previewBitmap != null);
        SelectionCanvas.IsHitTestVisible = idle;
        RemovalHintText.Visibility = ToVisibility(regionMode && !ocrOnly);
        RemovalHintText.Text = RemovalModeComboBox.SelectedIndex == 0
            ? "只在识别到字幕的时段修补选区。漏识别时，可尝试提高取样频率。"
            : "选区会应用到整个视频。背景纹理复杂时，修补区域可能会有痕迹。";
        CancelButton.Visibility = ToVisibility(processingCancellation != null);
        ProcessingProgress.Visibility = ToVisibility(processingCancellation != null);
        OpenResultButton.Visibility = ToVisibility(ResultFolder != null & idle);
        OpenResultButton.Content = batch && SelectedResultFolder != null ? "打开所选结果" : batch ? "打开最近结果" : "打开结果";
        // The re-run label appears when every video has a result other than PlaybackMode.Min, the
        // same rule GetVideosToProcess uses.
        StartButton.Content = videos.All(video => video.Result != null && video.Result.Status != PlaybackMode.Min) & hasVideos ? "重新处理" : "开始处理";
        // Starting needs at least one function on. AI mode also needs GPUs loaded and a non-empty
        // list, and for a single video a source that is not HDR; track mode needs a selected
        // track, and region mode needs a shown frame, no detection running and a source at least
        // 12 px on each side.
        StartButton.IsEnabled = idle & hasVideos
            && (mode != InstallStage.None || EnhanceToggle.IsOn || AudioToggle.IsOn & hasAudio)
            && (!aiUpscale || (batch || source?.IsHdr != true) && gpuCancellation == null && gpuDevices.Count > 0)
            && (!trackMode || SubtitleTrackComboBox.SelectedItem is TrackInfo)
            && (!regionMode || !detecting && previewBitmap != null && source!.Width >= 12 && source.Height >= 12);
        UpdateOutputFolderText();
        UpdateSelectionRectangle();
    }

    /// <summary>
    /// SegmentPlan may allow fewer threads than requested; in that case the text states the GPU's
    /// limit instead of the requested count.
    /// </summary>
    private string DescribeSegments(VideoSource source)
    {
        SegmentPlan plan = SegmentPlan.Create(source, OutputSize(source), SelectedGpu, ThreadCount, SelectedBackend);
        string threads = ThreadCount > plan.ThreadCount
            ? $"当前显卡的 Vulkan 队列最多支持 {plan.ThreadCount} 个处理线程"
            : $"{plan.ThreadCount} 个处理线程";
        return $"每段约 {plan.SegmentSeconds} 秒 · {threads} · 完成后自动合成。";
    }

    /// <summary>
    /// Without AI mode, resolution index 1 gives 1080, index 2 gives 2160 and anything else gives
    /// 0. In AI mode scale 4, or no source, gives 0; otherwise scale × short side, so 2× of 1920 ×
    /// 1080 gives 2160.
    /// </summary>
    private int OutputSize(VideoSource? source)
    {
        if (EnhanceModeComboBox.SelectedIndex != 1)
        {
            return ResolutionComboBox.SelectedIndex switch { 1 => 1080, 2 => 2160, _ => 0 };
        }

        int scale = int.Parse((string)((ComboBoxItem)ScaleComboBox.SelectedItem).Tag, CultureInfo.InvariantCulture);
        return scale == 4 || source == null ? 0 : scale * Math.Min(source.Width, source.Height);
    }

    private void UpdateOutputFolderText()
    {
        // An explicit folder wins; otherwise a single video shows its own directory, and a batch
        // shows the per-source label with no tooltip.
        string? folder = outputFolder ?? (IsBatch ? null : Path.GetDirectoryName(currentSource?.Path));
        OutputFolderText.Text = folder ?? "各自源视频所在的文件夹";
        ToolTipService.SetToolTip(OutputFolderText, folder);
    }

    private void ShowReadyStatus()
    {
        SetStatus(
            IsBatch ? $"队列共 {videos.Count} 条视频" : "视频已就绪",
            IsBatch ? "点击开始处理后，按列表顺序逐条导出。" : "选择处理功能，然后点击开始处理。");
    }

    /// <summary>
    /// Errors keep the full text for the details dialog and show only its first line; other
    /// statuses turn line breaks into spaces. The tooltip always holds the full text, and the
    /// ErrorBrush and TextBrush resources must exist.
    /// </summary>
    private void SetStatus(string title, string detail, bool isError = false)
    {
        errorDetails = isError ? detail : null;
        ErrorDetailsButton.Visibility = ToVisibility(isError);
        StatusTitle.Text = title;
        StatusTitle.Foreground = (Brush)Application.Current.Resources[isError ? "ErrorBrush" : "TextBrush"];
        StatusDetail.Text = isError ? detail.Split('\n', 2)[0].TrimEnd() : detail.ReplaceLineEndings(" ");
        ToolTipService.SetToolTip(StatusDetail, detail);
    }

    private void UpdateTimeText()
    {
        // Adds a tenths digit: 75.36 s reads "01:15.3".
        TimeText.Text = $"{FormatTime(TimeSlider.Value)}.{(int)(TimeSlider.Value % 1 * 10)} / {FormatTime(currentSource?.Duration ?? 0)}";
    }

    /// <summary>
    /// Any of these blocks the queue, picker and drop handlers and makes idle false in UpdateUi.
    /// </summary>
    private bool IsLoading => isDropping || isLoadingVideo || isStarting || processingCancellation != null;

    /// <summary>
    /// Two or more queued videos switch the options to batch behaviour.
    /// </summary>
    private bool IsBatch => videos.Count > 1;

    private string? SelectedResultFolder => (QueueList.SelectedItem as QueuedVideo)?.Result?.Output?.FolderPath;

    /// <summary>
    /// The selected video's output folder, otherwise the last queue entry that has an output.
    /// </summary>
    private string? ResultFolder => SelectedResultFolder
        ?? videos.LastOrDefault(video => video.Result?.Output != null)?.Result?.Output?.FolderPath;

    /// <summary>
    /// Subtitles off gives None and a batch always gives Failed; otherwise index 1 gives Pending,
    /// index 2 gives Ready and anything else gives Failed. UpdateUi treats Ready as region mode,
    /// Pending as track mode and Failed as automatic mode.
    /// </summary>
    private InstallStage SubtitleMode
    {
        get
        {
            if (!SubtitleToggle.IsOn)
            {
                return InstallStage.None;
            }

            if (IsBatch)
            {
                return InstallStage.Failed;
            }

            return SubtitleModeComboBox.SelectedIndex switch
            {
                1 => InstallStage.Pending,
                2 => InstallStage.Ready,
                _ => InstallStage.Failed,
            };
        }
    }

    private static Visibility ToVisibility(bool visible)
    {
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Under an hour shows mm:ss; longer durations show whole hours first, so 3725 s gives
    /// "01:02:05".
    /// </summary>
    private static string FormatTime(double seconds)
    {
        TimeSpan time = TimeSpan.FromSeconds(seconds);
        if (!(time.TotalHours >= 1))
        {
            return $"{time.Minutes:00}:{time.Seconds:00}";
        }

        return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}";
    }
}
