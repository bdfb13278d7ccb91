using System.Collections.Concurrent;
using Activation;

namespace VideoTools.Tests;

/// <summary>Each processing job, run through <see cref="VideoProcessor"/> on the videos that <see cref="Media"/> makes.</summary>
public class ProcessingTests(Media media) : IClassFixture<Media>
{
    private readonly VideoProcessor processor = media.Processor;

    [Fact]
    public async Task ProbeReadsSizeDurationFrameRateAndTracks()
    {
        VideoSource source = await processor.ProbeAsync(media.Embedded, default);
        Assert.Equal((160, 120, "10/1"), (source.Width, source.Height, source.FrameRate));
        Assert.InRange(source.Duration, 2.9, 3.1);
        Assert.False(source.IsHdr);
        Assert.Single(source.AudioTracks);
        TrackInfo subtitles = Assert.Single(source.SubtitleTracks);
        Assert.True(subtitles.IsText && subtitles.IsDefault);
        Assert.Equal(2, subtitles.Index);
    }

    [Fact]
    public async Task PreviewFrameIsPngOfTheFrameSize()
    {
        byte[] png = await processor.ExtractFrameAsync(await processor.ProbeAsync(media.Burned, default), 2, default);
        // A PNG file starts with this fixed 8-byte signature. The IHDR chunk follows it, which
        // puts the big-endian width at offset 16 and the height at offset 20.
        Assert.Equal(0x89504E470D0A1A0AUL, System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(png));
        Assert.Equal((960, 540), (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
    }

    [Fact]
    public async Task FindsTheBurnedInSubtitleRegion()
    {
        VideoSource source = await processor.ProbeAsync(media.Burned, default);
        SubtitleRegion? found = await processor.OcrFramesAsync(source, "eng", default);
        Assert.NotNull(found);
        RegionRect region = found.Region.ToPixels(source), text = Media.TextBox;
        // The found region must fully cover the text box horizontally. Vertically, each edge may
        // fall up to 4 pixels inside the box.
        Assert.True(region.X <= text.X && region.Y <= text.Y + 4 && region.X + region.Width >= text.X + text.Width && region.Y + region.Height >= text.Y + text.Height - 4, region.ToString());
        Assert.InRange(found.SampleTime, 1, 5.5);
    }

    [Fact]
    public async Task ExportsEmbeddedTextTrackToSrt()
    {
        VideoSource source = await processor.ProbeAsync(media.Embedded, default);
        ResultFile result = await Export(source, new ProcessOptions { SubtitleMode = InstallStage.Pending, SubtitleTrack = source.SubtitleTracks[0] });
        Assert.Equal(["字幕.srt", "去字幕.mkv"], result.Files);
        string srt = File.ReadAllText(Path.Combine(result.FolderPath, "字幕.srt"));
        Assert.Contains("00:00:00,500 --> 00:00:01,500\nFirst cue", srt.ReplaceLineEndings("\n"));
        Assert.Contains("Second cue", srt);
    }

    [Fact]
    public async Task ReadsBurnedInSubtitlesToSrt()
    {
        VideoSource source = await processor.ProbeAsync(media.Burned, default);
        // OcrOnly writes only the subtitle file, not the video with subtitles removed.
        ResultFile result = await Export(source, new ProcessOptions { SubtitleMode = InstallStage.Ready, OcrOnly = true, Region = TextRegion, OcrLanguage = "eng", OcrFramesPerSecond = 4 });
        Assert.Equal(["字幕.srt"], result.Files);
        string[] lines = File.ReadAllText(Path.Combine(result.FolderPath, "字幕.srt")).Trim().ReplaceLineEndings("\n").Split('\n');
        // OCR samples 4 frames per second, so cue times land on quarter-second steps.
        Assert.Equal(["1", "00:00:01,000 --> 00:00:03,000", "HELLO WORLD", "", "2", "00:00:04,000 --> 00:00:05,500", "SECOND LINE"], lines);
    }

    [Fact]
    public async Task RemovesBurnedInSubtitlesOnlyInTheRegion()
    {
        VideoSource source = await processor.ProbeAsync(media.Burned, default);
        ResultFile result = await Export(source, new ProcessOptions { SubtitleMode = InstallStage.Ready, Region = TextRegion, OcrLanguage = "eng", OcrFramesPerSecond = 4 });
        Assert.Equal(["字幕.srt", "去字幕.mkv"], result.Files);
        string output = Path.Combine(result.FolderPath, "去字幕.mkv");
        Assert.InRange(double.Parse(Media.Probe(output, "format=duration", "").Split('=')[1], System.Globalization.CultureInfo.InvariantCulture), 5.8, 6.2);
        // Frames are decoded as 640x360 grayscale at one byte per pixel, the layout Difference
        // assumes.
        byte[] clean = Media.GrayFrame(media.Clean, 2, 640, 360), burned = Media.GrayFrame(media.Burned, 2, 640, 360), repaired = Media.GrayFrame(output, 2, 640, 360);
        RegionRect region = TextRegion.ToPixels(source);
        // Inside the region, the repaired frame must be at least three times closer to the clean
        // frame than the burned frame is.
        Assert.True(Difference(repaired, clean, region, inside: true) < Difference(burned, clean, region, inside: true) / 3);
        // Outside the region, the mean gray difference must stay under 2, which leaves room only
        // for re-encoding noise.
        Assert.True(Difference(repaired, clean, region, inside: false) < 2);
        byte[] beforeText = Media.GrayFrame(output, 0.5, 640, 360);
        // At 0.5 s no cue is showing yet, because the first cue starts at 1 s. The region must
        // therefore match the clean video there.
        Assert.True(Difference(beforeText, Media.GrayFrame(media.Clean, 0.5, 640, 360), region, inside: true) < 2, "the region is repaired only while text shows");
    }

    [Fact]
    public async Task EnhancesTo1080p()
    {
        VideoSource source = await processor.ProbeAsync(media.Embedded, default);
        ResultFile result = await Export(source, new ProcessOptions { Enhance = true, OutputSize = 1080, Denoise = true, Sharpening = 2 });
        Assert.Equal(["增强画质.mkv"], result.Files);
        // The 160x120 source is 4:3, so a 1080-line output keeps the aspect ratio at 1440x1080.
        Assert.Equal("width=1440\nheight=1080", Media.Probe(Path.Combine(result.FolderPath, "增强画质.mkv"), "stream=width,height"));
    }

    [Fact]
    public async Task AiUpscalesThroughTheVulkanUpscalerInSegments()
    {
        string video = Path.Combine(media.Folder, "long.mkv");
        // This builds a 35-second 96x64 clip at 2 fps with a sine audio track. It is long enough
        // to be upscaled as two segments, as the progress detail checked below expects.
        Media.Ffmpeg("-f", "lavfi", "-i", "testsrc=s=96x64:r=2:d=35", "-f", "lavfi", "-i", "sine=duration=35", "-pix_fmt", "yuv420p", "-c:v", "libx264", "-c:a", "aac", video);
        VideoSource source = await processor.ProbeAsync(video, default);
        Reports<ProgressUpdate> progress = new();
        ResultFile result = await Export(source, new ProcessOptions { Enhance = true, EnhanceMode = ResultKind.Started, OutputSize = 128, Backend = LicenseTier.Off }, progress);
        string output = Path.Combine(result.FolderPath, "GPU超分.mkv");
        Assert.Equal(["GPU超分.mkv"], result.Files);
        Assert.Contains(progress.Items, update => update.Detail == "正在合成 2 段视频并封装音轨");
        // 96x64 is 3:2, so 128 lines give a width of 192.
        Assert.Equal("width=192\nheight=128", Media.Probe(output, "stream=width,height"));
        // The joined segments must add up to the source length, with nothing dropped or repeated.
        Assert.InRange(double.Parse(Media.Probe(output, "format=duration", "").Split('=')[1], System.Globalization.CultureInfo.InvariantCulture), 34.5, 35.5);
        Assert.Equal("codec_type=audio", Media.Probe(output, "stream=codec_type", "a"));
    }

    [Fact]
    public async Task ListsVulkanDevicesThroughTheUpscalerAndCudaDevicesThroughTheWorker()
    {
        GpuDevice vulkan = Assert.Single(await processor.GetGpuDevicesAsync(LicenseTier.Off, default));
        Assert.Equal((0, "VideoTools stand-in device", 2), (vulkan.Id, vulkan.Name, vulkan.QueueCount));
        // The Basic backend lists devices through the worker, which reports none here.
        Assert.Empty(await processor.GetGpuDevicesAsync(LicenseTier.Basic, default));
    }

    [Fact]
    public async Task ExtractsChosenAudioTrackToFlac()
    {
        VideoSource source = await processor.ProbeAsync(media.Embedded, default);
        ResultFile result = await Export(source, new ProcessOptions { AudioTrack = source.AudioTracks[0], AudioFormat = UpdateStage.Paused });
        Assert.Equal(["音频.flac"], result.Files);
        Assert.Equal("codec_name=flac", Media.Probe(Path.Combine(result.FolderPath, "音频.flac"), "stream=codec_name", "a"));
    }

    [Fact]
    public async Task BatchChoosesTrackOrOcrAndReportsFailures()
    {
        string folder = media.OutputFolder();
        ProcessOptions options = new() { OutputFolder = folder, SubtitleMode = InstallStage.Failed, OcrOnly = true, OcrLanguage = "eng" };
        Reports<ProgressReport> progress = new();
        IReadOnlyList<ProcessingResult> results = await processor.ProcessBatchAsync([media.Embedded, media.NotVideo, media.Burned], options, false, progress, default);
        // Results come back in input order. The file that is not a video fails without stopping
        // the files after it.
        Assert.Equal([PlaybackMode.Default, PlaybackMode.Max, PlaybackMode.Default], results.Select(result => result.Status));
        Assert.Contains("First cue", File.ReadAllText(Path.Combine(results[0].Output!.FolderPath, "字幕.srt")));
        Assert.Contains("HELLO WORLD", File.ReadAllText(Path.Combine(results[2].Output!.FolderPath, "字幕.srt")));
        Assert.False(string.IsNullOrWhiteSpace(results[1].Message));
        // Each file gets exactly one report that carries its result, and these arrive in file
        // order.
        Assert.Equal([0, 1, 2], progress.Items.Where(report => report.Result != null).Select(report => report.FileIndex));
    }

    [Fact]
    public async Task CancelledBatchEndsCancelledAndLeavesNoWorkFolder()
    {
        string folder = media.OutputFolder();
        using CancellationTokenSource cancellation = new();
        // Cancelling on the first report with a positive percent stops the first file partway
        // through its work.
        Reports<ProgressReport> progress = new(report => { if (report.Update?.Percent > 0) cancellation.Cancel(); });
        IReadOnlyList<ProcessingResult> results = await processor.ProcessBatchAsync([media.Burned, media.Embedded],
            new ProcessOptions { OutputFolder = folder, Enhance = true }, false, progress, cancellation.Token);
        // The batch stops at the cancelled file, so the second file never gets a result.
        Assert.Equal(PlaybackMode.Min, Assert.Single(results).Status);
        // The partly written work folder of the cancelled file must be removed.
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
    }

    /// <summary>
    /// These are fractions of a 640x360 frame, spanning x 220 to 420 and y 304 to 344, so ToPixels
    /// can scale them to the source size.
    /// </summary>
    private static CropRegion TextRegion => new(220 / 640d, 304 / 360d, 200 / 640d, 40 / 360d);

    private async Task<ResultFile> Export(VideoSource source, ProcessOptions options, IProgress<ProgressUpdate>? progress = null)
    {
        options.OutputFolder = media.OutputFolder();
        return await processor.ExportAsync(source, options, progress ?? new Reports<ProgressUpdate>(), default);
    }

    /// <summary>
    /// Returns the mean absolute gray difference over pixels inside or outside the region, with
    /// rows 640 bytes wide. If no pixel qualifies, 0/0 gives NaN and every comparison against it is
    /// false.
    /// </summary>
    private static double Difference(byte[] first, byte[] second, RegionRect region, bool inside)
    {
        double total = 0;
        int count = 0;
        for (int index = 0; index < first.Length; index++)
        {
            int x = index % 640, y = index / 640;
            if ((x >= region.X && x < region.X + region.Width && y >= region.Y && y < region.Y + region.Height) == inside)
            {
                total += Math.Abs(first[index] - second[index]);
                count++;
            }
        }

        return total / count;
    }

    /// <summary>
    /// Records each report synchronously on the reporting thread, so Items is complete once the
    /// awaited call returns. The concurrent queue allows reports to arrive from several threads.
    /// </summary>
    private sealed class Reports<T>(Action<T>? onReport = null) : IProgress<T>
    {
        private readonly ConcurrentQueue<T> items = new();

        public IReadOnlyCollection<T> Items => items;

        public void Report(T value)
        {
            items.Enqueue(value);
            onReport?.Invoke(value);
        }
    }
}
