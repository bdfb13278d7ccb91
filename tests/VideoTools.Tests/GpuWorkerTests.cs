namespace VideoTools.Tests;

public class GpuWorkerTests
{
    private static readonly string[] Cuda = ["cuda", "ort/cuda", "ort/model/realesrgan-x4plus.onnx"];

    [Fact]
    public void ListPrintsNoDeviceWithoutGpu()
    {
        (int exitCode, string output, _) = Tools.Run("ort/worker/VideoTools.GpuWorker.exe", [.. Cuda, "list"]);
        Assert.Equal(0, exitCode);
        Assert.Equal("", output);
    }

    [Fact]
    public void RunRefusesDeviceThatIsNotThere()
    {
        (int exitCode, _, string error) = Tools.Run("ort/worker/VideoTools.GpuWorker.exe", [.. Cuda, "run", "0", "64", "1", "IN", "OUT"]);
        Assert.Equal(1, exitCode);
        Assert.Contains("所选显卡不可用，或处理设置无效。", error);
    }
}
