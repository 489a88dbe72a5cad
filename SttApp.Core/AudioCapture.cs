/*
 * Records from a WASAPI capture endpoint in the device's own format and turns it into 16 kHz mono
 * 16-bit PCM. Capture callbacks push raw bytes into a BufferedWaveProvider. A dedicated pump
 * thread pulls them through a downmix, resample and float-to-int16 chain and raises DataAvailable
 * with fresh arrays. Start always calls Stop first, so calling it again restarts on the newly
 * chosen device. MonoMixSampleProvider is the downmix stage of that chain.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SttApp.Core;

/// <summary>
/// Mic capture emitting PCM16 mono @ 16 kHz chunks (Deepgram linear16 format).
/// Captures in the device mix format (shared mode) and resamples
/// on a background thread.
/// </summary>
public sealed class AudioCapture : IDisposable
{
    /// <summary>
    /// 16000 samples × 2 bytes × 1 channel = 32000 bytes per second.
    /// </summary>
    public static readonly WaveFormat Format = new(16000, 16, 1);

    /// <summary>Raised on a background thread with PCM16 mono 16 kHz chunks of up to 50 ms.</summary>
    public event Action<byte[]>? DataAvailable;
    /// <summary>Raised on a background thread when the capture stops unexpectedly (e.g. device unplugged).</summary>
    public event Action<Exception?>? Stopped;

    private MMDevice? _device;
    private WasapiCapture? _capture;
    private BufferedWaveProvider? _buffer;
    private IWaveProvider? _pcm16;
    private Thread? _pump;
    /// <summary>
    /// Volatile so the pump thread sees the false written by Stop and leaves its loop.
    /// </summary>
    private volatile bool _running;

    public bool IsRecording => _capture != null;

    public void Start(string? deviceName = null)
    {
        Stop();
        _device = ResolveDevice(deviceName);

        // Event-driven capture with a 50 ms device buffer; its WaveFormat is the device mix format
        // that the chain below converts.
        _capture = new WasapiCapture(_device, useEventSync: true, audioBufferMillisecondsLength: 50);
        // ReadFully false makes Read return only what is buffered, possibly 0, instead of padding
        // with silence. Up to 3 s can queue if the pump falls behind, and incoming samples that do
        // not fit are dropped rather than throwing.
        _buffer = new BufferedWaveProvider(_capture.WaveFormat)
        {
            ReadFully = false,
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromSeconds(3),
        };
        // Runs on the capture thread; the buffer is the only handoff to the pump thread.
        _capture.DataAvailable += (_, e) => _buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
        _capture.RecordingStopped += (_, e) =>
        {
            // Only stops carrying an exception are reported, so the StopRecording call in Stop
            // does not raise Stopped.
            if (e.Exception != null) Stopped?.Invoke(e.Exception);
        };

        // Order matters: downmix at the device rate, resample to 16 kHz, then convert float to
        // int16.
        ISampleProvider s = _buffer.ToSampleProvider();
        s = new MonoMixSampleProvider(s);                 // downmix to mono
        s = new WdlResamplingSampleProvider(s, Format.SampleRate); // high-quality resample
        _pcm16 = new SampleToWaveProvider16(s);           // float -> int16

        _capture.StartRecording();
        _running = true;
        _pump = new Thread(Pump) { IsBackground = true, Name = "SelnotraAudioPump" };
        _pump.Start();
    }

    private void Pump()
    {
        // 1600 bytes = 800 int16 samples = 50 ms at 16 kHz.
        var chunk = new byte[1600];
        while (_running)
        {
            try
            {
                int n = _pcm16!.Read(chunk, 0, chunk.Length);
                if (n > 0)
                {
                    // Copied because chunk is reused on the next read, while handlers may keep the
                    // array.
                    var copy = new byte[n];
                    Buffer.BlockCopy(chunk, 0, copy, 0, n);
                    DataAvailable?.Invoke(copy);
                }
                else
                {
                    // An empty read means the buffer is drained; sleeping avoids a busy spin.
                    Thread.Sleep(10);
                }
            }
            catch
            {
                // Errors in the read chain are swallowed and retried after 10 ms; the loop ends
                // only when _running turns false.
                Thread.Sleep(10);
            }
        }
    }

    public void Stop()
    {
        // Cleared first so the pump exits its loop while the capture is torn down.
        _running = false;
        if (_capture != null)
        {
            try { _capture.StopRecording(); } catch { }
            try { _capture.Dispose(); } catch { }
            _capture = null;
        }
        try { _device?.Dispose(); } catch { }
        _device = null;
        // Waits at most 200 ms; the pump is a background thread, so it cannot keep the process
        // alive.
        try { _pump?.Join(200); } catch { }
        _pump = null;
        _buffer = null;
        _pcm16 = null;
    }

    public static IReadOnlyList<string> Devices()
    {
        using var enumerator = new MMDeviceEnumerator();
        var list = new List<string>();
        foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            list.Add(d.FriendlyName);
            // Only the names are kept, so each device object is disposed at once.
            d.Dispose();
        }
        return list;
    }

    internal static MMDevice ResolveDevice(string? friendlyName)
    {
        using var enumerator = new MMDeviceEnumerator();
        if (!string.IsNullOrEmpty(friendlyName))
        {
            foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                // Exact, case-sensitive match; the matching device is returned undisposed and Stop
                // later disposes it through _device.
                if (d.FriendlyName == friendlyName) return d;
                d.Dispose();
            }
        }
        // An empty name or no match falls back to the default console capture endpoint.
        return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
    }

    public void Dispose() => Stop();
}

/// <summary>Averages all channels into mono.</summary>
internal sealed class MonoMixSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _src;
    private readonly int _channels;
    /// <summary>
    /// Scratch buffer that grows to the largest request and is then reused.
    /// </summary>
    private float[] _tmp = Array.Empty<float>();

    public MonoMixSampleProvider(ISampleProvider src)
    {
        _src = src;
        _channels = src.WaveFormat.Channels;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(src.WaveFormat.SampleRate, 1);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        // Mono input passes straight through with no copy.
        if (_channels == 1) return _src.Read(buffer, offset, count);

        // count is in mono frames, so 480 frames from a stereo source reads 960 interleaved
        // samples.
        int needed = count * _channels;
        if (_tmp.Length < needed) _tmp = new float[needed];
        // Integer division drops any trailing partial frame.
        int read = _src.Read(_tmp, 0, needed) / _channels;
        for (int i = 0; i < read; i++)
        {
            float sum = 0;
            for (int c = 0; c < _channels; c++) sum += _tmp[i * _channels + c];
            // For example, left 0.4 and right 0.2 give 0.3.
            buffer[offset + i] = sum / _channels;
        }
        return read;
    }
}
