/*
 * Runs a command-line worker that either prints the GPUs for a backend or upscales every PNG in an
 * input folder to four times its size with an ONNX model. Arguments are, in order: backend, native
 * library folder, model path, mode, device id, tile size, worker count, input folder and output
 * folder. Frames are dealt round-robin to parallel workers; DirectML gives each worker its own
 * session, while other backends share one. Progress goes to stderr, and any failure prints its
 * message there and exits with 1.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using StbImageSharp;
using StbImageWriteSharp;
using VideoTools.Processing;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

int Run(string[] args)
{
    Console.OutputEncoding = Encoding.UTF8;
    Console.InputEncoding = Encoding.UTF8;
    try
    {
        var backend = args[0];
        var model = args[2];
        // DirectML.dll is loaded by full path from the same folder before onnxruntime.dll.
        if (backend == "directml") NativeLibrary.Load(Path.Combine(args[1], "DirectML.dll"));
        var runtime = NativeLibrary.Load(Path.Combine(args[1], "onnxruntime.dll"));
        // The resolver maps only the "onnxruntime" import of the ONNX Runtime assembly to the
        // handle loaded above; returning IntPtr.Zero for other names leaves them to normal
        // resolution.
        NativeLibrary.SetDllImportResolver(typeof(InferenceSession).Assembly, (name, _, _) =>
            name == "onnxruntime" ? runtime : IntPtr.Zero);
        var devices = Hardware.List(backend);
        if (args[3] == "list")
        {
            // The runtime check runs only when the driver reported at least one device, and its
            // exception turns the listing into exit code 1.
            if (backend == "cuda" && devices.Count > 0)
                Hardware.CheckCudaRuntime();
            foreach (var device in devices)
                Console.WriteLine($"{device.Id}\t{device.Dedicated}\t{(device.Dedicated >= 1073741824ul ? 1 : 0)}\t{device.Name}");
            return 0;
        }
        int ParseInt(int index) => int.Parse(args[index], CultureInfo.InvariantCulture);
        var selected = ParseInt(4);
        var tile = ParseInt(5);
        var workers = ParseInt(6);
        // The id must match a listed device, the tile size must be 32 to 128, and the worker count
        // must be 1 to GpuWorkerLimits.Maximum.
        if (!devices.Any(device => device.Id == selected) || tile < 32 ||
            tile > 128 || workers is < 1 or > GpuWorkerLimits.Maximum)
            throw new InvalidOperationException("所选显卡不可用，或处理设置无效。");
        var frames = Directory.GetFiles(args[7], "*.png");
        // More workers than frames would leave idle workers, so 8 requested workers over 3 frames
        // become 3.
        workers = Math.Min(workers, frames.Length);
        var sessions = new List<InferenceSession>();
        try
        {
            var sessionCount = backend == "directml" ? workers : Math.Min(1, workers);
            while (sessions.Count < sessionCount)
                sessions.Add(CreateSession());
            Parallel.For(0, workers, new ParallelOptions { MaxDegreeOfParallelism = workers }, worker =>
            {
                var session = sessions[backend == "directml" ? worker : 0];
                // Worker w takes frames w, w+workers, and so on; with 3 workers and 7 frames,
                // worker 0 gets 0, 3 and 6, worker 1 gets 1 and 4, and worker 2 gets 2 and 5.
                for (var index = worker; index < frames.Length; index += workers)
                {
                    var input = frames[index];
                    var name = Path.GetFileName(input);
                    // Percentages per tile are printed only with a single worker, because several
                    // workers writing percentages for different frames could not be told apart.
                    UpscaleImage(session, input, Path.Combine(args[8], name), tile, reportTileProgress: workers == 1);
                    Console.Error.WriteLine(name + " done");
                }
            });
        }
        finally
        {
            // Sessions are disposed here even when a worker throws and Parallel.For rethrows.
            foreach (var session in sessions) session.Dispose();
        }
        return 0;

        InferenceSession CreateSession()
        {
            try
            {
                var options = new SessionOptions { EnableMemoryPattern = false, ExecutionMode = ExecutionMode.ORT_SEQUENTIAL };
                using (options)
                {
                    if (backend == "directml")
                    {
                        // With CPU fallback disabled, a model that DirectML cannot run fully fails
                        // at session creation instead of running partly on the CPU.
                        options.AddSessionConfigEntry("session.disable_cpu_ep_fallback", "1");
                        options.AppendExecutionProvider_DML(selected);
                    }
                    else
                    {
                        options.AppendExecutionProvider_CUDA(selected);
                    }
                    return new InferenceSession(model, options);
                }
            }
            catch (Exception ex)
            {
                // The error is classified by the innermost message: any of the three memory
                // markers gives the out-of-memory text; otherwise a backend-specific setup hint is
                // used. The original message is appended either way.
                var message = ex.GetBaseException().Message;
                var memory = message.Contains("out of memory", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("E_OUTOFMEMORY", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("0x8007000e", StringComparison.OrdinalIgnoreCase);
                throw new InvalidOperationException((memory ? backend + " 显存不足" :
                    backend == "cuda" ? "CUDA 当前环境无法启动。请安装匹配的 NVIDIA 驱动、CUDA 12 和 cuDNN 9" :
                    "DirectML 当前环境无法启动。请更新显卡驱动，或选择 Vulkan") + "。" +
                    Environment.NewLine + message, ex);
            }
        }
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine(ex.Message);
        if (ex.InnerException is not null) Console.Error.WriteLine(ex.GetBaseException().Message);
        return 1;
    }
}

// Decodes the frame as RGB and cuts it into tile-by-tile blocks, each widened by up to 10 source
// pixels of context per side. It runs the model on each block as a planar 1×3×H×W float tensor in
// 0..1, keeps only the 4× region of the unpadded block, and writes the assembled result as a PNG.
static void UpscaleImage(InferenceSession session, string input, string output, int tile, bool reportTileProgress)
{
    using var file = File.OpenRead(input);
    var image = ImageResult.FromStream(file, StbImageSharp.ColorComponents.RedGreenBlue);
    var width = checked(image.Width * 4);
    var height = checked(image.Height * 4);
    var upscaled = new byte[checked(width * height * 3)];
    var inputName = session.InputNames[0];
    // Ceiling division per axis: a 200×100 image with tile 64 gives 4 × 2 = 8 tiles.
    var totalTiles = ((image.Width + tile - 1) / tile) * ((image.Height + tile - 1) / tile);
    var processedTiles = 0;
    for (var tileY = 0; tileY < image.Height; tileY += tile)
    {
        for (var tileX = 0; tileX < image.Width; tileX += tile)
        {
            var tileWidth = Math.Min(tile, image.Width - tileX);
            var tileHeight = Math.Min(tile, image.Height - tileY);
            // Padding is clipped at image edges. For a 200-pixel-wide image with tile 64, the tile
            // at x=64 reads 54..138 (84 pixels), while the last tile at x=192 is 8 wide and reads
            // 182..200.
            var paddedX = Math.Max(0, tileX - 10);
            var paddedY = Math.Max(0, tileY - 10);
            var paddedRight = Math.Min(image.Width, tileX + tileWidth + 10);
            var paddedBottom = Math.Min(image.Height, tileY + tileHeight + 10);
            var paddedWidth = paddedRight - paddedX;
            var paddedHeight = paddedBottom - paddedY;
            var planeSize = paddedWidth * paddedHeight;
            var data = new float[3 * planeSize];
            for (var y = 0; y < paddedHeight; y++)
                for (var x = 0; x < paddedWidth; x++)
                {
                    // The source is interleaved RGB, but the tensor wants one full plane per
                    // channel.
                    var source = ((paddedY + y) * image.Width + paddedX + x) * 3;
                    var index = y * paddedWidth + x;
                    for (var channel = 0; channel < 3; channel++) data[channel * planeSize + index] = image.Data[source + channel] / 255f;
                }
            var tensor = new DenseTensor<float>(new Memory<float>(data), [1, 3, paddedHeight, paddedWidth]);
            using var result = session.Run([NamedOnnxValue.CreateFromTensor(inputName, tensor)]);
            var values = result.First().AsTensor<float>().ToArray();
            var outputWidth = paddedWidth * 4;
            var outputPlaneSize = outputWidth * (paddedHeight * 4);
            // Only the element count is checked, so the output is assumed to be 3 planes of
            // exactly 4× the padded size.
            if (values.Length != 3 * outputPlaneSize)
                throw new InvalidDataException("超分模型输出尺寸异常。");
            for (var y = 0; y < tileHeight * 4; y++)
                for (var x = 0; x < tileWidth * 4; x++)
                {
                    // Skips the 4× scaled left padding; in the x=64 example, (64-54)*4 = 40 output
                    // columns are dropped.
                    var sourceX = (tileX - paddedX) * 4 + x;
                    var sourceY = (tileY - paddedY) * 4 + y;
                    var sourceIndex = sourceY * outputWidth + sourceX;
                    var targetIndex = ((tileY * 4 + y) * width + tileX * 4 + x) * 3;
                    for (var channel = 0; channel < 3; channel++)
                    {
                        // Values are rounded and then clamped, so 1.02 becomes 260 and then 255,
                        // and negatives become 0.
                        var value = (int)MathF.Round(values[channel * outputPlaneSize + sourceIndex] * 255f);
                        upscaled[targetIndex + channel] = (byte)Math.Clamp(value, byte.MinValue, byte.MaxValue);
                    }
                }
            processedTiles++;
            if (reportTileProgress)
                Console.Error.WriteLine((processedTiles * 100.0 / totalTiles).ToString("0.00", CultureInfo.InvariantCulture) + "%");
            else
                Console.Error.WriteLine("working");
        }
    }
    using var destination = File.Create(output);
    new ImageWriter().WritePng(upscaled, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, destination);
}

return Run(args);

namespace VideoTools.Processing
{
    internal static class GpuWorkerLimits
    {
        public const int Maximum = 16;
    }
}
