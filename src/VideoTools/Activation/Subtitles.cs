using System.Globalization;
using System.Text;

namespace Activation;

/// <summary>A region as fractions of the frame.</summary>
internal sealed record CropRegion(double X, double Y, double Width, double Height)
{
    public static readonly CropRegion Default = new(0.1, 0.78, 0.8, 0.17);

    /// <summary>The region in pixels, inside the frame with a margin of one pixel, as ffmpeg's crop and delogo take it.</summary>
    public RegionRect ToPixels(VideoSource source)
    {
        // Left/top lie within 1..size-3, and right/bottom at least 2 beyond them and at most
        // size-1, so width and height are never below 2. The default region on 1920x1080 gives
        // left 192, top 842 and size 1536x184.
        int left = Math.Clamp((int)Math.Round(X * source.Width), 1, Math.Max(1, source.Width - 3));
        int top = Math.Clamp((int)Math.Round(Y * source.Height), 1, Math.Max(1, source.Height - 3));
        int right = Math.Clamp((int)Math.Round((X + Width) * source.Width), left + 2, Math.Max(left + 2, source.Width - 1));
        int bottom = Math.Clamp((int)Math.Round((Y + Height) * source.Height), top + 2, Math.Max(top + 2, source.Height - 1));
        return new RegionRect(left, top, right - left, bottom - top);
    }
}

/// <summary>A region in pixels.</summary>
internal sealed record RegionRect(int X, int Y, int Width, int Height);

internal sealed record SubtitleRegion(CropRegion Region, double SampleTime);

internal sealed record SubtitleCue(double Start, double End, string Text);

internal sealed record OcrResult(string Text, float Confidence)
{
    public static OcrResult Empty { get; } = new("", 0f);
}

internal sealed record FrameSample(double Timestamp, byte[] Pixels);

internal sealed class NoSubtitleException() : Exception("未识别到字幕。");

/// <summary>Turns the OCR results of frames sampled at a fixed rate into subtitle cues.</summary>
internal sealed class SrtWriter(double frameSeconds)
{
    private readonly List<SubtitleCue> cues = [];
    private string text = "";
    private double start;
    private double end;

    public void Add(double seconds, OcrResult result)
    {
        // Identical non-empty text extends the cue to one frame past this sample. An empty result
        // closes the cue and leaves a gap.
        if (result.Text == text && text.Length > 0)
        {
            end = seconds + frameSeconds;
            return;
        }

        // MaxValue leaves the closing cue's end as it was.
        Close(double.MaxValue);
        (text, start, end) = (result.Text, seconds, seconds + frameSeconds);
    }

    public IReadOnlyList<SubtitleCue> Finish(double duration)
    {
        // The last cue is clipped to the duration. A duration of zero or less leaves it unclipped.
        Close(duration > 0d ? duration : double.MaxValue);
        // Clearing the text stops a second Finish from adding the last cue again.
        text = "";
        return cues.ToArray();
    }

    public static string Write(IReadOnlyList<SubtitleCue> cues)
    {
        StringBuilder builder = new();
        for (int index = 0; index < cues.Count; index++)
        {
            // SRT layout: 1-based number, "HH:MM:SS,mmm --> HH:MM:SS,mmm", text with LF endings,
            // then a blank line.
            builder.Append(index + 1).Append('\n').Append(Time(cues[index].Start)).Append(" --> ").Append(Time(cues[index].End)).Append('\n')
                .Append(cues[index].Text.ReplaceLineEndings("\n")).Append("\n\n");
        }

        return builder.ToString();
    }

    private void Close(double limit)
    {
        if (text.Length > 0)
        {
            cues.Add(new SubtitleCue(start, Math.Min(end, limit), text));
        }
    }

    private static string Time(double seconds)
    {
        // Rounded to the millisecond. TotalHours keeps past-24-hour times from wrapping: 3725.4567
        // gives 01:02:05,457.
        TimeSpan time = TimeSpan.FromMilliseconds(Math.Round(seconds * 1000d));
        return string.Create(CultureInfo.InvariantCulture, $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00},{time.Milliseconds:000}");
    }
}
