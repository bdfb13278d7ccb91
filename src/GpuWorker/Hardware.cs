/*
 * Lists the GPUs a backend can use and checks that the CUDA runtime libraries load. For "cuda" it
 * calls the NVIDIA driver API through P/Invoke into nvcuda, and returns an empty list when that
 * library or an entry point is missing or when init fails. For any other backend it walks DXGI
 * adapters. Each result is a Device whose id is later passed to the execution provider.
 */
using System.Runtime.InteropServices;
using VideoTools.Processing;
using Vortice.DXGI;

internal static class Hardware
{
    public static IReadOnlyList<Device> List(string backend) => backend == "cuda" ? Cuda() : Dxgi();

    internal static void CheckCudaRuntime()
    {
        // Libraries are probed in array order, so the error names only the first one that fails to
        // load.
        foreach (var dependency in new[] { "cudart64_12.dll", "cublasLt64_12.dll", "cublas64_12.dll", "cufft64_11.dll", "cudnn64_9.dll" })
            if (!NativeLibrary.TryLoad(dependency, out _))
                throw new InvalidOperationException("CUDA 当前环境无法启动。请安装 CUDA 12 和 cuDNN 9，并把其 bin 目录加入 PATH。缺少 " + dependency);
    }

    private static IReadOnlyList<Device> Dxgi()
    {
        // 同 LUID 子节点和 WARP 不是用户可选择的显卡。
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        var result = new List<Device>();
        var luids = new HashSet<Vortice.Luid>();
        // EnumAdapters1 fails once the index passes the last adapter, which ends the loop. The
        // stored id is this raw index, so ids can skip numbers where adapters are filtered out.
        for (uint index = 0; factory.EnumAdapters1(index, out var adapter).Success; index++)
            using (adapter)
            {
                var description = adapter.Description1;
                if ((description.Flags & AdapterFlags.Software) == 0 && luids.Add(description.Luid))
                    result.Add(new Device((int)index, description.Description.TrimEnd('\0'), (ulong)description.DedicatedVideoMemory));
            }
        return result;
    }

    [DllImport("nvcuda"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int cuInit(uint flags);
    [DllImport("nvcuda"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int cuDeviceGetCount(out int count);
    [DllImport("nvcuda"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int cuDeviceGet(out int device, int ordinal);
    [DllImport("nvcuda"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int cuDeviceGetName([Out] byte[] name, int length, int device);
    [DllImport("nvcuda"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int cuDeviceTotalMem_v2(out nuint size, int device);

    private static IReadOnlyList<Device> Cuda()
    {
        var result = new List<Device>();
        try
        {
            // The driver API returns 0 on success; any nonzero result here yields an empty list.
            if (cuInit(0) != 0 || cuDeviceGetCount(out var count) != 0) return result;
            for (var index = 0; index < count; index++)
            {
                var name = new byte[256];
                // A device that fails any of the three queries is left out, while the others keep
                // their ordinals as ids.
                if (cuDeviceGet(out var handle, index) == 0 &&
                    cuDeviceGetName(name, name.Length, handle) == 0 &&
                    cuDeviceTotalMem_v2(out var totalMemory, handle) == 0)
                    result.Add(new Device(index, System.Text.Encoding.UTF8.GetString(name).TrimEnd('\0'), (ulong)totalMemory));
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // CUDA 后端明确请求时会在创建 InferenceSession 处报告提供者诊断。
        }

        return result;
    }

    internal sealed record Device(int Id, string Name, ulong Dedicated);
}
