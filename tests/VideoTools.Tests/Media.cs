using Activation;

namespace VideoTools.Tests;

/// <summary>Small videos made with ffmpeg for the engine's tests, and a way to read frames back.</summary>
public sealed class Media : IDisposable
{
    /// <summary>
    /// {0} is the text, and {1} and {2} are the start and end seconds. The 6-pixel box border
    /// widens the text by 12 pixels each way.
    /// </summary>
    private const string Text = "drawtext=text='{0}':fontsize=22:fontcolor=white:box=1:boxcolor=black:boxborderw=6:x=(w-tw)/2:y=h-44:enable='between(t,{1},{2})'";

    public Media()
    {
        // CRF 10 keeps frames close to the drawn colours, so pixel comparisons stay stable.
        Ffmpeg("-f", "lavfi", "-i", "color=c=0x2a3f55:s=640x360:r=10:d=6,drawbox=x=40:y=40:w=220:h=140:c=0xc08040:t=fill,drawbox=x=380:y=70:w=180:h=150:c=0x60a040:t=fill", "-pix_fmt", "yuv420p", "-c:v", "libx264", "-crf", "10", Clean);
        Ffmpeg("-i", Clean, "-f", "lavfi", "-i", "sine=frequency=440:duration=6",
            "-vf", string.Format(Text, "HELLO WORLD", 1, 3) + "," + string.Format(Text, "SECOND LINE", 4, 5.5),
            "-pix_fmt", "yuv420p", "-c:v", "libx264", "-crf", "10", "-c:a", "aac", "-shortest", Burned);
        File.WriteAllText(Path.Combine(Folder, "cues.srt"), "1\n00:00:00,500 --> 00:00:01,500\nFirst cue\n\n2\n00:00:02,000 --> 00:00:02,800\nSecond cue\n\n");
        // All three inputs are mapped so the SRT file becomes its own track, marked default.
        Ffmpeg("-f", "lavfi", "-i", "testsrc=s=160x120:r=10:d=3", "-f", "lavfi", "-i", "sine=frequency=660:duration=3", "-i", Path.Combine(Folder, "cues.srt"),
            "-map", "0", "-map", "1", "-map", "2", "-pix_fmt", "yuv420p", "-c:v", "libx264", "-c:a", "aac", "-c:s", "srt", "-disposition:s:0", "default", Embedded);
        // Plain text under a video extension checks that files are refused by content, not by
        // name.
        File.WriteAllText(NotVideo, "not a video");
    }

    public string Folder { get; } = Directory.CreateTempSubdirectory("videotools-media-").FullName;

    public string Clean => Path.Combine(Folder, "clean.mp4");

    /// <summary>640x360, 6 s at 10 fps, "HELLO WORLD" burned in from 1 to 3 s and "SECOND LINE" from 4 to 5.5 s at the bottom, an AAC track.</summary>
    public string Burned => Path.Combine(Folder, "burned.mp4");

    /// <summary>160x120, 3 s, an AAC track and a default SRT track with two cues.</summary>
    public string Embedded => Path.Combine(Folder, "embedded.mkv");

    public string NotVideo => Path.Combine(Folder, "notes.mp4");

    /// <summary>The burned-in text's box in pixels (x, y, width, height), as drawtext places it.</summary>
    internal static RegionRect TextBox { get; } = new(233, 310, 174, 28);

    internal VideoProcessor Processor { get; } = new(Tools.Folder);

    public string OutputFolder() => Directory.CreateTempSubdirectory("videotools-out-").FullName;

    /// <summary>One frame as 8-bit gray pixels, width x height.</summary>
    public static byte[] GrayFrame(string path, double seconds, int width, int height) =>
        Ffmpeg("-ss", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture), "-i", path, "-frames:v", "1", "-vf", $"scale={width}:{height},format=gray", "-f", "rawvideo", "pipe:1");

    public static string Probe(string path, string entries, string streams = "v:0") =>
        System.Text.Encoding.UTF8.GetString(Run("ffprobe", "-v", "error", "-select_streams", streams, "-show_entries", entries, "-of", "default=nw=1", path)).Trim();

    /// <summary>
    /// -nostdin stops ffmpeg waiting on the console, and -y overwrites files from earlier runs.
    /// </summary>
    public static byte[] Ffmpeg(params string[] arguments) => Run("ffmpeg", ["-v", "error", "-nostdin", "-y", .. arguments]);

    private static byte[] Run(string program, params string[] arguments)
    {
        (int exitCode, byte[] output, string error) = Tools.Run(Path.Combine("ffmpeg", program + ".exe"), arguments);
        return exitCode == 0 ? output : throw new InvalidOperationException(program + " failed: " + error);
    }

    public void Dispose() => Directory.Delete(Folder, true);
}
