using MosaicCensorSystem.Helpers;

namespace IxlaVio.Tests.Engine;

public class GpuDetectorTests
{
    [Theory]
    [InlineData("NVIDIA GeForce GTX 1050 Ti, 4096, 6.1, 551.86", true, "Pascal", "")]
    [InlineData("NVIDIA GeForce GTX 960, 4096, 5.2, 551.86", false, "Maxwell", "5.2")]
    [InlineData("NVIDIA GeForce GTX 1060 3GB, 3072, 6.1, 551.86", false, "Pascal", "VRAM 3.0 GB")]
    public void NvidiaSmiLine_IsEligibleOnlyFromSm61AndFourGigabytes(string line, bool eligible, string architecture, string reason)
    {
        var gpu = GpuDetector.ParseNvidiaSmiLine(line);

        Assert.Equal(GpuDetector.GpuVendor.Nvidia, gpu.Vendor);
        Assert.Equal(eligible, gpu.CudaEligible);
        Assert.Equal(architecture, gpu.Architecture);
        Assert.Contains(reason, gpu.IneligibleReason);
        Assert.Equal(eligible, gpu.IneligibleReason == "");
    }
}
