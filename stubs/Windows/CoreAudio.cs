// Stand-in for the microphone (Windows Core Audio through NAudio.Wasapi): the capture devices are the
// .wav files in the folder that STUB_MIC_DIR names, played back in real time.
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Capture }

public enum DeviceState { Active }

public enum Role { Console }

public sealed class MMDeviceEnumerator : IDisposable
{
    /// <summary>The .wav files in STUB_MIC_DIR, sorted by name; none when it is unset.</summary>
    public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
    {
        var dir = Environment.GetEnvironmentVariable("STUB_MIC_DIR");
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return [];
        return Directory.GetFiles(dir, "*.wav").Order(StringComparer.Ordinal).Select(f => new MMDevice(f)).ToList();
    }

    /// <summary>The first device; with none this throws, as Windows does with no microphone.</summary>
    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
        EnumerateAudioEndPoints(dataFlow, DeviceState.Active).FirstOrDefault()
        ?? throw new COMException("Element not found.", unchecked((int)0x80070490));

    public void Dispose() { }
}

public sealed class MMDevice : IDisposable
{
    internal MMDevice(string file) => File = file;

    internal string File { get; }
    public string FriendlyName => Path.GetFileNameWithoutExtension(File);

    public void Dispose() { }
}

public sealed class WasapiCapture : IDisposable
{
    private readonly WaveFileReader _reader;
    private readonly int _milliseconds;
    private Thread? _thread;
    private volatile bool _stopping;

    public WasapiCapture(MMDevice captureDevice, bool useEventSync, int audioBufferMillisecondsLength)
    {
        _reader = new WaveFileReader(captureDevice.File);
        _milliseconds = audioBufferMillisecondsLength;
    }

    public WaveFormat WaveFormat => _reader.WaveFormat;
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        _thread = new Thread(Record) { IsBackground = true };
        _thread.Start();
    }

    private void Record()
    {
        var format = _reader.WaveFormat;
        var buffer = new byte[format.AverageBytesPerSecond * _milliseconds / 1000 / format.BlockAlign * format.BlockAlign];
        Exception? error = null;
        while (!_stopping)
        {
            int n = _reader.Read(buffer, 0, buffer.Length);
            if (n == 0)
            {
                // The end of the file stops the capture the way an unplugged device does.
                error = new IOException("The capture device is gone (end of its file).");
                break;
            }
            DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, n));
            Thread.Sleep(_milliseconds);
        }
        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void StopRecording()
    {
        _stopping = true;
        _thread?.Join();
    }

    public void Dispose()
    {
        StopRecording();
        _reader.Dispose();
    }
}
