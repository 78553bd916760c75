using MosaicCensorSystem;
using MosaicCensorSystem.Detection;
using OpenCvSharp;

namespace IxlaVio.Tests.Engine;

/// <summary>
/// 손으로 쓴 작은 ONNX 모델과 OpenCvSharp 로 만든 128×128 프레임(모델 입력 64px 의 두 배)으로 파이프라인을 검사한다.
/// </summary>
public sealed class MosaicProcessorTests : IDisposable
{
    private static readonly int Face = Array.IndexOf(ModelRegistry.Standard.Classes, "얼굴");
    private static readonly int Breast = Array.IndexOf(ModelRegistry.Standard.Classes, "가슴");
    private static readonly int Classes = ModelRegistry.Standard.Classes.Length;

    // 모델 좌표 (16,16) 크기 16 → 프레임 (16..48, 16..48)
    private static readonly Rect FaceRect = new(16, 16, 32, 32);
    private readonly Mat _frame = new(128, 128, MatType.CV_8UC3);
    private readonly List<MosaicProcessor> _processors = new();

    public MosaicProcessorTests() => Cv2.Randu(_frame, Scalar.All(0), Scalar.All(256));

    public void Dispose()
    {
        _processors.ForEach(p => p.Dispose());
        _frame.Dispose();
    }

    private MosaicProcessor Processor(params (float cx, float cy, float w, float h, int cls, float conf, float angle)[] boxes)
    {
        var p = new MosaicProcessor(TinyOnnx.Write(Classes, false, boxes));
        p.UpdateSetting("Targets", new List<string> { "얼굴" });
        _processors.Add(p);
        return p;
    }

    private static bool Same(Mat a, Mat b, Rect? roi = null)
    {
        using var x = roi == null ? a.Clone() : new Mat(a, roi.Value);
        using var y = roi == null ? b.Clone() : new Mat(b, roi.Value);
        using var diff = new Mat();
        Cv2.Absdiff(x, y, diff);
        return Cv2.CountNonZero(diff.Reshape(1)) == 0;
    }

    private static Mat Outside(Mat image, Mat mask)
    {
        var kept = new Mat(image.Size(), image.Type(), Scalar.All(0));
        using var inverse = new Mat();
        Cv2.BitwiseNot(mask, inverse);
        image.CopyTo(kept, inverse);
        return kept;
    }

    [Fact]
    public void TargetAboveThreshold_IsMosaickedWhereTheModelPutIt_AndTheRestIsUnchanged()
    {
        var p = Processor((16, 16, 16, 16, Face, 0.9f, 0));
        p.UpdateSetting("Strength", 8);

        using var result = p.Process(_frame);

        Assert.Equal(32 * 32, Cv2.CountNonZero(result.Mask));
        Assert.Equal(255, result.Mask.At<byte>(FaceRect.Y, FaceRect.X));
        Assert.Equal(new[] { "얼굴" }, result.Covered.Select(d => d.ClassName));
        // 블록 8px 모자이크: 한 블록 안은 같은 색이고 원본과 다르다
        Assert.Equal(result.Frame.At<Vec3b>(16, 16), result.Frame.At<Vec3b>(23, 23));
        Assert.NotEqual(result.Frame.At<Vec3b>(16, 16), result.Frame.At<Vec3b>(24, 24));
        Assert.False(Same(result.Frame, _frame, FaceRect));
        using var a = Outside(result.Frame, result.Mask);
        using var b = Outside(_frame, result.Mask);
        Assert.True(Same(a, b));
    }

    [Fact]
    public void BelowThresholdOrNotATarget_IsLeftAlone()
    {
        var p = Processor((16, 16, 16, 16, Face, 0.2f, 0), (40, 40, 16, 16, Breast, 0.9f, 0));

        using var result = p.Process(_frame);

        Assert.Equal(0, Cv2.CountNonZero(result.Mask));
        Assert.True(Same(result.Frame, _frame));
        Assert.Equal(new[] { "가슴" }, p.Detect(_frame).Select(d => d.ClassName));
    }

    [Fact]
    public void BlurAndBlackBox_CoverTheBox()
    {
        var p = Processor((16, 16, 16, 16, Face, 0.9f, 0));

        p.UpdateSetting("CensorType", CensorType.BlackBox);
        using (var black = p.Process(_frame))
            Assert.Equal(0, Cv2.CountNonZero(new Mat(black.Frame, FaceRect).Reshape(1)));

        p.UpdateSetting("CensorType", CensorType.Blur);
        using var blurred = p.Process(_frame);
        Cv2.MeanStdDev(new Mat(_frame, FaceRect), out _, out var before);
        Cv2.MeanStdDev(new Mat(blurred.Frame, FaceRect), out _, out var after);
        Assert.True(after.Val0 < before.Val0 / 3);
    }

    [Fact]
    public void ReverseMode_BlacksOutAllButTheReverseTargets()
    {
        var p = Processor((16, 16, 16, 16, Face, 0.9f, 0));
        p.UpdateSetting("ReverseTargets", new List<string> { "얼굴" });
        p.UpdateSetting("Blacked", true);

        using var result = p.Process(_frame);

        Assert.True(Same(result.Frame, _frame, FaceRect));
        Assert.Equal(128 * 128 - 32 * 32, Cv2.CountNonZero(result.Mask));
        Assert.Equal(new Vec3b(0, 0, 0), result.Frame.At<Vec3b>(100, 100));
    }

    [Fact]
    public void SafeZoneTarget_IsNeverCovered()
    {
        // 얼굴 (0..64) 안에 가슴 세이프존 (16..48)
        var p = Processor((16, 16, 32, 32, Face, 0.9f, 0), (16, 16, 16, 16, Breast, 0.9f, 0));
        p.UpdateSetting("CensorType", CensorType.BlackBox);
        p.UpdateSetting("Targets", new List<string> { "얼굴", "가슴" });
        p.UpdateSetting("SafeZoneTargets", new HashSet<string> { "가슴" });

        using var result = p.Process(_frame);

        Assert.True(Same(result.Frame, _frame, FaceRect));
        Assert.Equal(64 * 64 - 32 * 32, Cv2.CountNonZero(result.Mask));
        Assert.Equal(new[] { "얼굴" }, result.Covered.Select(d => d.ClassName));   // 세이프존엔 자막도 없다
    }

    [Fact]
    public void Expansion_GrowsTheBoxPerTarget_ElseByTheGlobalPercent()
    {
        var p = Processor((32, 32, 16, 16, Face, 0.9f, 0));
        p.UpdateSetting("BboxExpand", 50);
        p.UpdateSetting("PerTargetBboxExpand", ("얼굴", 100, 0));

        using var result = p.Process(_frame);

        Assert.Equal((100, 0), p.GetPerTargetBboxExpand("얼굴"));
        Assert.Equal((50, 50), p.GetPerTargetBboxExpand("가슴"));
        Assert.Equal(new Rect(32, 48, 64, 32), Cv2.BoundingRect(result.Mask));
    }

    [Fact]
    public void Sticker_IsDrawnWithItsAlpha()
    {
        // 왼쪽 절반은 불투명 빨강, 오른쪽 절반은 투명
        string sticker = Path.Combine(Path.GetTempPath(), $"sticker-{Guid.NewGuid():N}.png");
        using (var png = new Mat(10, 10, MatType.CV_8UC4, Scalar.All(0)))
        {
            png[new Rect(0, 0, 5, 10)].SetTo(new Scalar(0, 0, 255, 255));
            Cv2.ImWrite(sticker, png);
        }
        var p = Processor((16, 16, 16, 16, Face, 0.9f, 0));
        p.UpdateSetting("CensorType", CensorType.BlackBox);
        p.UpdateSetting("EnableStickers", true);
        p.UpdateSetting("TargetStickers", ("얼굴", (IEnumerable<string>)new[] { sticker }));

        using var result = p.Process(_frame);

        Assert.Equal(new Vec3b(0, 0, 255), result.Frame.At<Vec3b>(30, 20));
        Assert.Equal(new Vec3b(0, 0, 0), result.Frame.At<Vec3b>(30, 44));
    }

    [Fact]
    public void OrientedModel_AfterSwitchModel_CoversTheRotatedBox()
    {
        var p = Processor((16, 16, 16, 16, Face, 0.9f, 0));
        string obb = TinyOnnx.Write(ModelRegistry.Oriented.Classes.Length, true, (32, 32, 16, 16, 0, 0.9f, (float)(Math.PI / 4)));

        Assert.False(p.SwitchModel("missing.onnx", true));
        Assert.False(p.isObbMode);
        Assert.True(p.SwitchModel(obb, true));
        Assert.True(p.isObbMode);
        p.UpdateSetting("Targets", new List<string> { "Face_Female" });

        using var result = p.Process(_frame);

        Assert.Equal(new[] { "Face_Female" }, result.Covered.Select(d => d.ClassName));
        Assert.Equal(255, result.Mask.At<byte>(64, 64));
        Assert.Equal(0, result.Mask.At<byte>(50, 50));   // 회전하지 않았다면 가려졌을 모서리
        Assert.Equal(255, result.Mask.At<byte>(64, 44));  // 마름모의 꼭짓점 쪽
    }

    [Fact]
    public void SwitchModel_LeavesNoTargetsOfThePreviousModel()
    {
        // 교체하면 대상 행이 모두 꺼진 채 다시 그려진다: 정밀 모델에 갔다 돌아와도 예전 대상을 가리지 않는다
        var p = Processor((16, 16, 16, 16, Face, 0.9f, 0));
        p.UpdateSetting("ReverseTargets", new List<string> { "얼굴" });
        Assert.True(p.SwitchModel(TinyOnnx.Write(ModelRegistry.Oriented.Classes.Length, true, (32, 32, 16, 16, 0, 0.9f, 0)), true));
        Assert.True(p.SwitchModel(TinyOnnx.Write(Classes, false, (16, 16, 16, 16, Face, 0.9f, 0)), false));

        using (var result = p.Process(_frame))
            Assert.Empty(result.Covered);
        p.UpdateSetting("Blacked", true);
        using var reversed = p.Process(_frame);
        Assert.Equal(128 * 128, Cv2.CountNonZero(reversed.Mask));
    }

    [Fact]
    public void OrientedModel_KeepsParallelBoxesWhoseUprightBoxesOverlap()
    {
        // 45° 로 나란한 가는 상자 둘: 서로 닿지 않지만 똑바로 세운 외접 사각형끼리는 0.53 겹친다
        var p = Processor();
        p.SwitchModel(TinyOnnx.Write(ModelRegistry.Oriented.Classes.Length, true,
            (30, 34, 32, 2, 0, 0.9f, (float)(Math.PI / 4)), (34, 30, 32, 2, 0, 0.8f, (float)(Math.PI / 4))), true);
        p.UpdateSetting("Targets", new List<string> { "Face_Female" });

        using var result = p.Process(_frame);

        Assert.Equal(2, result.Covered.Count);
        Assert.Equal(255, result.Mask.At<byte>(68, 60));
        Assert.Equal(255, result.Mask.At<byte>(60, 68));
        Assert.Equal(0, result.Mask.At<byte>(64, 64));
    }

    [Fact]
    public void MissingModel_Throws()
    {
        Assert.Throws<FileNotFoundException>(() => new MosaicProcessor(Path.Combine(Path.GetTempPath(), "no-such-model.onnx")));
    }
}
