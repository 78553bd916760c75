/*
 * Hand-encodes protobuf bytes to build a minimal ONNX model whose only node, Identity, copies a
 * constant initializer W to output0. The model therefore returns the test's own boxes whatever
 * image is fed in. Write lays the boxes out as a [1, rows, N] tensor and wraps it in tensor, node,
 * graph and model messages using the Int, Len and Str field helpers. It then writes the bytes to a
 * uniquely named temp file and returns that path; the file is not deleted here.
 */
using System.Text;

namespace IxlaVio.Tests.Engine;

/// <summary>
/// 테스트용 작은 ONNX 모델을 손으로 쓴 protobuf 로 만든다: 입력 images [1,3,S,S],
/// 출력 output0 = Identity(상수 initializer) — YOLO 출력 [1, rows, N] 을 테스트가 정한다.
/// </summary>
internal static class TinyOnnx
{
    public const int InputSize = 64;

    /// <summary>boxes: 모델 입력 좌표(64px)의 (cx, cy, w, h, 클래스, 신뢰도, 각도 rad).</summary>
    public static string Write(int classCount, bool oriented, params (float cx, float cy, float w, float h, int cls, float conf, float angle)[] boxes)
    {
        // Four box rows, one score row per class, and an angle row when oriented; for example,
        // classCount 2 and oriented gives 7 rows.
        int rows = 4 + classCount + (oriented ? 1 : 0), n = boxes.Length;
        var values = new float[rows * n];
        for (int i = 0; i < n; i++)
        {
            var b = boxes[i];
            // Row-major [rows, n]: row r of box i is at r*n+i, so with n=3 box 1's h sits at
            // 3*3+1=10.
            values[i] = b.cx; values[n + i] = b.cy; values[2 * n + i] = b.w; values[3 * n + i] = b.h;
            // Only the box's own class row gets its confidence; every other class row stays 0.
            values[(4 + b.cls) * n + i] = b.conf;
            if (oriented) values[(rows - 1) * n + i] = b.angle;
        }
        long[] outDims = { 1, rows, n };

        // Tensor fields: each dim as field 1, data_type 1 (float) in field 2, name W in field 8,
        // and the float bytes as raw_data in field 9.
        byte[] tensor = Concat(outDims.Select(d => Int(1, d)).Append(Int(2, 1)).Append(Str(8, "W"))
            .Append(Len(9, values.SelectMany(BitConverter.GetBytes).ToArray())));
        // Node fields: input W, output output0, op_type Identity.
        byte[] node = Concat(Str(1, "W"), Str(2, "output0"), Str(4, "Identity"));
        // Graph fields: node (1), name (2), initializer (5), input (11), output (12); the input is
        // float [1,3,64,64].
        byte[] graph = Concat(Len(1, node), Str(2, "tiny"), Len(5, tensor),
            Len(11, ValueInfo("images", 1, 3, InputSize, InputSize)), Len(12, ValueInfo("output0", outDims)));
        // Model fields: ir_version (1), graph (7), and an opset_import (8) holding version 13 in
        // its field 2.
        byte[] model = Concat(Int(1, 8), Len(7, graph), Len(8, Int(2, 13)));

        // A GUID in the name keeps tests that run at the same time from sharing a file.
        string path = Path.Combine(Path.GetTempPath(), $"tiny-{Guid.NewGuid():N}.onnx");
        File.WriteAllBytes(path, model);
        return path;
    }

    // ValueInfoProto{name, type: TypeProto{tensor_type: {elem_type: FLOAT, shape: {dim: [{dim_value}]}}}}
    private static byte[] ValueInfo(string name, params long[] dims) =>
        Concat(Str(1, name), Len(2, Len(1, Concat(Int(1, 1), Len(2, Concat(dims.Select(d => Len(1, Int(1, d)))))))));

    private static byte[] Varint(ulong v)
    {
        var bytes = new List<byte>();
        // Emits 7 bits per byte, lowest first, with the high bit set while more follow; 300
        // becomes 0xAC 0x02.
        do { bytes.Add((byte)(v & 0x7F | (v > 0x7F ? 0x80u : 0))); v >>= 7; } while (v != 0);
        return bytes.ToArray();
    }

    /// <summary>
    /// The key is field&lt;&lt;3 with wire type 0 for varint values.
    /// </summary>
    private static byte[] Int(int field, long value) => Concat(Varint((ulong)(field << 3)), Varint((ulong)value));
    /// <summary>
    /// Wire type 2 marks a length-delimited field: key, then payload length, then payload.
    /// </summary>
    private static byte[] Len(int field, byte[] payload) => Concat(Varint((ulong)(field << 3 | 2)), Varint((ulong)payload.Length), payload);
    private static byte[] Str(int field, string s) => Len(field, Encoding.UTF8.GetBytes(s));
    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    private static byte[] Concat(IEnumerable<byte[]> parts) => parts.SelectMany(p => p).ToArray();
}
