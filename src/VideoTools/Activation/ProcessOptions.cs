namespace Activation;

/// <summary>What to do with each file of a batch.</summary>
internal sealed class ProcessOptions
{
    /// <summary>Where the result folders go; empty for each source's own folder.</summary>
    public string OutputFolder { get; set; } = "";

    public InstallStage SubtitleMode { get; set; }

    public TrackInfo? SubtitleTrack { get; set; }

    public CropRegion Region { get; set; } = CropRegion.Default;

    public string OcrLanguage { get; set; } = "chi_sim";

    public bool OcrOnly { get; set; }

    /// <summary>Frames read per second when reading burned-in subtitles, 1 to 12.</summary>
    public int OcrFramesPerSecond { get; set; } = 4;

    public bool RepairWholeVideo { get; set; }

    public bool Enhance { get; set; }

    public ResultKind EnhanceMode { get; set; }

    public bool Denoise { get; set; }

    /// <summary>The output's short side in pixels; 0 keeps the size (or the AI upscaler's native 4x).</summary>
    public int OutputSize { get; set; }

    /// <summary>Sharpening: 0 light, 1 medium, 2 strong.</summary>
    public int Sharpening { get; set; } = 1;

    public TrackInfo? AudioTrack { get; set; }

    public UpdateStage AudioFormat { get; set; }

    /// <summary>The chosen GPU; null chooses automatically.</summary>
    public GpuDevice? Gpu { get; set; }

    /// <summary>GPU threads; 0 chooses automatically.</summary>
    public int Threads { get; set; }

    /// <summary>
    /// ToBackendName maps this: Basic is CUDA, Pro is DirectML, anything else Vulkan.
    /// </summary>
    public LicenseTier Backend { get; set; }

    /// <summary>
    /// This is a shallow copy, so reference members such as Gpu and the tracks stay shared with the
    /// original. Replacing a member on the copy leaves the original unchanged.
    /// </summary>
    public ProcessOptions Copy() => (ProcessOptions)MemberwiseClone();
}

internal sealed record ResultFile(string FolderPath, IReadOnlyList<string> Files);

internal sealed record ProcessingResult(PlaybackMode Status, ResultFile? Output, string? Message);

internal sealed record ProgressUpdate(string Title, double? Percent, string? Detail);

internal sealed record ProgressReport(int FileIndex, ProgressUpdate? Update, ProcessingResult? Result);
