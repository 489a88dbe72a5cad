using NAudio.Wave;
using SttApp.Core;

namespace SttApp.Core.Tests;

[Collection("env")]
public sealed class AudioCaptureTests
{
    private readonly string _mics = Directory.CreateTempSubdirectory().FullName;

    public AudioCaptureTests() => Environment.SetEnvironmentVariable("STUB_MIC_DIR", _mics);

    /// <summary>A 48 kHz stereo float WAV: a tone of the given amplitude on the left, silence on the right.</summary>
    private void WriteMic(string name, double seconds, float amplitude)
    {
        using var writer = new WaveFileWriter(Path.Combine(_mics, name + ".wav"), WaveFormat.CreateIeeeFloatWaveFormat(48000, 2));
        for (int i = 0; i < (int)(48000 * seconds); i++)
        {
            writer.WriteSample(amplitude * (float)Math.Sin(2 * Math.PI * 440 * i / 48000));
            writer.WriteSample(0f);
        }
    }

    /// <summary>Captures until the device's file ends; returns the chunks received.</summary>
    private static List<byte[]> CaptureToEnd(string? deviceName)
    {
        var chunks = new List<byte[]>();
        var stopped = new TaskCompletionSource<Exception?>();
        using var capture = new AudioCapture();
        capture.DataAvailable += chunk => { lock (chunks) chunks.Add(chunk); };
        capture.Stopped += e => stopped.TrySetResult(e);
        capture.Start(deviceName);
        Assert.True(stopped.Task.Wait(TimeSpan.FromSeconds(10)), "Stopped did not fire at the end of the file");
        // The end of the file counts as a failure, so Stopped must carry an exception.
        Assert.NotNull(stopped.Task.Result);
        Thread.Sleep(300); // the pump drains what is still buffered
        capture.Stop();
        lock (chunks) return chunks.ToList();
    }

    [Fact]
    public void CapturesTheNamedDeviceAs16kMonoPcm16()
    {
        WriteMic("a-default", 0.2, 0.1f);
        WriteMic("b-tone", 1, 0.8f);

        var chunks = CaptureToEnd("b-tone");

        Assert.All(chunks, c => Assert.True(c.Length <= 1600));
        // One second at 16000 samples of 2 bytes is 32000 bytes, and the range allows for the
        // edges of the conversion. 1600 bytes is 50 ms at that rate.
        Assert.InRange(chunks.Sum(c => c.Length), 30000, 32400);
        var peak = chunks.SelectMany(c => Enumerable.Range(0, c.Length / 2).Select(i => Math.Abs((int)BitConverter.ToInt16(c, i * 2)))).Max();
        // An amplitude of 0.8 mixed with 0 gives 0.4, about 13107.
        Assert.InRange(peak, 0.36 * 32767, 0.44 * 32767); // the silent channel halves the tone
    }

    [Fact]
    public void ListsDevicesByNameAndFallsBackToTheDefaultForAnUnknownName()
    {
        WriteMic("a-default", 0.5, 0.1f);
        WriteMic("b-tone", 0.2, 0.8f);

        Assert.Equal(["a-default", "b-tone"], AudioCapture.Devices());
        // With an unknown name, capture falls back to the first file, a-default, whose 0.5 s gives
        // about 16000 bytes.
        Assert.InRange(CaptureToEnd("no such mic").Sum(c => c.Length), 15000, 16400);
    }
}
