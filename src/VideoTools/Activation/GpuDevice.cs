using Vortice;
using Vortice.DXGI;

namespace Activation;

/// <summary>A display adapter as one backend sees it. QueueCount is the Vulkan compute queue count (0 for the ONNX Runtime backends).</summary>
internal sealed record GpuDevice(int Id, string Name, ulong DedicatedBytes, bool HasEnoughMemory, int QueueCount)
{
    /// <summary>
    /// Devices with at least 1 GiB come first, then the most dedicated memory, and an empty list
    /// gives null. Ties keep the input order.
    /// </summary>
    public static GpuDevice? PickDefault(IReadOnlyList<GpuDevice> devices) =>
        devices.OrderByDescending(device => device.HasEnoughMemory).ThenByDescending(device => device.DedicatedBytes).FirstOrDefault();

    public override string ToString() => Name;
}

internal static class GpuDeviceCatalog
{
    internal sealed record GpuDeviceInfo(string Name, ulong DedicatedBytes, bool HasEnoughMemory);

    /// <summary>This system's hardware display adapters, read from DXGI; none where the system has no DXGI.</summary>
    public static IReadOnlyList<GpuDeviceInfo> GetAdapters()
    {
        List<GpuDeviceInfo> result = [];
        try
        {
            using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            HashSet<Luid> luids = [];
            for (uint index = 0; factory.EnumAdapters1(index, out IDXGIAdapter1 adapter).Success; index++)
            {
                using (adapter)
                {
                    AdapterDescription1 description = adapter.Description1;
                    // Software adapters are skipped, and an adapter whose LUID was already seen is
                    // dropped as the same hardware.
                    if ((description.Flags & AdapterFlags.Software) == 0 && luids.Add(description.Luid))
                    {
                        ulong dedicated = (ulong)description.DedicatedVideoMemory;
                        result.Add(new GpuDeviceInfo(description.Description.TrimEnd('\0'), dedicated, dedicated >= 1073741824ul));
                    }
                }
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or System.Runtime.InteropServices.COMException)
        {
        }

        return result;
    }
}

/// <summary>How a video is split and upscaled on one device.</summary>
internal sealed record SegmentPlan(int SegmentSeconds, int ThreadCount, int TileSize)
{
    /// <param name="outputSize">The output's short side in pixels; 0 keeps the model's native 4x.</param>
    /// <param name="threads">The threads asked for; 0 chooses them by the device's memory.</param>
    public static SegmentPlan Create(VideoSource source, int outputSize, GpuDevice? device, int threads, LicenseTier backend)
    {
        // Max(1, …) avoids a division by zero for a zero-sized source.
        int shortSide = Math.Max(1, Math.Min(source.Width, source.Height));
        // Scale never drops below 1, so a target smaller than the source keeps its size. A
        // 1280x720 source with target 2160 gets scale 3: 3840x2160 is not above 4K, so segments
        // are 20 seconds.
        double scale = outputSize > 0 ? Math.Max(1d, (double)outputSize / shortSide) : 4d;
        double outputPixels = source.Width * scale * source.Height * scale;
        int segmentSeconds = outputPixels > 3840d * 2160d ? 10 : outputPixels > 1920d * 1080d ? 20 : 30;
        ulong memory = device?.DedicatedBytes ?? 0ul;
        const ulong gibibyte = 1073741824ul;
        // Unknown memory (0) counts as the 4–8 GiB tier: 8 GiB or more gives 4 threads, that tier
        // 2, anything less 1.
        int threadCount = threads > 0 ? threads : memory >= 8 * gibibyte ? 4 : memory >= 4 * gibibyte || memory == 0 ? 2 : 1;
        // The Off backend (shown as Vulkan) never runs more threads than the device has queues.
        if (backend == LicenseTier.Off && device is { QueueCount: > 0 })
        {
            threadCount = Math.Min(threadCount, device.QueueCount);
        }

        // Memory picks the tile index the same way, with a 2 GiB step added. A 6 GiB DirectML
        // device gets 96, a 1 GiB Vulkan device 32.
        int tileIndex = memory >= 8 * gibibyte ? 0 : memory >= 4 * gibibyte || memory == 0 ? 1 : memory >= 2 * gibibyte ? 2 : 3;
        // 16 matches GpuWorkerLimits.Maximum.
        return new SegmentPlan(segmentSeconds, Math.Clamp(threadCount, 1, 16), TileSizes(backend)[tileIndex]);
    }

    /// <summary>The backend's tile sizes, largest first; the upscaler steps down them when a batch fails.</summary>
    public static int[] TileSizes(LicenseTier backend) => backend == LicenseTier.Off ? [192, 128, 64, 32] : [128, 96, 64, 32];
}

internal static class GpuBackend
{
    /// <summary>The backend's name as BackendComboBox shows it.</summary>
    public static string ToBackendName(this LicenseTier backend) => backend switch
    {
        LicenseTier.Basic => "CUDA",
        LicenseTier.Pro => "DirectML",
        _ => "Vulkan"
    };
}
