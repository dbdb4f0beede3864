/*
 * Captures system loopback audio and/or one microphone through WASAPI and mixes them into a single
 * 48 kHz stereo stream that callers pull as little-endian 16-bit PCM. Each capture callback
 * appends raw bytes to that source's buffer and raises its peak. ReadPcm16 pulls each buffer
 * through a stereo adapter, an optional resampler and the shared float mixer, holding the lock
 * that Discard also takes. Meter reads return the loudest level since the previous read, then
 * reset it. The constructor creates the sources, Start begins capture, and Dispose stops and
 * releases them.
 */
using CaptureStudio.Core.Capture;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CaptureStudio.Capture.Windows.Audio;

/// <summary>
/// Real-time mix of system loopback and the selected microphone into one PCM16 48k stereo
/// stream, with level peeks for the UI meters.
/// </summary>
internal sealed class AudioMixer : IAudioMeter, IDisposable
{
    public static readonly PcmFormat OutputFormat = new(48000, 2);

    private sealed class Source
    {
        public Source(IWaveIn capture, BufferedWaveProvider buffer, bool isSystem)
        {
            Capture = capture;
            Buffer = buffer;
            IsSystem = isSystem;
        }

        public IWaveIn Capture { get; }
        public BufferedWaveProvider Buffer { get; }
        public bool IsSystem { get; }
        /// <summary>
        /// Written by the capture thread and read-and-reset by meter readers through Interlocked
        /// calls, so it is a field that can be passed by ref.
        /// </summary>
        public float Peak;

        /// <summary>
        /// Absolute maximum of the chunk. 32-bit formats are read as floats, 4 bytes per sample.
        /// 16-bit samples are divided by 32768, so -32768 maps to 1.0. Any other depth leaves the
        /// peak at 0, so nothing is stored.
        /// </summary>
        public void UpdatePeak(byte[] data, int count, WaveFormat format)
        {
            float peak = 0;
            if (format.Encoding == WaveFormatEncoding.IeeeFloat ||
                (format is WaveFormatExtensible && format.BitsPerSample == 32))
            {
                for (var i = 0; i + 3 < count; i += 4)
                    peak = Math.Max(peak, Math.Abs(BitConverter.ToSingle(data, i)));
            }
            else if (format.BitsPerSample == 16)
            {
                for (var i = 0; i + 1 < count; i += 2)
                    peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(data, i) / 32768f));
            }

            // Compare-and-swap loop that only ever raises the stored peak. If a reader resets the
            // peak to 0 in between, the swap fails, the loop re-reads the value and stores this
            // chunk's peak.
            float current;
            do
            {
                current = Peak;
                if (peak <= current) return;
            }
            while (Interlocked.CompareExchange(ref Peak, peak, current) != current);
        }
    }

    private readonly MixingSampleProvider _mixer;
    private readonly List<Source> _sources = [];
    private readonly object _readLock = new();
    /// <summary>
    /// Room for 4800 frames, which is 100 ms at 48 kHz. It grows on larger requests and is only
    /// touched under _readLock.
    /// </summary>
    private float[] _floatBuffer = new float[4800 * OutputFormat.Channels];

    public event Action<Exception>? Faulted;
    public bool HasSources => _sources.Count > 0;

    public AudioMixer(bool systemAudio, string? microphoneId)
    {
        // ReadFully makes the mixer return the full count and pad missing input with silence.
        _mixer = new MixingSampleProvider(
            WaveFormat.CreateIeeeFloatWaveFormat(OutputFormat.SampleRate, OutputFormat.Channels))
        {
            ReadFully = true,
        };

        if (systemAudio) Add(new WasapiLoopbackCapture(), isSystem: true);

        if (microphoneId is not null)
        {
            using var enumerator = new MMDeviceEnumerator();
            // The default id resolves to the default communications capture endpoint.
            var device = microphoneId == AudioDevice.DefaultId
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
                : enumerator.GetDevice(microphoneId);
            Add(new WasapiCapture(device, true, 50), isSystem: false);
        }
    }

    private void Add(IWaveIn capture, bool isSystem)
    {
        // Holds up to 2 s in the capture's native format. Empty reads are padded with silence, and
        // data that would overflow is dropped instead of throwing.
        var buffer = new BufferedWaveProvider(capture.WaveFormat)
        {
            ReadFully = true,
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromSeconds(2)
        };
        var source = new Source(capture, buffer, isSystem);

        capture.DataAvailable += (_, e) =>
        {
            buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
            source.UpdatePeak(e.Buffer, e.BytesRecorded, capture.WaveFormat);
        };
        // Only stops that carry an exception are reported.
        capture.RecordingStopped += (_, e) =>
        {
            if (e.Exception is not null) Faulted?.Invoke(e.Exception);
        };

        // Bytes become samples, then stereo, then 48 kHz if needed, so every input matches the
        // mixer's format.
        ISampleProvider provider = new Stereo(buffer.ToSampleProvider());
        if (provider.WaveFormat.SampleRate != OutputFormat.SampleRate)
            provider = new WdlResamplingSampleProvider(provider, OutputFormat.SampleRate);

        _mixer.AddMixerInput(provider);
        _sources.Add(source);
    }

    public void Start()
    {
        foreach (var source in _sources) source.Capture.StartRecording();
    }

    /// <summary>Drops buffered audio (used during pauses so old sound doesn't accumulate).</summary>
    public void Discard()
    {
        lock (_readLock)
            foreach (var source in _sources)
                source.Buffer.ClearBuffer();
    }

    /// <summary>Reads exactly <paramref name="frames"/> mixed PCM16 stereo frames,
    /// zero-padding silence so the output clock keeps its real-time pace.</summary>
    public void ReadPcm16(int frames, Span<byte> destination)
    {
        // Two samples per frame and two bytes per sample. For example, 480 frames need 960 samples
        // and 1920 destination bytes.
        var samples = frames * OutputFormat.Channels;
        lock (_readLock)
        {
            if (_floatBuffer.Length < samples) _floatBuffer = new float[samples];
            var read = _mixer.Read(_floatBuffer, 0, samples);
            for (var i = 0; i < samples; i++)
            {
                var sample = i < read ? _floatBuffer[i] : 0f;
                // Scaled by 32767, rounded and clamped. For example, 1.2 gives 39320, which clamps
                // to 32767.
                var value = (short)Math.Clamp((int)MathF.Round(sample * 32767f), short.MinValue, short.MaxValue);
                // Low byte first, which is little-endian.
                destination[i * 2] = (byte)value;
                destination[i * 2 + 1] = (byte)(value >> 8);
            }
        }
    }

    public float ReadSystemPeak() => ReadPeak(isSystem: true);
    public float ReadMicrophonePeak() => ReadPeak(isSystem: false);

    private float ReadPeak(bool isSystem)
    {
        // The constructor adds at most one source of each kind. Exchange returns the peak and
        // zeroes it.
        var source = _sources.FirstOrDefault(s => s.IsSystem == isSystem);
        return source is null ? 0f : Interlocked.Exchange(ref source.Peak, 0f);
    }

    public void Dispose()
    {
        foreach (var source in _sources)
        {
            // A failed stop is ignored so the capture is still disposed.
            try { source.Capture.StopRecording(); } catch { /* ignore */ }
            source.Capture.Dispose();
        }
        _sources.Clear();
    }

    /// <summary>Adapts any capture format (mono/stereo PCM16/float) to stereo float32.</summary>
    private sealed class Stereo(ISampleProvider source) : ISampleProvider
    {
        private readonly ISampleProvider _source = source;
        private readonly int _channels = source.WaveFormat.Channels;
        private float[] _buffer = [];

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 2);

        public int Read(float[] buffer, int offset, int count)
        {
            if (_channels == 2) return _source.Read(buffer, offset, count);

            // Requested stereo samples converted to source samples. For example, count 960 gives
            // 480 frames: 480 samples for mono, 2880 for six channels.
            var needed = count / 2 * _channels;
            if (_buffer.Length < needed) _buffer = new float[needed];
            var framesRead = _source.Read(_buffer, 0, needed) / _channels;
            for (var i = 0; i < framesRead; i++)
            {
                var left = _buffer[i * _channels];
                // Mono is copied to both sides. Wider sources keep only their first two channels.
                var right = _channels == 1 ? left : _buffer[i * _channels + 1];
                buffer[offset + i * 2] = left;
                buffer[offset + i * 2 + 1] = right;
            }
            // Reports output samples, which is two per frame read.
            return framesRead * 2;
        }
    }
}
