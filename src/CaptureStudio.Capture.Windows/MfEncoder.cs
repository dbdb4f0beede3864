/*
 * Writes captured GPU video frames and optional PCM audio into an H.264/AAC MP4 through a Media
 * Foundation sink writer. Create starts Media Foundation, configures the container, optionally
 * binds a DXGI device manager for hardware encoding, declares each compressed output stream with
 * the uncompressed input type that feeds it, and then calls BeginWriting. On any failure it
 * releases what it built, deletes the file and undoes its startup. Callers then feed samples
 * through WriteVideo and WriteAudio, call Finish to finalize the file, and call Dispose to release
 * the writer and manager. A static reference count shared by all instances keeps Media Foundation
 * started while any encoder is alive.
 */
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace CaptureStudio.Capture.Windows;

/// <summary>Raw PCM format fed to the writer; the AAC stream is encoded from it.</summary>
internal sealed record PcmFormat(int SampleRate, int Channels)
{
    /// <summary>
    /// Bytes per interleaved 16-bit frame; for stereo, 2 channels × 2 bytes = 4.
    /// </summary>
    public int BlockAlign => Channels * sizeof(short);

    /// <summary>
    /// For example, 48000 Hz stereo gives 48000 × 4 = 192000 bytes per second.
    /// </summary>
    public int BytesPerSecond => SampleRate * BlockAlign;
}

/// <summary>
/// H.264 / AAC MP4 muxer over the Media Foundation sink writer. Video frames arrive as GPU textures;
/// on the hardware path the writer shares the capture device through a DXGI device manager.
/// </summary>
internal sealed class MfEncoder : IDisposable
{
    // The Media Foundation version constant.
    private const int MF_VERSION = 0x00020070;

    // Media type GUIDs the sink-writer workflow keys on (mfobjects.h).
    private static readonly Guid MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    private static readonly Guid MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    private static readonly Guid MT_ALL_SAMPLES_INDEPENDENT = new("c9173739-5e56-461c-b713-46fb995cb95f");
    private static readonly Guid MT_AUDIO_SAMPLES_PER_SECOND = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    private static readonly Guid MT_AUDIO_NUM_CHANNELS = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    private static readonly Guid MT_AUDIO_BITS_PER_SAMPLE = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    private static readonly Guid MT_AUDIO_AVG_BYTES_PER_SECOND = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
    private static readonly Guid MT_AUDIO_BLOCK_ALIGNMENT = new("322de230-9eeb-43bd-ab7a-ff412251541d");
    private static readonly Guid MT_AAC_PAYLOAD_TYPE = new("bfbabe79-7434-4d1c-94f0-72a3b9e17188");

    private static readonly Guid MediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
    private static readonly Guid MediaType_Audio = new("73647561-0000-0010-8000-00aa00389b71");
    private static readonly Guid VideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");
    private static readonly Guid VideoFormat_RGB32 = new("00000016-0000-0010-8000-00aa00389b71");
    private static readonly Guid AudioFormat_AAC = new("00001610-0000-0010-8000-00aa00389b71");
    private static readonly Guid AudioFormat_PCM = new("00000001-0000-0010-8000-00aa00389b71");

    private static readonly Guid SINK_WRITER_D3D_MANAGER = new("ec822da2-e1e9-4b29-a0d8-563c719f5269");
    private static readonly Guid READWRITE_ENABLE_HARDWARE_TRANSFORMS = new("a634a91c-822b-41b9-a494-4de4643612b0");
    private static readonly Guid TRANSCODE_CONTAINERTYPE = new("150ff23f-4abc-478b-ac4f-e1916fba1cca");
    private static readonly Guid ContainerType_FMPEG4 = new("9ba876f1-419f-4b77-a1e0-35959d9d4004");
    private static readonly Guid ContainerType_MPEG4 = new("dc6cd05d-b9d0-40ef-bd35-fa622c1ab28a");
    private static readonly Guid ID3D11Texture2DIid = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");

    /// <summary>
    /// Guards s_startups so concurrent Create and Dispose calls on different encoders cannot lose a
    /// count.
    /// </summary>
    private static readonly object StartupLock = new();
    private static int s_startups;

    private readonly IMFSinkWriter _writer;
    private readonly IMFDXGIDeviceManager? _manager;
    private readonly int _videoStream;
    /// <summary>
    /// The constructor always overwrites this; -1 marks "no audio track" and is what HasAudio and
    /// WriteAudio test.
    /// </summary>
    private readonly int _audioStream = -1;
    /// <summary>
    /// Makes Finish run Finalize at most once.
    /// </summary>
    private bool _finished;

    private MfEncoder(IMFSinkWriter writer, IMFDXGIDeviceManager? manager, int videoStream, int audioStream)
    {
        _writer = writer;
        _manager = manager;
        _videoStream = videoStream;
        _audioStream = audioStream;
    }

    /// <summary>True when the output carries an AAC audio track.</summary>
    public bool HasAudio => _audioStream >= 0;

    /// <param name="fragmented">
    /// Write the fragmented-MP4 container (<c>fmp4</c>) instead of classic MP4. Classic MP4
    /// only becomes readable after <see cref="Finish"/> writes its trailing moov box.
    /// </param>
    public static MfEncoder Create(string path, int width, int height, int fps, uint bitrate,
        ID3D11Device device, bool hardware, PcmFormat? audio, bool fragmented = true)
    {
        // Called before the try so that every later exit balances it, either through the catch or
        // through the returned encoder's Dispose.
        Startup();
        IMFDXGIDeviceManager? manager = null;
        IMFSinkWriter? writer = null;

        try
        {
            using (var attributes = MediaFactory.MFCreateAttributes(4))
            {
                attributes.Set(TRANSCODE_CONTAINERTYPE, fragmented ? ContainerType_FMPEG4 : ContainerType_MPEG4);
                if (hardware)
                {
                    // Hardware path: the manager is bound to the caller's device so the encoder
                    // can read the textures later passed to WriteVideo, which are expected to
                    // belong to that device.
                    manager = MediaFactory.MFCreateDXGIDeviceManager();
                    manager.ResetDevice(device).CheckError();
                    attributes.Set(SINK_WRITER_D3D_MANAGER, manager);
                    attributes.SetUInt32(READWRITE_ENABLE_HARDWARE_TRANSFORMS, 1);
                }

                // Created only after the attributes are complete, because the writer takes its
                // container type and device manager from them.
                writer = MediaFactory.MFCreateSinkWriterFromURL(path, null, attributes);

                int videoStream;
                using (var output = MediaFactory.MFCreateMediaType())
                {
                    output.Set(MT_MAJOR_TYPE, MediaType_Video);
                    output.Set(MT_SUBTYPE, VideoFormat_H264);
                    output.SetUInt32(MT_AVG_BITRATE, bitrate);
                    output.SetUInt32(MT_INTERLACE_MODE, (uint)VideoInterlaceMode.Progressive);
                    output.SetUInt32(MT_MPEG2_PROFILE, (uint)H264VideoProfile.High);
                    output.SetUInt64(MT_FRAME_SIZE, Pack(width, height));
                    output.SetUInt64(MT_FRAME_RATE, Pack(fps, 1));
                    output.SetUInt64(MT_PIXEL_ASPECT_RATIO, Pack(1, 1));
                    // The returned index is the stream id used by SetInputMediaType and every
                    // later WriteSample.
                    videoStream = writer.AddStream(output);
                }

                // Declares what WriteVideo supplies: uncompressed RGB32 frames at the same size,
                // rate and aspect as the H.264 output, so the writer places an encoder between
                // them.
                using (var input = MediaFactory.MFCreateMediaType())
                {
                    input.Set(MT_MAJOR_TYPE, MediaType_Video);
                    input.Set(MT_SUBTYPE, VideoFormat_RGB32);
                    input.SetUInt32(MT_INTERLACE_MODE, (uint)VideoInterlaceMode.Progressive);
                    // Pack puts width in the high 32 bits and height in the low 32 bits; 1920×1080
                    // becomes 0x00000780_00000438.
                    input.SetUInt64(MT_FRAME_SIZE, Pack(width, height));
                    // Frame rate is stored as the ratio fps/1, for example 30/1.
                    input.SetUInt64(MT_FRAME_RATE, Pack(fps, 1));
                    input.SetUInt64(MT_PIXEL_ASPECT_RATIO, Pack(1, 1));
                    writer.SetInputMediaType(videoStream, input, null);
                }

                var audioStream = -1;
                if (audio is not null)
                {
                    using (var output = MediaFactory.MFCreateMediaType())
                    {
                        output.Set(MT_MAJOR_TYPE, MediaType_Audio);
                        output.Set(MT_SUBTYPE, AudioFormat_AAC);
                        output.SetUInt32(MT_AUDIO_BITS_PER_SAMPLE, 16);
                        output.SetUInt32(MT_AUDIO_SAMPLES_PER_SECOND, (uint)audio.SampleRate);
                        output.SetUInt32(MT_AUDIO_NUM_CHANNELS, (uint)audio.Channels);
                        output.SetUInt32(MT_AUDIO_AVG_BYTES_PER_SECOND, 24000); // ~AAC 192 kbit/s
                        output.SetUInt32(MT_AAC_PAYLOAD_TYPE, 0);               // raw AAC frames
                        audioStream = writer.AddStream(output);
                    }

                    // The PCM input must match the bytes WriteAudio receives; block alignment and
                    // bytes per second come from PcmFormat.
                    using (var input = MediaFactory.MFCreateMediaType())
                    {
                        input.Set(MT_MAJOR_TYPE, MediaType_Audio);
                        input.Set(MT_SUBTYPE, AudioFormat_PCM);
                        input.SetUInt32(MT_AUDIO_BITS_PER_SAMPLE, 16);
                        input.SetUInt32(MT_AUDIO_SAMPLES_PER_SECOND, (uint)audio.SampleRate);
                        input.SetUInt32(MT_AUDIO_NUM_CHANNELS, (uint)audio.Channels);
                        input.SetUInt32(MT_AUDIO_BLOCK_ALIGNMENT, (uint)audio.BlockAlign);
                        input.SetUInt32(MT_AUDIO_AVG_BYTES_PER_SECOND, (uint)audio.BytesPerSecond);
                        input.SetUInt32(MT_ALL_SAMPLES_INDEPENDENT, 1);
                        writer.SetInputMediaType(audioStream, input, null);
                    }
                }

                // Must come after every stream and input type is set; only after it does the
                // writer accept samples.
                writer.BeginWriting();
                return new MfEncoder(writer, manager, videoStream, audioStream);
            }
        }
        catch
        {
            // Cleanup runs for a failure at any step, so each resource may still be null.
            writer?.Dispose();
            manager?.Dispose();
            // Removes any partly written file at path before rethrowing the original exception.
            TryDelete(path);
            Shutdown();
            throw;
        }
    }

    /// <summary>Queue one video frame (a GPU-resident BGRA8 texture) at its presentation time.</summary>
    public unsafe void WriteVideo(ID3D11Texture2D texture, TimeSpan time, TimeSpan duration)
    {
        // Wraps subresource 0 of the texture as a Media Foundation buffer; false means the rows
        // are not bottom-up.
        using var buffer = MediaFactory.MFCreateDXGISurfaceBuffer(
            ID3D11Texture2DIid, texture, 0, false);

        var description = texture.Description;
        // Four bytes per BGRA pixel; 1920×1080 gives 8,294,400 bytes.
        buffer.CurrentLength = (int)description.Width * (int)description.Height * 4;

        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        // TimeSpan ticks are 100-nanosecond units, the same unit Media Foundation uses for sample
        // time and duration, so no conversion is needed.
        sample.SampleTime = time.Ticks;
        sample.SampleDuration = duration.Ticks;
        _writer.WriteSample(_videoStream, sample);
    }

    /// <summary>Queue raw 16-bit interleaved PCM at its presentation time (no-op when audio is off).</summary>
    public unsafe void WriteAudio(ReadOnlySpan<byte> pcm, TimeSpan time, TimeSpan duration)
    {
        // With no audio track or no data, nothing reaches the writer.
        if (_audioStream < 0 || pcm.IsEmpty)
        {
            return;
        }

        using var buffer = MediaFactory.MFCreateMemoryBuffer(pcm.Length);
        // Lock exposes the buffer memory; Unlock sits in finally so the buffer is not left locked
        // if the copy throws.
        buffer.Lock(out var destination, out _, out _);
        try
        {
            pcm.CopyTo(new Span<byte>((void*)destination, pcm.Length));
        }
        finally
        {
            buffer.Unlock();
        }

        // Set after Unlock; this marks how many bytes of the buffer hold data.
        buffer.CurrentLength = pcm.Length;

        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = time.Ticks;
        sample.SampleDuration = duration.Ticks;
        _writer.WriteSample(_audioStream, sample);
    }

    /// <summary>Finalize the MP4.</summary>
    public void Finish()
    {
        if (_finished)
        {
            return;
        }

        // Set before Finalize, so a Finalize that throws is not attempted again by a later call.
        _finished = true;
        _writer.Finalize();
    }

    public void Dispose()
    {
        // Dispose does not finalize the file; call Finish first, since a classic MP4 is unreadable
        // without the trailing moov box.
        _writer.Dispose();
        _manager?.Dispose();
        Shutdown();
    }

    /// <summary>
    /// Casting through uint first stops a negative value from sign-extending into the high 32 bits.
    /// </summary>
    private static ulong Pack(int high, int low) => ((ulong)(uint)high << 32) | (uint)low;

    private static void Startup()
    {
        lock (StartupLock)
        {
            // Post-increment compares the old count, so only the first caller starts Media
            // Foundation.
            if (s_startups++ == 0)
            {
                MediaFactory.MFStartup(useLightVersion: false).CheckError();
            }
        }
    }

    private static void Shutdown()
    {
        lock (StartupLock)
        {
            // Only the release that brings the count back to zero shuts Media Foundation down.
            if (--s_startups == 0)
            {
                MediaFactory.MFShutdown();
            }
        }
    }

    private static void TryDelete(string path)
    {
        // Swallows only I/O and access errors, so cleanup in Create cannot replace the exception
        // being rethrown.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
