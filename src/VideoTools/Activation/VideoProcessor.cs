/*
 * Runs a batch of videos through external tools. ffprobe reads stream info and ffmpeg extracts
 * frames, removes a subtitle region with delogo, enhances video and separates audio. Tesseract
 * reads burned-in subtitle text, and either a Real-ESRGAN Vulkan executable or an ONNX Runtime
 * worker upscales frames on the GPU. ProcessBatchAsync probes each file and hands a per-file copy
 * of the options to ProcessFileAsync, which settles the subtitle mode and calls ExportAsync.
 * ExportAsync queues titled steps and runs them in order inside a temporary folder beside the
 * output, then renames that folder to the result folder. Progress flows back as a fraction of the
 * current step, which ExportAsync turns into an overall percentage.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using ActivationMarkup;
using Tesseract;

namespace Activation;

internal sealed partial class VideoProcessor(string appDirectory)
{
    /// <summary>
    /// Progress is a fraction of the current step, from 0 to 1, or null when it cannot be measured.
    /// ExportAsync maps it onto the whole run, and detail is an optional status line shown with it.
    /// </summary>
    private delegate void ProgressCallback(double? progress, string? detail = null);

    /// <summary>
    /// Removes runs of spaces, tabs and ideographic spaces only when an ideograph stands on both
    /// sides. OCR text with spaces between two ideographs closes up, while spaces next to Latin
    /// letters or digits stay.
    /// </summary>
    private static readonly Regex CjkSpacing = new(@"(?<=\p{IsCJKUnifiedIdeographs})[ \t\u3000]+(?=\p{IsCJKUnifiedIdeographs})");
    /// <summary>
    /// Passed to ffprobe and ffmpeg as -protocol_whitelist, so inputs and concat entries can only
    /// be opened through the file and pipe protocols.
    /// </summary>
    private const string ProtocolWhitelist = "file,pipe";
    /// <summary>
    /// Shared by the CPU export filter chain and the GPU decode filter chain, so both paths apply
    /// the same hqdn3d strength.
    /// </summary>
    private const string DenoiseFilter = "hqdn3d=1.4:1.1:2.0:1.6";
    /// <summary>
    /// Passed to the Vulkan upscaler as its scale and used as the divisor in the GPU encode scale
    /// filter. Frames reaching the encoder are already this many times larger than the decoded
    /// frames.
    /// </summary>
    private const int UpscaleFactor = 4;
    /// <summary>
    /// Restarted each time the upscaler prints a progress line. If this much time passes with no
    /// line, the linked token cancels and UpscaleBatchAsync turns that into a TimeoutException.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Parses a device line from the Vulkan upscaler's error output. For "[1 Example GPU]
    /// queueC=2[8]", group 1 gives index 1, group 2 the name "Example GPU" and group 3 the queue
    /// count 8.
    /// </summary>
    private static readonly Regex VulkanDeviceLine = new(@"^\[(\d+) (.+)\]\s+queueC=\d+\[(\d+)\]", RegexOptions.CultureInvariant);

    /// <summary>
    /// Resolved again on every access, so each call checks the bundled folder and then PATH, and
    /// throws when the tool is absent.
    /// </summary>
    private string FfmpegPath => ResolveTool("ffmpeg");

    private string FfprobePath => ResolveTool("ffprobe");

    /// <summary>
    /// Handles the files one at a time and stops starting new ones once cancellation is requested,
    /// so the result list can be shorter than paths. Failures of a single file become results
    /// instead of exceptions, so the remaining files still run.
    /// </summary>
    public async Task<IReadOnlyList<ProcessingResult>> ProcessBatchAsync(IReadOnlyList<string> paths, ProcessOptions options, bool separateAudio, IProgress<ProgressReport> progress, CancellationToken cancellationToken)
    {
        List<ProcessingResult> results = new(paths.Count);
        for (int index = 0; index < paths.Count && !cancellationToken.IsCancellationRequested; index++)
        {
            int fileIndex = index;
            string path = paths[index];
            // The copy of the loop index is needed because a for-loop variable is shared across
            // iterations. Without it, every file's updates would carry the last index.
            ProgressAdapter fileProgress = new(update => progress.Report(new ProgressReport(fileIndex, update, null)));
            fileProgress.Report(new ProgressUpdate("正在读取视频", null, null));
            ProcessingResult result;
            try
            {
                VideoSource source = await ProbeAsync(path, cancellationToken);
                ProcessOptions fileOptions = options.Copy();
                // An empty OutputFolder means results go next to the input file. The
                // null-forgiving operator covers GetDirectoryName, which can return null for a
                // root path.
                fileOptions.OutputFolder = (string.IsNullOrEmpty(options.OutputFolder) ? Path.GetDirectoryName(path) : options.OutputFolder)!;
                // Audio is only separated when separateAudio is set. An explicit track wins;
                // otherwise the default track is used, or the first one. With no audio tracks the
                // value is null, which ProcessFileAsync records as a note.
                fileOptions.AudioTrack = !separateAudio ? null : (options.AudioTrack ?? PickDefaultTrack(source.AudioTracks));
                result = await ProcessFileAsync(source, fileOptions, separateAudio, fileProgress, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // A cancelled file yields PlaybackMode.Min with no output and no message.
                result = new ProcessingResult(PlaybackMode.Min, null, null);
            }
            catch (Exception ex)
            {
                // An exception that arrives while cancellation is pending is still reported as
                // PlaybackMode.Min. Any other exception becomes PlaybackMode.Max carrying the
                // exception message.
                result = cancellationToken.IsCancellationRequested ? new ProcessingResult(PlaybackMode.Min, null, null) : new ProcessingResult(PlaybackMode.Max, null, ex.Message);
            }

            results.Add(result);
            // A report with a null update and a result marks this file as finished for the
            // listener.
            progress.Report(new ProgressReport(fileIndex, null, result));
        }

        return results;
    }

    /// <summary>
    /// Settles an InstallStage.Failed subtitle mode into a concrete one before exporting. That is
    /// InstallStage.Pending with the default embedded subtitle track, InstallStage.Ready with a
    /// region found by OCR, or InstallStage.None. Notes gathered along the way are joined with " ·
    /// " into the result message. Each change works on a copy, so the caller's options object is
    /// never modified.
    /// </summary>
    private async Task<ProcessingResult> ProcessFileAsync(VideoSource source, ProcessOptions options, bool separateAudio, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
    {
        List<string> notes = [];
        if (separateAudio && options.AudioTrack == null)
        {
            notes.Add("没有可分离的音轨");
        }

        // Embedded subtitle tracks are preferred over OCR. Only a source without subtitle tracks
        // pays for the frame sampling in OcrFramesAsync.
        if (options.SubtitleMode == InstallStage.Failed)
        {
            TrackInfo? track = PickDefaultTrack(source.SubtitleTracks);
            if (track != null)
            {
                ProcessOptions trackOptions = options.Copy();
                trackOptions.SubtitleMode = InstallStage.Pending;
                trackOptions.SubtitleTrack = track;
                options = trackOptions;
            }
            else
            {
                progress.Report(new ProgressUpdate("正在自动查找字幕区域", null, null));
                SubtitleRegion? region = await OcrFramesAsync(source, options.OcrLanguage, cancellationToken);
                if (region != null)
                {
                    ProcessOptions regionOptions = options.Copy();
                    regionOptions.SubtitleMode = InstallStage.Ready;
                    regionOptions.Region = region.Region;
                    options = regionOptions;
                }
                else
                {
                    notes.Add("未识别到字幕");
                    ProcessOptions noneOptions = options.Copy();
                    noneOptions.SubtitleMode = InstallStage.None;
                    options = noneOptions;
                }
            }

            // NoSubtitleException comes from the OCR step when no cue is recognised. The mode then
            // drops to InstallStage.None and the code below runs a second export for any
            // enhancement or audio work. ExportAsync's cleanup has already removed the first
            // attempt's work folder.
            if (options.SubtitleMode != InstallStage.None)
            {
                try
                {
                    ResultFile detected = await ExportAsync(source, options, progress, cancellationToken);
                    return new ProcessingResult(PlaybackMode.Default, detected, string.Join(" · ", notes));
                }
                catch (NoSubtitleException)
                {
                    notes.Add("未识别到字幕");
                    ProcessOptions fallbackOptions = options.Copy();
                    fallbackOptions.SubtitleMode = InstallStage.None;
                    options = fallbackOptions;
                }
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        string summary = string.Join(" · ", notes);
        // With no subtitle work, no enhancement and no audio track there is nothing to export. The
        // file is reported as PlaybackMode.Custom with only the notes.
        if (options.SubtitleMode == InstallStage.None && !options.Enhance && options.AudioTrack == null)
        {
            return new ProcessingResult(PlaybackMode.Custom, null, summary);
        }

        ResultFile exported = await ExportAsync(source, options, progress, cancellationToken);
        return new ProcessingResult(PlaybackMode.Default, exported, summary);
    }

    /// <summary>
    /// Returns the first track flagged as default, else the first track, and null for an empty
    /// list.
    /// </summary>
    private static TrackInfo? PickDefaultTrack(IReadOnlyList<TrackInfo> tracks)
    {
        return tracks.FirstOrDefault(track => track.IsDefault) ?? tracks.FirstOrDefault();
    }

    /// <summary>
    /// ffprobe prints every stream and the container format as JSON on stdout. The whole text is
    /// read and handed to VideoSource.Parse.
    /// </summary>
    public async Task<VideoSource> ProbeAsync(string path, CancellationToken cancellationToken)
    {
        string json = await RunProcessAsync(FfprobePath, [
            "-v",
            "error",
            "-protocol_whitelist",
            ProtocolWhitelist,
            "-show_streams",
            "-show_format",
            "-of",
            "json",
            path
        ], stream => new StreamReader(stream, Encoding.UTF8).ReadToEndAsync(cancellationToken), cancellationToken, null, null, null);
        return VideoSource.Parse(path, json);
    }

    /// <summary>
    /// Seeks the input with -ss before -i and encodes one frame as PNG to stdout. The frame is
    /// scaled down to fit inside 960x640 with even sides and square pixels, and the whole output is
    /// buffered into a byte array.
    /// </summary>
    public Task<byte[]> ExtractFrameAsync(VideoSource source, double seconds, CancellationToken cancellationToken)
    {
        return RunProcessAsync(FfmpegPath, [
            "-hide_banner",
            "-v",
            "error",
            "-nostdin",
            "-protocol_whitelist",
            ProtocolWhitelist,
            "-ss",
            FormatSeconds(seconds),
            "-i",
            source.Path,
            "-map",
            $"0:{source.VideoStreamIndex}",
            "-frames:v",
            "1",
            "-vf",
            "scale=960:640:force_original_aspect_ratio=decrease:force_divisible_by=2:reset_sar=1",
            "-c:v",
            "png",
            "-f",
            "image2pipe",
            "pipe:1"
        ], async stream =>
        {
            using MemoryStream memory = new();
            await stream.CopyToAsync(memory, cancellationToken);
            return memory.ToArray();
        }, cancellationToken, null, null, null);
    }

    /// <summary>
    /// Samples up to twelve small grayscale frames spread over the video and lets
    /// TextLineFinder.LocateText look for a text region in them. Returns null when the video is
    /// smaller than 12 pixels on a side or when no frame could be read.
    /// </summary>
    public async Task<SubtitleRegion?> OcrFramesAsync(VideoSource source, string language, CancellationToken cancellationToken)
    {
        if (source.Width < 12 || source.Height < 12)
        {
            return null;
        }

        // Fits the longer side into 960 pixels and never enlarges. A 1920x1080 source gives scale
        // 0.5 and 960x540 frames; a 640x360 source keeps scale 1.
        double scale = Math.Min(1d, 960d / Math.Max(source.Width, source.Height));
        int width = Math.Max(12, (int)Math.Round(source.Width * scale));
        int height = Math.Max(12, (int)Math.Round(source.Height * scale));
        // About one sample per second of duration, clamped to 1–12. A 5.2 s clip gives 6 samples,
        // a zero duration gives 1, and anything over 11 s gives 12.
        int sampleCount = (int)Math.Clamp(Math.Ceiling(source.Duration), 1d, 12d);
        List<FrameSample> samples = new(sampleCount);

        for (int index = 0; index < sampleCount; index++)
        {
            // Each sample sits in the middle of an equal slice of the video. A 60 s video with 12
            // samples is read at 2.5 s, 7.5 s and so on up to 57.5 s.
            double seconds = source.Duration * (index + 0.5) / sampleCount;
            if (source.Duration > 0d)
            {
                // Keeps the seek point at least 0.05 s before the end. A 0.04 s clip has one
                // sample at 0.02 s, which is clamped to 0.
                seconds = Math.Min(seconds, Math.Max(0d, source.Duration - 0.05));
            }

            // A fresh buffer per sample, because FrameSample keeps the array. Its size is exactly
            // one gray frame at one byte per pixel, which is what ReadFrameAsync fills.
            byte[] pixels = new byte[width * height];
            bool read = await RunProcessAsync(FfmpegPath, [
                "-hide_banner",
                "-v",
                "error",
                "-nostdin",
                "-protocol_whitelist",
                ProtocolWhitelist,
                "-ss",
                FormatSeconds(seconds),
                "-i",
                source.Path,
                "-map",
                $"0:{source.VideoStreamIndex}",
                "-frames:v",
                "1",
                "-vf",
                $"scale={width}:{height}:out_range=full,format=gray",
                "-c:v",
                "rawvideo",
                "-threads:v",
                "1",
                "-f",
                "rawvideo",
                "pipe:1"
            ], stream => ReadFrameAsync(stream, pixels, cancellationToken), cancellationToken, null, null, null);
            // A frame that produced no output at all is skipped. A frame cut off part way fails in
            // ReadExactlyAsync instead.
            if (read)
            {
                samples.Add(new FrameSample(seconds, pixels));
            }
        }

        if (samples.Count == 0)
        {
            return null;
        }

        using TesseractEngine engine = new(Path.Combine(appDirectory, "tessdata"), language, EngineMode.LstmOnly);
        // The Tesseract engine is only created once there are samples, and it is disposed when the
        // search returns.
        return TextLineFinder.LocateText(engine, samples, width, height, cancellationToken);
    }

    /// <summary>
    /// Builds a list of titled steps, each taking a ProgressCallback: subtitle extraction or OCR,
    /// then video, then audio. It runs them in that order inside a hidden work folder under the
    /// output folder, and finally moves the folder to "&lt;name&gt;_处理结果". The OCR step fills the
    /// shared cues that the video step reads, so that order must hold. If any step throws, the
    /// finally block removes the partial folder.
    /// </summary>
    public async Task<ResultFile> ExportAsync(VideoSource source, ProcessOptions options, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
    {
        List<(string Title, Func<ProgressCallback, Task> Run)> steps = [];
        List<string> outputFiles = [];
        // The work folder sits inside the output folder so that the final Directory.Move stays on
        // one volume. A move across volumes would fail.
        string workFolder = Path.Combine(options.OutputFolder, $".videotools-{Guid.NewGuid():N}");
        string filterPath = Path.Combine(workFolder, "video-filter.txt");
        // Any subtitle mode other than InstallStage.None removes subtitles, unless OcrOnly asks
        // only for the recognised text.
        bool removeSubtitles = options.SubtitleMode != InstallStage.None && !options.OcrOnly;
        // Captured by the step delegates. The OCR step assigns it and the video step reads it for
        // the delogo timing.
        IReadOnlyList<SubtitleCue> cues = Array.Empty<SubtitleCue>();

        TrackInfo? subtitleTrack = options.SubtitleMode == InstallStage.Pending ? options.SubtitleTrack : null;
        if (subtitleTrack != null)
        {
            // Text subtitle streams are converted to SRT. Other subtitle streams are copied
            // unchanged into a Matroska file.
            string subtitleFile = subtitleTrack.IsText ? "字幕.srt" : "字幕.mks";
            outputFiles.Add(subtitleFile);
            steps.Add(("正在提取字幕轨", report => RunFfmpegAsync([
                "-i",
                source.Path,
                "-map",
                $"0:{subtitleTrack.Index}",
                "-c:s",
                subtitleTrack.IsText ? "srt" : "copy",
                "-f",
                subtitleTrack.IsText ? "srt" : "matroska",
                Path.Combine(workFolder, subtitleFile)
            ], source.Duration, value => report(value), cancellationToken)));
        }
        else if (options.SubtitleMode == InstallStage.Ready)
        {
            outputFiles.Add("字幕.srt");
            steps.Add(("正在识别画面字幕", async report =>
            {
                // The relative region is converted to pixels of this source. An empty cue list
                // throws NoSubtitleException, which ProcessFileAsync catches to fall back to
                // InstallStage.None.
                cues = await RecognizeSubtitlesAsync(source, options.Region.ToPixels(source), options.OcrLanguage, options.OcrFramesPerSecond, value => report(value), cancellationToken);
                if (cues.Count == 0)
                {
                    throw new NoSubtitleException();
                }

                // The SRT is written as UTF-8 with a byte order mark.
                await File.WriteAllTextAsync(Path.Combine(workFolder, "字幕.srt"), SrtWriter.Write(cues), new UTF8Encoding(true), cancellationToken);
            }));
        }

        if (options.Enhance || removeSubtitles)
        {
            // GPU upscaling is used only when enhancement is on and EnhanceMode is
            // ResultKind.Started. Any other mode uses the ffmpeg filter chain below.
            bool useGpu = options.Enhance && options.EnhanceMode == ResultKind.Started;
            string videoFile = removeSubtitles
                ? (useGpu ? "去字幕_GPU超分.mkv" : options.Enhance ? "去字幕_增强画质.mkv" : "去字幕.mkv")
                : (useGpu ? "GPU超分.mkv" : options.Enhance ? "增强画质.mkv" : "去字幕.mkv");
            outputFiles.Add(videoFile);
            string title = useGpu ? "正在使用 GPU 超分并导出视频" : options.Enhance ? "正在增强画质并导出视频" : "正在去除字幕并导出视频";
            steps.Add((title, async report =>
            {
                string outputPath = Path.Combine(workFolder, videoFile);
                if (useGpu)
                {
                    await UpscaleWithGpuAsync(source, options, removeSubtitles, cues, outputPath, report, cancellationToken);
                    return;
                }

                // The chain starts with the subtitle-removal filters, which may be empty. Then, in
                // this order, come denoise, scaling and sharpening.
                List<string> filters = BuildSubtitleRemovalFilters(source, options, removeSubtitles, cues);
                if (options.Enhance)
                {
                    if (options.Denoise)
                    {
                        filters.Add(DenoiseFilter);
                    }

                    if (options.OutputSize > 0)
                    {
                        filters.Add(BuildScaleFilter(options.OutputSize));
                    }

                    // Sharpening 0 gives luma amount 0.35 and 2 gives 0.95. Every other value,
                    // including 1, gives 0.60, always over a 5x5 matrix.
                    string amount = options.Sharpening switch
                    {
                        0 => "0.35",
                        2 => "0.95",
                        _ => "0.60"
                    };
                    filters.Add("unsharp=lx=5:ly=5:la=" + amount);
                }

                if (filters.Count > 0)
                {
                    // Padding to even width and height is required because the output is encoded
                    // as 4:2:0 video. A 853x480 frame becomes 854x480.
                    filters.Add("pad=ceil(iw/2)*2:ceil(ih/2)*2");
                    // The chain goes into a file read through the -/filter:v option, so a long
                    // sendcmd range list never has to sit on the command line.
                    await File.WriteAllTextAsync(filterPath, string.Join(',', filters), cancellationToken);
                }

                // With no filters at all the video stream is copied rather than re-encoded.
                await RunFfmpegAsync(BuildExportArguments(source, removeSubtitles, filters.Count == 0 ? null : filterPath, outputPath), source.Duration, value => report(value), cancellationToken);
                File.Delete(filterPath);
            }));
        }

        TrackInfo? audioTrack = options.AudioTrack;
        if (audioTrack != null)
        {
            (string extension, string codec, string[] extraArguments) = options.AudioFormat switch
            {
                UpdateStage.Queued => ("wav", "pcm_s16le", Array.Empty<string>()),
                UpdateStage.Working => ("m4a", "aac", new[] { "-b:a", "192k" }),
                UpdateStage.Paused => ("flac", "flac", Array.Empty<string>()),
                UpdateStage.Done => ("mka", "copy", Array.Empty<string>()),
                _ => ("mp3", "libmp3lame", new[] { "-q:a", "2" })
            };
            string audioFile = "音频." + extension;
            outputFiles.Add(audioFile);
            steps.Add(("正在分离音频", report =>
            {
                List<string> arguments = ["-i", source.Path, "-map", $"0:{audioTrack.Index}", "-c:a", codec];
                arguments.AddRange(extraArguments);
                arguments.Add(Path.Combine(workFolder, audioFile));
                return RunFfmpegAsync(arguments, source.Duration, value => report(value), cancellationToken);
            }));
        }

        // This happens when there is no subtitle work, no enhancement and no audio track.
        if (steps.Count == 0)
        {
            throw new InvalidOperationException("请至少选择一项处理功能。");
        }

        // The folder is only created after the steps are known, so a request with no steps leaves
        // nothing behind.
        Directory.CreateDirectory(workFolder);
        try
        {
            for (int index = 0; index < steps.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                (string title, Func<ProgressCallback, Task> run) = steps[index];
                int stepIndex = index;
                // Turns a step fraction into an overall percentage. With three steps, the second
                // step at 0.5 reports (1 + 0.5) * 100 / 3 = 50.
                ProgressCallback stepProgress = (value, detail) => progress.Report(new ProgressUpdate(title, (stepIndex + value) * 100 / steps.Count, detail));
                // Each step starts at 0 when the duration is known, or as indeterminate when it is
                // not.
                stepProgress(source.Duration > 0d ? 0d : null);
                await run(stepProgress);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Trailing spaces and dots are removed because Windows does not keep them at the end
            // of a folder name.
            string baseName = Path.GetFileNameWithoutExtension(source.Path).TrimEnd(' ', '.');
            if (baseName.Length > 90)
            {
                // Long names are cut to 90 characters, or to 89 when the 90th would be the high
                // half of a surrogate pair, so the pair is not split.
                baseName = baseName.Substring(0, char.IsHighSurrogate(baseName[89]) ? 89 : 90);
            }

            // Tries "name_处理结果", then " (2)", " (3)" and so on until the move succeeds. An
            // IOException is only swallowed when the target already exists; any other move error
            // ends the export.
            for (int attempt = 1; ; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string suffix = attempt == 1 ? "" : $" ({attempt})";
                string resultFolder = Path.Combine(options.OutputFolder, baseName + "_处理结果" + suffix);
                try
                {
                    Directory.Move(workFolder, resultFolder);
                    return new ResultFile(resultFolder, outputFiles);
                }
                catch (IOException) when (Directory.Exists(resultFolder) || File.Exists(resultFolder))
                {
                }
            }
        }
        finally
        {
            // After a successful move the work folder no longer exists, so this only cleans up
            // after a failure. The non-recursive Directory.Delete fails when unknown files remain,
            // and that error is ignored so the original exception surfaces.
            try
            {
                if (Directory.Exists(workFolder))
                {
                    File.Delete(filterPath);
                    foreach (string file in outputFiles)
                    {
                        File.Delete(Path.Combine(workFolder, file));
                    }

                    Directory.Delete(workFolder);
                }
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Decodes the video through ffmpeg into a stream of PNG frames and cuts it into segments. Each
    /// segment is upscaled batch by batch by the external engine and piped into its own ffmpeg x264
    /// encoder as segment-N.mp4. The segments are then joined with the source's audio, metadata,
    /// chapters and subtitles. Frames take the progress range 0–0.97 and the final mux takes the
    /// rest. The local functions at the end share this method's counters and the segments list.
    /// </summary>
    private async Task UpscaleWithGpuAsync(VideoSource source, ProcessOptions options, bool removeSubtitles, IReadOnlyList<SubtitleCue> cues, string outputPath, ProgressCallback report, CancellationToken cancellationToken)
    {
        if (source.IsHdr)
        {
            throw new InvalidOperationException("GPU 超分目前支持 SDR 视频。处理 HDR 视频时请选择「普通增强」。");
        }

        string vulkanFolder = Path.Combine(appDirectory, "realesrgan");
        string vulkanExe = Path.Combine(vulkanFolder, "realesrgan-ncnn-vulkan.exe");
        string modelFolder = Path.Combine(vulkanFolder, "models");
        // For the LicenseTier.Off backend, the Vulkan executable and both model files must exist.
        // Other backends are checked in RunGpuWorkerAsync.
        if (options.Backend == LicenseTier.Off && (!File.Exists(vulkanExe) || !File.Exists(Path.Combine(modelFolder, "realesrgan-x4plus.param"))
                                                  || !File.Exists(
                                                      Path.Combine(modelFolder, "realesrgan-x4plus.bin"))))
        {
            throw new InvalidOperationException("GPU 超分组件不完整。请保留发布目录中的 tools\\realesrgan 文件夹。");
        }

        // A device chosen in the options wins. Otherwise a default is picked from the detected
        // devices. For LicenseTier.Off a null device is allowed and no -g argument is passed,
        // while other backends require one.
        GpuDevice? device = options.Gpu;
        if (device == null)
        {
            IReadOnlyList<GpuDevice> devices = await GetGpuDevicesAsync(options.Backend, cancellationToken);
            device = GpuDevice.PickDefault(devices);
            if (device == null && options.Backend != LicenseTier.Off)
            {
                throw new InvalidOperationException($"没有找到可用于 {options.Backend.ToBackendName()} 的显卡。");
            }
        }

        SegmentPlan plan = SegmentPlan.Create(source, options.OutputSize, device, options.Threads, options.Backend);
        int[] tileSizes = SegmentPlan.TileSizes(options.Backend);
        // The plan's tile size is located in the backend's list of tile sizes. Retries in
        // UpscaleBatchAsync move to later entries of that list.
        int tileIndex = Array.IndexOf(tileSizes, plan.TileSize);
        int threads = plan.ThreadCount;
        string workFolder = Path.Combine(Path.GetTempPath(), $"VideoTools-gpu-{Guid.NewGuid():N}");
        string inputFolder = Path.Combine(workFolder, "input");
        string outputFolder = Path.Combine(workFolder, "output");
        string decodeFilterPath = Path.Combine(workFolder, "decode-filter.txt");
        string concatPath = Path.Combine(workFolder, "segments.ffconcat");
        string encodeFilter = "";
        // These locals are shared with SplitSegmentsAsync, ReportFrames and SegmentLabel. They are
        // set before decoding starts and advance as segments finish.
        int framesPerSegment = 1;
        long segmentCount = 0L;
        double totalFrames = 0d;
        double reportedFrames = 0d;
        List<(string File, long EndFrame)> segments = [];
        long framesDone = 0L;
        try
        {
            Directory.CreateDirectory(inputFolder);
            Directory.CreateDirectory(outputFolder);
            List<string> decodeFilters = BuildSubtitleRemovalFilters(source, options, removeSubtitles, cues);
            if (options.Denoise)
            {
                decodeFilters.Add(DenoiseFilter);
            }
            // The fps filter makes the frame rate constant from time zero. Frame counts times the
            // frame duration then match the segment durations written to the concat file.
            decodeFilters.Add($"fps=fps={source.FrameRate}:start_time=0");
            // Stretches the width by the sample aspect ratio so pixels become square before
            // upscaling. 720x480 with SAR 32/27 becomes round(853.3) = 853 wide.
            decodeFilters.Add("scale=w=max(1\\,round(iw*sar)):h=ih");
            decodeFilters.Add("setsar=1");
            await File.WriteAllTextAsync(decodeFilterPath, string.Join(',', decodeFilters), cancellationToken);
            List<string> decodeArguments = ["-hide_banner", "-v", "error", "-nostdin", "-protocol_whitelist", ProtocolWhitelist, "-i", source.Path, "-map"];
            decodeArguments.Add($"0:{source.VideoStreamIndex}");
            decodeArguments.Add("-/filter:v"); decodeArguments.Add(decodeFilterPath);
            decodeArguments.Add("-c:v"); decodeArguments.Add("png");
            // rgb24 PNG frames are written back to back to stdout. CopyPngFrameAsync splits them
            // apart by walking the PNG chunks.
            decodeArguments.Add("-pix_fmt"); decodeArguments.Add("rgb24");
            decodeArguments.Add("-threads:v"); decodeArguments.Add("2");
            decodeArguments.Add("-f"); decodeArguments.Add("image2pipe");
            decodeArguments.Add("pipe:1");
            string upscaleFilter = options.OutputSize > 0 ? $"{BuildScaleFilter(options.OutputSize, UpscaleFactor)}," : "";
            // After upscaling, the encoder optionally scales, pads to even sides and converts to
            // BT.709 limited-range colour with square pixels.
            encodeFilter = upscaleFilter + "pad=ceil(iw/2)*2:ceil(ih/2)*2,scale=out_color_matrix=bt709:out_range=tv,setsar=1";
            // FrameRate must be a "numerator/denominator" string. "30000/1001" gives 29.97 frames
            // per second.
            string[] frameRate = source.FrameRate.Split('/');
            int numerator = int.Parse(frameRate[0], CultureInfo.InvariantCulture);
            int denominator = int.Parse(frameRate[1], CultureInfo.InvariantCulture);
            double framesPerSecond = (double)numerator / denominator;
            // Segment length in frames, at least one. A 10 s plan at 29.97 fps gives 300 frames.
            framesPerSegment = Math.Max(1, (int)Math.Round(plan.SegmentSeconds * framesPerSecond));
            totalFrames = source.Duration * framesPerSecond;
            // An estimate used only for labels. 60 s at 29.97 fps is 1798.2 frames, rounded to
            // 1798, divided by 300 and rounded up to 6 segments.
            segmentCount = (long)Math.Ceiling(Math.Round(totalFrames) / framesPerSegment);
            segments = [];
            framesDone = 0L;
            reportedFrames = 0d;
            ReportFrames(0d,
                $"{device?.Name ?? "Vulkan 自动选卡"} · 每段约 {plan.SegmentSeconds} 秒 · {threads} 个处理线程");
            // SplitSegmentsAsync consumes the decoder's stdout while it is being produced, so the
            // whole video is never held on disk as PNG at once.
            await RunProcessAsync(FfmpegPath, decodeArguments, SplitSegmentsAsync, cancellationToken, null, null, null);
            if (segments.Count == 0)
            {
                throw new InvalidOperationException("没有可用于 GPU 超分的视频帧。");
            }

            // Each segment's duration is its end time minus the previous end. Ends come from
            // cumulative frame counts in decimal rounded to six places, so rounding does not build
            // up. At 30000/1001, an end at frame 300 is 10.010000 s.
            StringBuilder concat = new("ffconcat version 1.0\n");
            decimal previousEnd = default;
            foreach ((string file, long endFrame) in segments)
            {
                decimal end = Math.Round((decimal)endFrame * denominator / numerator, 6);
                concat.Append("file ").Append(file).Append('\n');
                concat.Append("duration ")
                    .Append((end - previousEnd).ToString("0.000000", CultureInfo.InvariantCulture)).Append('\n');
                previousEnd = end;
            }

            await File.WriteAllTextAsync(concatPath, concat.ToString(), cancellationToken);
            // Input 0 is the segment list and input 1 is the original file. Video comes from the
            // segments; optional audio, metadata and chapters come from the source, and every
            // stream is copied.
            List<string> muxArguments = ["-f", "concat", "-safe", "1", "-i", concatPath, "-protocol_whitelist", ProtocolWhitelist, "-i", source.Path, "-map", "0:v:0", "-map", "1:a?", "-map_metadata", "1", "-map_chapters", "1", "-c:v", "copy", "-c:a",
                "copy"];
            AddSubtitleMapping(muxArguments, removeSubtitles, 1);
            muxArguments.Add(outputPath);
            string muxDetail = $"正在合成 {segments.Count} 段视频并封装音轨";
            // Muxing takes the last 3 percent of the step. Its duration is the decoded frame count
            // divided by the frame rate.
            report(0.97, muxDetail);
            await RunFfmpegAsync(muxArguments, framesDone / framesPerSecond, value => report(0.97 + value * 0.03, muxDetail), cancellationToken);
        }
        finally
        {
            // Removes leftover frames, folders and segment files. IO and access errors are ignored
            // so they do not hide an exception already in flight.
            try
            {
                File.Delete(decodeFilterPath);
                File.Delete(concatPath);
                foreach (string folder in new[] { inputFolder, outputFolder })
                {
                    if (Directory.Exists(folder))
                    {
                        foreach (string file in Directory.EnumerateFiles(folder, "*.png"))
                        {
                            File.Delete(file);
                        }

                        Directory.Delete(folder);
                    }
                }

                if (Directory.Exists(workFolder))
                {
                    foreach (string segment in Directory.EnumerateFiles(workFolder, "segment-*.mp4"))
                    {
                        File.Delete(segment);
                    }

                    Directory.Delete(workFolder);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        // Shows "number/total" while the estimated count holds. A segment beyond the estimate
        // shows only its number.
        string SegmentLabel(int number)
        {
            return segmentCount < number ? $"第 {number} 段" : $"第 {number}/{segmentCount} 段";
        }

        // Progress never moves backwards, even when a retry reports from the start of a batch.
        // Frames map onto 0–0.97 of the step, or null when the total is unknown.
        void ReportFrames(double frames, string detail)
        {
            reportedFrames = Math.Max(frames, reportedFrames);
            report(totalFrames > 0d ? Math.Clamp(reportedFrames / totalFrames * 0.97, 0d, 0.97) : null, detail);
        }

        // For each segment, reads up to framesPerSegment PNG frames in batches and starts one
        // encoder whose stdin receives each upscaled batch in order. Batch files are named 001.png
        // onward and the names are reused for every batch, which is why each batch's files are
        // deleted after use.
        async Task<bool> SplitSegmentsAsync(Stream stream)
        {
            List<string> batch = [];
            byte[] buffer = new byte[65536];
            bool endOfStream = false;
            while (!endOfStream)
            {
                // The first batch of a segment. An empty batch means the decoder has finished.
                await ReadBatchAsync(framesPerSegment);
                if (batch.Count == 0)
                {
                    break;
                }

                int segmentNumber = segments.Count + 1;
                string label = SegmentLabel(segmentNumber);
                string segmentFile = $"segment-{segmentNumber:D8}.mp4";
                // Caps the segment, so it never holds more than framesPerSegment frames.
                long segmentEnd = framesDone + framesPerSegment;
                List<string> encodeArguments = new(25)
                {
                    "-f", "image2pipe", "-framerate", source.FrameRate, "-c:v", "png", "-i", "pipe:0", "-vf", encodeFilter,
                    "-c:v", "libx264", "-preset", "fast", "-crf", "18", "-pix_fmt", "yuv420p", "-colorspace", "bt709",
                    "-color_range", "tv", "-write_tmcd", "0", Path.Combine(workFolder, segmentFile)
                };
                // Duration 0 stops RunFfmpegAsync from reporting encoder progress. Frame progress
                // comes from the upscaler instead.
                await RunFfmpegAsync(encodeArguments, 0d, _ => { }, cancellationToken, async input =>
                {
                    while (batch.Count > 0)
                    {
                        (tileIndex, threads) = await UpscaleBatchAsync(vulkanExe, modelFolder, workFolder, outputFolder, batch, tileSizes, tileIndex, threads, options.Backend, device?.Id,
                            (done, detail) => ReportFrames(framesDone + done, label + " · " + detail), framesDone, cancellationToken);
                        foreach (string frame in batch)
                        {
                            string upscaledPath = Path.Combine(outputFolder, frame);
                            await using (FileStream upscaled = File.OpenRead(upscaledPath))
                            {
                                await upscaled.CopyToAsync(input, cancellationToken);
                            }

                            // Both the upscaled and the original frame are removed, so the next
                            // batch can reuse the same names.
                            File.Delete(upscaledPath);
                            File.Delete(Path.Combine(inputFolder, frame));
                        }

                        framesDone += batch.Count;
                        // The next batch is limited to the frames left in the segment. With 300
                        // frames and batches of 32, nine batches of 32 are followed by one of 12,
                        // then a limit of 0 closes the encoder.
                        await ReadBatchAsync((int)(segmentEnd - framesDone));
                    }
                });
                // Records the segment's end as a cumulative frame count, which the concat
                // durations are built from.
                segments.Add((segmentFile, framesDone));
                ReportFrames(framesDone, $"{label}已完成 · 共处理 {framesDone} 帧");
            }

            return true;

            async Task ReadBatchAsync(int limit)
            {
                batch.Clear();
                // Four frames per thread, at most 32. Three threads give batches of 12, and ten
                // threads give 32.
                int batchSize = Math.Min(threads * 4, 32);
                for (int index = 0; index < Math.Min(batchSize, limit) && !endOfStream; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string frame = $"{index + 1:000}.png";
                    // The end of the stream is only reached when the decoder closes stdout before
                    // another PNG starts.
                    endOfStream = !await CopyPngFrameAsync(stream, Path.Combine(inputFolder, frame), buffer, cancellationToken);
                    if (!endOfStream)
                    {
                        batch.Add(frame);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs one batch on the current tile size and thread count. On failure it first lowers the
    /// threads, halving from four or more and dropping by one below that. At one thread it moves to
    /// the next tile size. Some failure messages stop the retries at once. Otherwise it throws with
    /// every attempt's details once the tile sizes run out.
    /// </summary>
    private async Task<(int TileIndex, int Threads)> UpscaleBatchAsync(string vulkanExe, string modelFolder, string workFolder, string outputFolder, IReadOnlyList<string> frames, int[] tileSizes, int tileIndex, int threads, LicenseTier backend,
        int? gpuId, Action<double, string> report, long framesDone, CancellationToken cancellationToken)
    {
        List<string> failures = [];
        while (tileIndex < tileSizes.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int tileSize = tileSizes[tileIndex];
            // Never more threads than frames in the batch.
            int activeThreads = Math.Min(threads, frames.Count);
            string settings = $"{activeThreads} 线程 · 分块 {tileSize} px";
            string phase = failures.Count == 0 ? "正在处理" : "已降低显存占用，正在重试";
            report(0d, $"{phase} · 第 {framesDone + 1} 帧 · {settings}");
            try
            {
                using CancellationTokenSource stallTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                stallTimeout.CancelAfter(StallTimeout);
                int completed = 0;
                Stopwatch reportTimer = Stopwatch.StartNew();

                // Reads the engine's error output line by line. A line ending in ".png done"
                // counts a finished frame. Percentage lines and "working" only show liveness. Each
                // of them restarts the stall timer, and status text is sent at most every 500 ms.
                void OnErrorLine(string line)
                {
                    if (line.EndsWith(".png done", StringComparison.Ordinal))
                    {
                        stallTimeout.CancelAfter(StallTimeout);
                        // Capped at the batch size so repeated done lines cannot push progress
                        // past the batch.
                        completed = Math.Min(completed + 1, frames.Count);
                        report(completed, $"已完成 {framesDone + completed} 帧 · {settings}");
                        return;
                    }

                    if (line.EndsWith('%') && double.TryParse(line.AsSpan(0, line.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double percent))
                    {
                        stallTimeout.CancelAfter(StallTimeout);
                        if (completed < frames.Count && reportTimer.ElapsedMilliseconds >= 500)
                        {
                            report(completed, $"正在处理本批画面 · 分块进度 {percent:0}% · {settings}");
                            reportTimer.Restart();
                        }
                    }
                    else if (line == "working")
                    {
                        stallTimeout.CancelAfter(StallTimeout);
                        if (reportTimer.ElapsedMilliseconds >= 500)
                        {
                            report(completed, "正在并行处理本批画面 · " + settings);
                            reportTimer.Restart();
                        }
                    }
                }

                // Stdout is drained so the process cannot block on a full pipe. The linked token
                // stops the drain when the stall timer fires.
                Func<Stream, Task<bool>> drain = async stream =>
                {
                    await stream.CopyToAsync(Stream.Null, stallTimeout.Token);
                    return true;
                };

                try
                {
                    if (backend == LicenseTier.Off)
                    {
                        // Runs the x4plus model on the "input" and "output" folder names with the
                        // current tile size and activeThreads as the middle value of -j. The
                        // trailing -v is what produces the per-frame lines parsed above.
                        List<string> arguments = new(17)
                        {
                            "-i", "input", "-o", "output", "-m", modelFolder, "-n", "realesrgan-x4plus", "-s",
                            UpscaleFactor.ToString(CultureInfo.InvariantCulture),
                            "-t", tileSize.ToString(CultureInfo.InvariantCulture),
                            "-j", $"1:{activeThreads}:1",
                            "-f", "png",
                            "-v"
                        };
                        if (gpuId.HasValue)
                        {
                            arguments.AddRange(["-g", gpuId.Value.ToString(CultureInfo.InvariantCulture)]);
                        }

                        await RunProcessAsync(vulkanExe, arguments, drain, stallTimeout.Token, null, workFolder, OnErrorLine);
                    }
                    else
                    {
                        // The worker receives the GPU id, which is 0 when none is set, then the
                        // tile size, the thread count and the input and output folders, after the
                        // provider prefix added by RunGpuWorkerAsync.
                        await RunGpuWorkerAsync(backend, [
                            "run",
                            gpuId.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
                            tileSize.ToString(CultureInfo.InvariantCulture),
                            activeThreads.ToString(CultureInfo.InvariantCulture),
                            Path.Combine(workFolder, "input"),
                            outputFolder
                        ], drain, stallTimeout.Token, OnErrorLine);
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // A cancellation the caller did not request can only come from the stall
                    // timer.
                    throw new TimeoutException("超分引擎连续 2 分钟没有报告进度。");
                }

                // Every frame must have non-empty output. A short result is treated like an engine
                // failure, so it is retried with smaller settings.
                if (frames.Any(frame => !File.Exists(Path.Combine(outputFolder, frame)) || new FileInfo(Path.Combine(outputFolder, frame)).Length == 0L))
                {
                    throw new FfmpegException(0, "超分引擎未返回完整的视频帧。");
                }

                return (tileIndex, threads);
            }
            catch (Exception ex) when (ex is FfmpegException or TimeoutException)
            {
                failures.Add(settings + Environment.NewLine + ex.Message);
                // Partial outputs are cleared so the retry starts from an empty output folder.
                foreach (string file in Directory.EnumerateFiles(outputFolder, "*.png"))
                {
                    File.Delete(file);
                }

                // These messages mean the engine or device cannot start at all, so smaller
                // settings would not help.
                if (ex.Message.Contains("当前环境无法启动", StringComparison.Ordinal)
                    || ex.Message.Contains("invalid gpu device", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                if (activeThreads > 1)
                {
                    // Eight threads fall to 4, 2 and 1; three threads fall to 2 and 1. Only a
                    // failure at one thread moves to the next tile size.
                    threads = activeThreads >= 4 ? activeThreads / 2 : activeThreads - 1;
                }
                else
                {
                    tileIndex++;
                }
            }
        }

        throw new InvalidOperationException("GPU 超分重试后仍失败。请释放显存后重试，或选择「普通增强」。" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine + Environment.NewLine, failures));
    }

    /// <summary>
    /// LicenseTier.Pro uses the DirectML provider folder and name; every other backend uses CUDA.
    /// The worker's first three arguments are the provider name, its folder and the ONNX model
    /// path, followed by the command.
    /// </summary>
    private Task<TResult> RunGpuWorkerAsync<TResult>(LicenseTier backend, string[] arguments, Func<Stream, Task<TResult>> readOutput, CancellationToken cancellationToken, Action<string>? onErrorLine = null)
    {
        string runtimeFolder = Path.Combine(appDirectory, "ort");
        string worker = Path.Combine(runtimeFolder, "worker", "VideoTools.GpuWorker.exe");
        string providerFolder = Path.Combine(runtimeFolder, backend == LicenseTier.Pro ? "directml" : "cuda");
        string model = Path.Combine(runtimeFolder, "model", "realesrgan-x4plus.onnx");
        if (!File.Exists(worker) || !File.Exists(Path.Combine(providerFolder, "onnxruntime.dll")) || !File.Exists(model))
        {
            throw new InvalidOperationException($"{backend.ToBackendName()} 超分组件不完整，请使用完整发行版。");
        }

        List<string> workerArguments = [backend == LicenseTier.Pro ? "directml" : "cuda", providerFolder, model];
        workerArguments.AddRange(arguments);
        return RunProcessAsync(worker, workerArguments, readOutput, cancellationToken, null, providerFolder, onErrorLine);
    }

    /// <summary>
    /// Streams the cropped region as grayscale at fps frames per second and runs OCR only when a
    /// frame differs from the one before. Every frame's time and result go to SrtWriter, which
    /// builds the cues.
    /// </summary>
    private async Task<IReadOnlyList<SubtitleCue>> RecognizeSubtitlesAsync(VideoSource source, RegionRect region, string language, int fps, Action<double?> progress, CancellationToken cancellationToken)
    {
        if (fps < 1 || fps > 12)
        {
            throw new ArgumentOutOfRangeException(nameof(fps));
        }

        // A region under 20 percent of the video height counts as small text. It is never enlarged
        // here, because RecognizeFrame can upscale it later.
        bool smallText = region.Height < source.Height * 0.2;
        // Limits the width to 1536 and the height to 120 for small text or 200 otherwise. A
        // 1600x150 region in a 1080-line video gives min(1, 0.96, 0.8) = 0.8, so 1280x120. A
        // 800x300 region gives min(3, 1.92, 0.667), so 533x200.
        double scale = Math.Min(smallText ? 1d : 3d, Math.Min(1536d / region.Width, (smallText ? 120d : 200d) / region.Height));
        int width = Math.Max(8, (int)Math.Round(region.Width * scale));
        int height = Math.Max(8, (int)Math.Round(region.Height * scale));
        byte[] frame = new byte[width * height];
        using TesseractEngine engine = new(Path.Combine(appDirectory, "tessdata"), language, EngineMode.LstmOnly);
        using Pix pix = Pix.Create(width, height, 8);
        PixData data = pix.GetData();
        // A reusable buffer sized to the Pix row padding, which LoadPixels fills for every
        // recognition.
        int[] words = new int[data.WordsPerLine * height];
        // Each frame lasts 1/fps seconds.
        SrtWriter writer = new(1d / fps);
        // exact=1 keeps the crop at the requested offset instead of rounding it to the chroma
        // grid.
        string filter = $"fps=fps={fps}:start_time=0,crop=w={region.Width}:h={region.Height}:x={region.X}:y={region.Y}:exact=1,scale={width}:{height}:flags=lanczos:out_range=full,format=gray";
        await RunProcessAsync(FfmpegPath, [
            "-hide_banner",
            "-loglevel",
            "error",
            "-nostdin",
            "-protocol_whitelist",
            ProtocolWhitelist,
            "-i",
            source.Path,
            "-map",
            $"0:{source.VideoStreamIndex}",
            "-vf",
            filter,
            "-c:v",
            "rawvideo",
            "-threads:v",
            "1",
            "-f",
            "rawvideo",
            "pipe:1"
        ], async stream =>
        {
            byte[] previous = new byte[width * height];
            OcrResult current = OcrResult.Empty;
            int frameIndex = 0;
            Stopwatch reportTimer = Stopwatch.StartNew();
            while (await ReadFrameAsync(stream, frame, cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The first frame is always recognised. An identical later frame reuses the last
                // result without running OCR.
                if (frameIndex == 0 || !frame.AsSpan().SequenceEqual(previous))
                {
                    frame.CopyTo(previous, 0);
                    current = RecognizeFrame(engine, pix, data, words, frame, smallText, cancellationToken);
                }

                // Time comes from the frame index: frame 25 at 5 fps is 5.0 s.
                double seconds = (double)frameIndex++ / fps;
                writer.Add(seconds, current);
                if (reportTimer.ElapsedMilliseconds >= 250)
                {
                    // Progress is capped at 0.99 and sent at most every 250 ms.
                    progress(source.Duration > 0d ? Math.Clamp(seconds / source.Duration, 0d, 0.99) : null);
                    reportTimer.Restart();
                }
            }

            return true;
        }, cancellationToken, null, null, null);
        // Passing the duration lets the writer close the last cue.
        return writer.Finish(source.Duration);
    }

    /// <summary>
    /// Skips frames with too little contrast and guesses the text polarity from the mean
    /// brightness. It may retry at a larger scale and with inverted polarity, keeping whichever
    /// result has higher confidence. Results below 0.4 confidence come back empty.
    /// </summary>
    private static OcrResult RecognizeFrame(TesseractEngine engine, Pix pix, PixData data, int[] words, byte[] pixels, bool allowUpscale,
        CancellationToken cancellationToken)
    {
        byte darkest = byte.MaxValue;
        byte brightest = byte.MinValue;
        long total = 0L;
        foreach (byte value in pixels)
        {
            darkest = Math.Min(darkest, value);
            brightest = Math.Max(brightest, value);
            total += value;
        }

        // A brightness range under 24 levels is treated as a frame without text.
        if (brightest - darkest < 24)
        {
            return OcrResult.Empty;
        }

        // A mean below the middle of the range means a dark background, which is inverted so text
        // becomes dark on light. With darkest 10 and brightest 240, the middle is 125, and a mean
        // of 60 selects inversion.
        bool darkBackground = total / pixels.Length < (darkest + brightest) / 2;
        (string text, float confidence) = Recognize(darkBackground, 1f);
        // Only small-text regions under 90 pixels tall with confidence below 0.84 get a scaled
        // retry. A 1280x60 region gives min(3, 1.2, 1.58) = 1.2, which passes the 1.15 threshold.
        if (allowUpscale && confidence < 0.84 && pix.Height < 90)
        {
            cancellationToken.ThrowIfCancellationRequested();
            float scale = Math.Min(3f, Math.Min(1536f / pix.Width, 95f / pix.Height));
            if (scale > 1.15f)
            {
                (string scaledText, float scaledConfidence) = Recognize(darkBackground, scale);
                if (scaledConfidence > confidence)
                {
                    (text, confidence) = (scaledText, scaledConfidence);
                }
            }
        }

        // Below 0.55 confidence the opposite polarity is tried, in case the brightness guess was
        // wrong.
        if (confidence < 0.55)
        {
            cancellationToken.ThrowIfCancellationRequested();
            (string invertedText, float invertedConfidence) = Recognize(!darkBackground, 1f);
            if (invertedConfidence > confidence)
            {
                (text, confidence) = (invertedText, invertedConfidence);
            }
        }

        return confidence >= 0.4 ? new OcrResult(CjkSpacing.Replace(text, ""), confidence) : OcrResult.Empty;

        (string Text, float Confidence) Recognize(bool invert, float factor)
        {
            // The shared Pix is reloaded on every call so it holds the requested polarity before
            // any scaling.
            LoadPixels(pix, data, words, pixels, pix.Width, 0, invert);
            using Pix? scaled = factor == 1f ? null : pix.Scale(factor, factor);
            using Page page = engine.Process(scaled ?? pix, PageSegMode.SingleBlock);
            return ((page.GetText() ?? "").Trim(), page.GetMeanConfidence());
        }
    }

    /// <summary>
    /// Packs 8-bit gray pixels into 32-bit words, four per word with the first pixel in the top
    /// byte. Values a, b, c and d in columns 0–3 become a&lt;&lt;24 | b&lt;&lt;16 | c&lt;&lt;8 | d.
    /// stride and offset allow reading a rectangle out of a larger buffer, and XOR with 255
    /// inverts.
    /// </summary>
    internal static void LoadPixels(Pix pix, PixData data, int[] words, byte[] pixels, int stride, int offset, bool invert)
    {
        // Clearing is required because pixels are combined into the words with OR.
        Array.Clear(words);
        int mask = invert ? 255 : 0;
        int width = pix.Width;
        int height = pix.Height;
        int wordsPerLine = data.WordsPerLine;
        for (int row = 0; row < height; row++)
        {
            int rowStart = row * wordsPerLine;
            int pixelStart = offset + row * stride;
            for (int column = 0; column < width; column++)
            {
                words[rowStart + column / 4] |= (pixels[pixelStart + column] ^ mask) << 24 - column % 4 * 8;
            }
        }

        // Copies the whole buffer into the Pix memory, so its length must equal WordsPerLine times
        // Height.
        Marshal.Copy(words, 0, data.Data, words.Length);
    }

    /// <summary>
    /// Returns false only when the stream ends before the first byte of a frame. Once any byte has
    /// arrived, the rest must follow or ReadExactlyAsync throws.
    /// </summary>
    private static async Task<bool> ReadFrameAsync(Stream stream, Memory<byte> frame, CancellationToken cancellationToken)
    {
        int read = await stream.ReadAsync(frame, cancellationToken);
        if (read == 0)
        {
            return false;
        }

        await stream.ReadExactlyAsync(frame.Slice(read), cancellationToken);
        return true;
    }

    /// <summary>
    /// Copies one PNG out of a stream of back-to-back PNGs by walking its chunks up to IEND.
    /// Returns false only at a clean end of the stream before a new image starts.
    /// </summary>
    private static async Task<bool> CopyPngFrameAsync(Stream stream, string path, byte[] buffer, CancellationToken cancellationToken)
    {
        if (!await ReadFrameAsync(stream, buffer.AsMemory(0, 8), cancellationToken))
        {
            return false;
        }

        // The first eight bytes must be the PNG signature.
        if (BinaryPrimitives.ReadUInt64BigEndian(buffer) != 0x89504E470D0A1A0AUL)
        {
            throw new InvalidDataException("无法读取超分输入帧。");
        }

        await using FileStream output = File.Create(path);
        await output.WriteAsync(buffer.AsMemory(0, 8), cancellationToken);
        while (true)
        {
            await stream.ReadExactlyAsync(buffer.AsMemory(0, 8), cancellationToken);
            uint length = BinaryPrimitives.ReadUInt32BigEndian(buffer);
            bool isEnd = buffer.AsSpan(4, 4).SequenceEqual("IEND"u8);
            // The length limit keeps the chunk length plus its four CRC bytes within int range,
            // since 2147483643 + 4 = int.MaxValue. An IEND chunk must be empty.
            if (length > 2147483643u || (isEnd && length != 0))
            {
                throw new InvalidDataException("超分输入帧的 PNG 数据无效。");
            }

            await output.WriteAsync(buffer.AsMemory(0, 8), cancellationToken);
            int count;
            // The chunk data and its CRC are copied through the shared buffer at most 64 KiB at a
            // time.
            for (int remaining = (int)length + 4; remaining > 0; remaining -= count)
            {
                count = Math.Min(remaining, buffer.Length);
                Memory<byte> chunk = buffer.AsMemory(0, count);
                await stream.ReadExactlyAsync(chunk, cancellationToken);
                await output.WriteAsync(chunk, cancellationToken);
            }

            if (isEnd)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Other backends ask the worker to list devices as tab-separated id, memory bytes, flag and
    /// name. For LicenseTier.Off, the Vulkan executable is run on empty folders with an
    /// out-of-range GPU id. It prints its device lines, then fails with "invalid gpu device", which
    /// is expected and swallowed.
    /// </summary>
    public async Task<IReadOnlyList<GpuDevice>> GetGpuDevicesAsync(LicenseTier backend, CancellationToken cancellationToken)
    {
        if (backend != LicenseTier.Off)
        {
            string listing = await RunGpuWorkerAsync(backend, ["list"], stream => new StreamReader(stream, Encoding.UTF8).ReadToEndAsync(cancellationToken), cancellationToken);
            // Lines without four fields or with a non-numeric id or size are dropped. A third
            // field of "1" sets the flag the Vulkan path takes from the catalog, and this path has
            // no queue count.
            return listing
                .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.TrimEnd('\r').Split('\t', 4))
                .Where(parts => parts.Length == 4 && int.TryParse(parts[0], out _) && ulong.TryParse(parts[1], out _))
                .Select(parts => new GpuDevice(int.Parse(parts[0], CultureInfo.InvariantCulture), parts[3], ulong.Parse(parts[1], CultureInfo.InvariantCulture), parts[2] == "1", 0))
                .ToArray();
        }

        List<(int Index, string Name, int QueueCount)> adapters = [];
        string folder = Path.Combine(Path.GetTempPath(), $"VideoTools-adapters-{Guid.NewGuid():N}");
        string inputFolder = Path.Combine(folder, "input");
        string outputFolder = Path.Combine(folder, "output");
        try
        {
            Directory.CreateDirectory(inputFolder);
            Directory.CreateDirectory(outputFolder);
            using CancellationTokenSource probeTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The Vulkan probe gets twelve seconds before it counts as a timeout.
            probeTimeout.CancelAfter(TimeSpan.FromSeconds(12));
            try
            {
                string vulkanExe = Path.Combine(appDirectory, "realesrgan", "realesrgan-ncnn-vulkan.exe");
                await RunProcessAsync(vulkanExe, ["-i", "input", "-o", "output", "-g", int.MaxValue.ToString(CultureInfo.InvariantCulture)], async stream =>
                {
                    await stream.CopyToAsync(Stream.Null, probeTimeout.Token);
                    return true;
                }, probeTimeout.Token, null, folder, line =>
                {
                    Match match = VulkanDeviceLine.Match(line);
                    if (match.Success)
                    {
                        adapters.Add((int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), match.Groups[2].Value.Trim(), int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture)));
                    }
                });
            }
            catch (FfmpegException ex) when (ex.Message.Contains("invalid gpu device", StringComparison.OrdinalIgnoreCase))
            {
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new InvalidOperationException("检查 Vulkan 显卡超时。");
            }
        }
        finally
        {
            // Non-recursive deletes, since the probe folders are expected to stay empty.
            foreach (string path in new[] { inputFolder, outputFolder, folder })
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path);
                }
            }
        }

        // The system adapter catalog is only queried when at least one Vulkan device was found.
        IReadOnlyList<GpuDeviceCatalog.GpuDeviceInfo> known = adapters.Count > 0 ? GpuDeviceCatalog.GetAdapters() : Array.Empty<GpuDeviceCatalog.GpuDeviceInfo>();
        return adapters.Select(adapter =>
        {
            // Devices are matched by name, ignoring case. Only a single match supplies memory
            // data; two identical cards both get 0 bytes and false.
            GpuDeviceCatalog.GpuDeviceInfo[] matches = known.Where(info => string.Equals(info.Name, adapter.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
            GpuDeviceCatalog.GpuDeviceInfo? info = matches.Length == 1 ? matches[0] : null;
            return new GpuDevice(adapter.Index, adapter.Name, info?.DedicatedBytes ?? 0ul, info?.HasEnoughMemory ?? false, adapter.QueueCount);
        }).ToArray();
    }

    /// <summary>
    /// Kills the process and its children. Errors for a process that has already exited or cannot
    /// be killed are ignored.
    /// </summary>
    private static void KillProcess(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(true);
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (Win32Exception)
        {
        }
    }

    /// <summary>
    /// Prefers the bundled ffmpeg folder, then each PATH entry with quotes trimmed, and always
    /// looks for the name with ".exe" appended.
    /// </summary>
    private string ResolveTool(string name)
    {
        string localPath = Path.Combine(appDirectory, "ffmpeg", name + ".exe");
        if (File.Exists(localPath))
        {
            return localPath;
        }

        foreach (string directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate = Path.Combine(directory.Trim('"'), name + ".exe");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new InvalidOperationException("找不到 " + name + "。请检查程序目录中的 tools\\ffmpeg 文件夹。");
    }

    /// <summary>
    /// Adds shared flags: overwrite outputs, read no console input, and write key=value progress to
    /// stdout. Only out_time_us lines are used, turned into a fraction of duration.
    /// </summary>
    private Task RunFfmpegAsync(IReadOnlyList<string> arguments, double duration, Action<double?> progress, CancellationToken cancellationToken, Func<Stream, Task>? writeInput = null)
    {
        List<string> allArguments = ["-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-progress", "pipe:1", "-protocol_whitelist", ProtocolWhitelist];
        allArguments.AddRange(arguments);
        return RunProcessAsync(FfmpegPath, allArguments, async stream =>
        {
            using StreamReader reader = new(stream, Encoding.UTF8);
            while (await reader.ReadLineAsync(cancellationToken) is { } line)
            {
                if (duration > 0d && line.StartsWith("out_time_us=", StringComparison.Ordinal)
                    && long.TryParse(line.AsSpan("out_time_us=".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out long microseconds))
                {
                    // out_time_us=30000000 in a 60 s video gives 0.5. The value is capped at 0.99
                    // so the step never shows done before the process ends.
                    progress(Math.Clamp(microseconds / 1e6 / duration, 0d, 0.99));
                }
            }

            return true;
        }, cancellationToken, writeInput, null, null);
    }

    /// <summary>
    /// Maps the chosen video stream and every audio stream, copying the audio. Without a filter
    /// script the video is copied. Otherwise it is encoded with x264 at CRF 18, in 10-bit 4:2:0 for
    /// HDR sources and 8-bit for the rest.
    /// </summary>
    private static List<string> BuildExportArguments(VideoSource source, bool dropSubtitles, string? filterScript, string outputPath)
    {
        List<string> arguments = ["-i", source.Path, "-map", $"0:{source.VideoStreamIndex}", "-map", "0:a?", "-c:a", "copy"];
        AddSubtitleMapping(arguments, dropSubtitles, 0);
        if (filterScript == null)
        {
            arguments.AddRange([
                "-c:v",
                "copy"
            ]);
        }
        else
        {
            string pixelFormat = source.IsHdr ? "yuv420p10le" : "yuv420p";
            arguments.AddRange([
                "-/filter:v",
                filterScript,
                "-c:v",
                "libx264",
                "-preset",
                "fast",
                "-crf",
                "18",
                "-pix_fmt",
                pixelFormat
            ]);
        }

        arguments.Add(outputPath);
        return arguments;
    }

    /// <summary>
    /// Dropping adds -sn. Otherwise the optional subtitle and attachment streams of the given input
    /// are mapped and copied.
    /// </summary>
    private static void AddSubtitleMapping(List<string> arguments, bool dropSubtitles, int inputIndex)
    {
        if (dropSubtitles)
        {
            arguments.Add("-sn");
            return;
        }

        arguments.AddRange([
            "-map",
            $"{inputIndex}:s?",
            "-map",
            $"{inputIndex}:t?",
            "-c:s",
            "copy",
            "-c:t",
            "copy"
        ]);
    }

    /// <summary>
    /// The shorter side becomes the larger of its size divided by divisor and minimumSize, and -2
    /// keeps the aspect ratio with an even length. At divisor 1 and minimum 1080, a 1280x720 source
    /// becomes 1920x1080, while a minimum of 480 keeps 720. Commas are escaped for the filter
    /// graph.
    /// </summary>
    private static string BuildScaleFilter(int minimumSize, int divisor = 1)
    {
        return $"scale=if(gte(iw\\,ih)\\,-2\\,max(iw/{divisor}\\,{minimumSize})):if(gte(iw\\,ih)\\,max(ih/{divisor}\\,{minimumSize})\\,-2):flags=lanczos:reset_sar=1";
    }

    /// <summary>
    /// Only a region-based removal adds filters. The delogo instance is named "repair" so the
    /// sendcmd ranges can switch it on and off. With RepairWholeVideo it stays enabled throughout
    /// and no ranges are sent.
    /// </summary>
    private static List<string> BuildSubtitleRemovalFilters(VideoSource source, ProcessOptions options, bool removeSubtitles, IReadOnlyList<SubtitleCue> cues)
    {
        List<string> filters = [];
        if (removeSubtitles && options.SubtitleMode == InstallStage.Ready)
        {
            RegionRect region = options.Region.ToPixels(source);
            if (!options.RepairWholeVideo)
            {
                filters.Add($"sendcmd=c='{BuildSendCommands(cues, options.OcrFramesPerSecond)}'");
            }

            int enable = options.RepairWholeVideo ? 1 : 0;
            filters.Add($"delogo@repair=x={region.X}:y={region.Y}:w={region.Width}:h={region.Height}:enable={enable}");
        }

        return filters;
    }

    /// <summary>
    /// Pads each cue by half a frame and merges cues whose padded ranges overlap. At 4 fps, cues
    /// 1.0–2.0 and 2.1–3.0 become one range, 0.875–3.125. The list must hold at least one cue,
    /// which the OCR step guarantees by throwing on an empty result.
    /// </summary>
    private static string BuildSendCommands(IReadOnlyList<SubtitleCue> cues, int fps)
    {
        StringBuilder builder = new();
        double padding = 0.5 / fps;
        double start = Math.Max(0d, cues[0].Start - padding);
        double end = cues[0].End + padding;
        foreach (SubtitleCue cue in cues.Skip(1))
        {
            double cueStart = Math.Max(0d, cue.Start - padding);
            if (cueStart > end)
            {
                AppendRange();
                start = cueStart;
            }

            end = cue.End + padding;
        }

        AppendRange();
        return builder.ToString();

        void AppendRange()
        {
            builder.Append(FormatSeconds(start)).Append('-').Append(FormatSeconds(end)).Append(" [enter] delogo@repair enable 1, [leave] delogo@repair enable 0;");
        }
    }

    /// <summary>
    /// At most three decimals, invariant culture: 2.5 becomes "2.5" and 1/3 becomes "0.333".
    /// </summary>
    private static string FormatSeconds(double seconds)
    {
        return seconds.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Forwards each update synchronously on the calling thread, unlike Progress&lt;T&gt;, which
    /// posts to a captured context.
    /// </summary>
    private sealed class ProgressAdapter(Action<ProgressUpdate> report) : IProgress<ProgressUpdate>
    {
        private readonly Action<ProgressUpdate> report = report;

        public void Report(ProgressUpdate value)
        {
            report(value);
        }
    }

    /// <summary>
    /// The message holds the exit code as eight hex digits plus the trimmed detail. As an
    /// InvalidOperationException subclass it is also caught by handlers for that type, and
    /// UpscaleBatchAsync throws one with code 0 for incomplete output.
    /// </summary>
    private sealed class FfmpegException(int exitCode, string detail)
        : InvalidOperationException($"媒体处理失败（退出代码 0x{exitCode:X8}）。{Environment.NewLine}{detail.Trim()}");
}
