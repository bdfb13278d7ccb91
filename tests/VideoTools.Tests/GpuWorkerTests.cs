namespace VideoTools.Tests;

public class GpuWorkerTests
{
    [Fact]
    public void RunRefusesDeviceThatIsNotThere()
    {
        (int exitCode, _, string error) = Tools.Run("ort/worker/VideoTools.GpuWorker.exe", ["cuda", "ort/cuda", "ort/model/realesrgan-x4plus.onnx", "run", "0", "64", "1", "IN", "OUT"]);
        // An unusable device must end with exit code 1 and this text on standard error.
        Assert.Equal(1, exitCode);
        Assert.Contains("所选显卡不可用，或处理设置无效。", error);
    }
}
