using System.Drawing.Imaging;
using Microsoft.ML.OnnxRuntime;

namespace Blocker.Agent;

/// <summary>
/// The picture model: models/adult-score.onnx beside the agent, run by ONNX Runtime. It takes one
/// picture as float RGB in 0..1, laid out [1, 3, H, W] or [1, H, W, 3] as its input says (224
/// where a side is left open). Its first output holds class probabilities and the last one is the
/// adult class; an output of one value is that probability.
/// </summary>
internal sealed class NsfwModel
{
    public const string FileName = "adult-score.onnx";

    /// <summary>How many scores run at once: half the cores, 1 to 4. Each score uses one thread.</summary>
    public static int AtOnce => Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    private readonly InferenceSession _session;
    private readonly string _input, _output;
    private readonly bool _channelsFirst;
    private readonly int _w, _h;

    public static bool Exists(string dir) => File.Exists(Path.Combine(dir, FileName));

    public NsfwModel(string dir)
    {
        // One thread per score: the scores themselves run side by side (AtOnce).
        using var options = new SessionOptions { IntraOpNumThreads = 1, InterOpNumThreads = 1 };
        _session = new InferenceSession(Path.Combine(dir, FileName), options);
        var (name, meta) = _session.InputMetadata.First();
        _input = name;
        _output = _session.OutputMetadata.Keys.First();
        int[] d = meta.Dimensions;
        _channelsFirst = d.Length == 4 && d[1] == 3;
        _h = d.Length == 4 && d[_channelsFirst ? 2 : 1] > 0 ? d[_channelsFirst ? 2 : 1] : 224;
        _w = d.Length == 4 && d[_channelsFirst ? 3 : 2] > 0 ? d[_channelsFirst ? 3 : 2] : 224;
    }

    /// <summary>The model's probability (0..1) that the area of the locked 24-bit BGR bits is
    /// adult. Safe to call from several threads at once.</summary>
    public unsafe float Score(BitmapData data, Rectangle area)
    {
        // The area is scaled to the model's input; each input pixel averages four source pixels
        // at its quarter points, which keeps a large picture from turning to noise.
        int plane = _w * _h;
        var t = new float[3 * plane];
        byte* bits = (byte*)data.Scan0;
        for (int y = 0; y < _h; y++)
        {
            byte* row0 = bits + (long)(area.Y + (int)((y + 0.25) * area.Height / _h)) * data.Stride;
            byte* row1 = bits + (long)(area.Y + (int)((y + 0.75) * area.Height / _h)) * data.Stride;
            for (int x = 0; x < _w; x++)
            {
                int x0 = (area.X + (int)((x + 0.25) * area.Width / _w)) * 3;
                int x1 = (area.X + (int)((x + 0.75) * area.Width / _w)) * 3;
                int i = y * _w + x;
                for (int c = 0; c < 3; c++)
                {
                    // BGR in memory, RGB to the model.
                    int k = 2 - c;
                    float v = (row0[x0 + k] + row0[x1 + k] + row1[x0 + k] + row1[x1 + k]) / (4 * 255f);
                    t[_channelsFirst ? c * plane + i : i * 3 + c] = v;
                }
            }
        }
        long[] shape = _channelsFirst ? [1, 3, _h, _w] : [1, _h, _w, 3];
        using var input = OrtValue.CreateTensorValueFromMemory(t, shape);
        using var run = new RunOptions();
        using var outputs = _session.Run(run, [_input], [input], [_output]);
        var p = outputs[0].GetTensorDataAsSpan<float>();
        return p.Length == 0 ? 0f : Math.Clamp(p[^1], 0f, 1f);
    }
}
