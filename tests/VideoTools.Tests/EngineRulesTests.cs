using Activation;

namespace VideoTools.Tests;

/// <summary>The rules that the processing jobs rest on.</summary>
public class EngineRulesTests
{
    private static readonly VideoSource Frame = new("a.mp4", "mov", 0, 640, 360, 10, "25/1", false, [], []);

    [Fact]
    public void RegionsAreClampedInsideTheFrame()
    {
        // Regions stay one pixel inside each edge: x starts at 1 and width ends at 639, and 0.95 ×
        // 360 = 342 leaves 17 rows.
        Assert.Equal(new RegionRect(1, 342, 638, 17), new CropRegion(-0.2, 0.95, 1.5, 0.3).ToPixels(Frame));
        // A region off the frame or of zero size still comes back as 2 × 2 pixels at 640 − 3, 360
        // − 3.
        Assert.Equal(new RegionRect(637, 357, 2, 2), new CropRegion(1.2, 1.2, 0, 0).ToPixels(Frame));
        Assert.Equal(new RegionRect(64, 281, 512, 61), CropRegion.Default.ToPixels(Frame));
    }

    [Fact]
    public void SrtWriterJoinsFramesWithTheSameTextIntoOneCue()
    {
        SrtWriter writer = new(0.5);
        // Empty frames end a cue, so the two runs of "Hello" stay separate cues.
        foreach ((double seconds, string text) in new[] { (0d, ""), (0.5, "Hello"), (1, "Hello"), (1.5, ""), (2, "Hello"), (2.5, "World"), (3, "World") })
        {
            writer.Add(seconds, text.Length == 0 ? OcrResult.Empty : new OcrResult(text, 0.9f));
        }

        // A cue ends where the next different frame starts, and the last one ends at the time
        // passed to Finish.
        IReadOnlyList<SubtitleCue> cues = writer.Finish(3.2);
        Assert.Equal([new SubtitleCue(0.5, 1.5, "Hello"), new SubtitleCue(2, 2.5, "Hello"), new SubtitleCue(2.5, 3.2, "World")], cues);
        // Output uses "\n" only, "\r\n" inside text becomes "\n", and 3661.25 s prints as
        // 01:01:01,250.
        Assert.Equal("1\n00:00:00,500 --> 00:00:01,500\nHello\n\n2\n01:01:01,250 --> 01:01:02,000\nTwo\nlines\n\n",
            SrtWriter.Write([cues[0], new SubtitleCue(3661.25, 3662, "Two\r\nlines")]));
    }

    [Theory]
    [InlineData(640, 0, 0ul, 0, 0, 20, 2, 128)]
    [InlineData(640, 1080, 8589934592ul, 8, 2, 30, 2, 192)]
    [InlineData(1280, 0, 2147483648ul, 20, 0, 10, 16, 64)]
    public void SegmentPlanFollowsOutputSizeMemoryAndQueues(int width, int outputSize, ulong memory, int threads, int queues, int seconds, int expectedThreads, int tile)
    {
        GpuDevice device = new(0, "GPU", memory, memory >= 1073741824ul, queues);
        LicenseTier backend = queues > 0 || memory == 0 ? LicenseTier.Off : LicenseTier.Basic;
        Assert.Equal(new SegmentPlan(seconds, expectedThreads, tile), SegmentPlan.Create(Frame with { Width = width, Height = width * 9 / 16 }, outputSize, device, threads, backend));
    }

    [Fact]
    public void ProbeReadsStreamsAndRefusesFilesWithoutVideo()
    {
        VideoSource source = VideoSource.Parse("a.mkv", """
            {"streams": [{"index": 0, "codec_type": "video", "codec_name": "mjpeg", "disposition": {"attached_pic": 1}},
              {"index": 1, "codec_type": "video", "width": 3840, "height": 2160, "avg_frame_rate": "0/0", "r_frame_rate": "24000/1001", "color_transfer": "smpte2084"},
              {"index": 2, "codec_type": "subtitle", "codec_name": "hdmv_pgs_subtitle", "tags": {"language": "chi"}},
              {"index": 3, "codec_type": "subtitle", "codec_name": "ass", "disposition": {"default": 1}}],
             "format": {"format_name": "matroska,webm", "duration": "12.5"}}
            """);
        // The attached picture is skipped, "0/0" falls back to r_frame_rate, smpte2084 counts as
        // HDR, and only the first format name is kept.
        Assert.Equal((1, "24000/1001", true, 12.5, "matroska"), (source.VideoStreamIndex, source.FrameRate, source.IsHdr, source.Duration, source.Format));
        // Labels number subtitle tracks from 1, add the language when tagged and upper-case the
        // codec.
        Assert.Equal([new TrackInfo(2, false, false, "#1 chi · HDMV_PGS_SUBTITLE"), new TrackInfo(3, true, true, "#2 ASS")], source.SubtitleTracks);
        InvalidDataException error = Assert.Throws<InvalidDataException>(() => VideoSource.Parse("song.mp3", """{"streams": [{"index": 0, "codec_type": "audio"}], "format": {}}"""));
        Assert.Contains("song.mp3", error.Message);
    }

    [Fact]
    public async Task FailingProgramReportsItsExitCodeAndError()
    {
        // A missing input makes the probe exit with code 1, and its error text must reach the
        // message.
        InvalidOperationException error = await Assert.ThrowsAnyAsync<InvalidOperationException>(() => new VideoProcessor(Tools.Folder).ProbeAsync("/nonexistent/video.mp4", default));
        Assert.StartsWith("媒体处理失败（退出代码 0x00000001）。", error.Message);
        Assert.Contains("No such file or directory", error.Message);
    }
}
