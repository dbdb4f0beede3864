using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using CaptureStudio.Capture.Windows.Audio;
using CaptureStudio.Capture.Windows.Interop;
using CaptureStudio.Core.Capture;
using Microsoft.Extensions.Logging;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using IDXGIDevice = Vortice.DXGI.IDXGIDevice;

namespace CaptureStudio.Capture.Windows;

/// <summary>
/// Windows.Graphics.Capture → Media Foundation sink-writer recording session.
///
/// Each arriving frame is copied into a "latest" texture and enqueued at the pace the timing
/// controller accepts; when overlays are drawn, a heartbeat also enqueues that texture at every
/// output tick. Video is written on its own thread so a slow encoder never stalls frame capture,
/// and audio is pulled from <see cref="AudioMixer"/> on the same timebase.
/// </summary>
internal sealed class WgcRecordingSession : IRecordingSession, IAsyncDisposable
{
	/// <summary>The pixel format of captured surfaces.</summary>
	private const DirectXPixelFormat CapturePixelFormat = DirectXPixelFormat.B8G8R8A8UIntNormalized;
	private const int MaxQueuedFrames = 6;
	private const int MaxCompositeWidth = 3840;  // 4K UHD
	private const int MaxCompositeHeight = 2160;

	/// <summary>
	/// Set once a hardware H.264 encoder has failed to start. Later recordings then use the
	/// software encoder from the start.
	/// </summary>
	private static volatile bool s_hardwareUnavailable;

	private readonly RecordingOptions _options;
	private readonly ILogger _logger;
	private readonly FrameTimingController _timing;
	private readonly object _frameLock = new();
	private readonly object _audioLock = new();
	private readonly BlockingCollection<(ID3D11Texture2D Texture, TimeSpan Time)> _video = new(MaxQueuedFrames);
	// Unbounded: audio is consumed non-blockingly (TryTake) only by the writer thread. With a
	// bounded queue a stalled writer would block the pump's Add too, and the audio capture would
	// stop being drained. Unbounded lets the pump always drain WASAPI regardless of a writer hiccup.
	private readonly BlockingCollection<(byte[] Data, TimeSpan Time, TimeSpan Duration)> _audioQueue = new();
	private readonly Stopwatch _elapsed = new();
	private readonly List<CaptureSource> _sources = [];

	private ID3D11Device? _device;
	private ID3D11DeviceContext? _context;
	private ID3D11Multithread? _multithread;
	private IDirect3DDevice? _winrtDevice;
	private ID3D11Texture2D? _latest;
	private ID3D11RenderTargetView? _latestView;
	private Texture2DDescription _frameDescription;
	private bool _composite;
	private (int X, int Y) _compositeOrigin;
	private double _pointerScale = 1;
	private FrameOverlayRenderer? _overlay;
	private WebcamSource? _webcam;
	private AudioMixer? _audio;
	private long _audioFrames;
	private MfEncoder? _encoder;
	private Task? _writerTask;
	private Timer? _heartbeat;
	private Timer? _audioPump;
	private DateTimeOffset _startedAt;
	private long _framesEncoded;
	private long _framesDropped;
	private bool _hasLatestFrame;
	private bool _live;
	private volatile bool _stopping;
	private int _faulted;

	public WgcRecordingSession(RecordingOptions options, ILogger logger)
	{
		_options = options;
		_logger = logger;
		_timing = new FrameTimingController(options.FrameRate);
	}

	/// <summary>The live webcam feed, or null when this recording has no webcam.</summary>
	public ILiveCameraFeed? Camera => _webcam;

	/// <inheritdoc />
	public RecordingSessionState State { get; private set; }

	/// <inheritdoc />
	public TimeSpan Elapsed => _elapsed.Elapsed;

	/// <inheritdoc />
	public bool CanPause => true;

	/// <inheritdoc />
	public (int Width, int Height) FrameSize { get; private set; }

	/// <summary>True when the encoder accepted a hardware D3D device manager.</summary>
	public bool HardwareAccelerated { get; private set; }

	/// <inheritdoc />
	public event EventHandler<Exception>? Faulted;

	public async Task StartAsync(CancellationToken ct)
	{
		_device = GraphicsInterop.CreateD3DDevice();
		_context = _device.ImmediateContext;
		_multithread = _context!.QueryInterface<ID3D11Multithread>();
		_winrtDevice = GraphicsInterop.CreateWinRTDevice(_device);

		var (width, height) = CreateSources();
		FrameSize = (width, height);

		_frameDescription = new Texture2DDescription
		{
			Width = (uint)width,
			Height = (uint)height,
			MipLevels = 1,
			ArraySize = 1,
			Format = Format.B8G8R8A8_UNorm,
			SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
			Usage = ResourceUsage.Default,
			BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
		};
		_latest = _device.CreateTexture2D(_frameDescription);
		_latestView = _device.CreateRenderTargetView(_latest);
		_context.ClearRenderTargetView(_latestView, new Color4(0, 0, 0, 1));

		ct.ThrowIfCancellationRequested();

		await CreateOverlaysAsync(ct);

		if (_options.HasAudio)
		{
			_audio = new AudioMixer(_options.RecordSystemAudio, _options.MicrophoneId);
			_audio.Faulted += ex => RaiseFaulted(new InvalidOperationException(
				"An audio device stopped working: " + ex.Message, ex));
			_audio.Start();
		}

		foreach (var source in _sources)
		{
			source.Session.IsCursorCaptureEnabled = _options.CaptureCursor && _overlay?.DrawsCursor != true;
			await TryDisableBorderAsync(source.Session);
			source.Session.StartCapture();
		}

		var bitrate = RegionMath.SuggestBitrate(width, height, _options.FrameRate, _options.Quality);
		// MF encoder creation synchronously starts the GPU's H.264 encoder. Keep that blocking
		// work off the calling thread.
		await Task.Run(() => CreateEncoder(width, height, bitrate), ct);

		_writerTask = Task.Factory.StartNew(WriterLoop, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

		lock (_frameLock)
		{
			_startedAt = DateTimeOffset.UtcNow;
			_live = true;
			_audio?.Discard();
			_elapsed.Start();
			State = RecordingSessionState.Recording;
			if (_hasLatestFrame && _timing.TryAccept(Now(), out var first))
				EnqueueLatest(first);
		}

		var outputPeriod = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / _options.FrameRate);
		if (_overlay?.HasOverlays == true)
			_heartbeat = new Timer(_ => Heartbeat(), null, outputPeriod, outputPeriod);
		if (_audio is not null)
			_audioPump = new Timer(_ => PumpAudio(false), null, TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(20));

		_logger.LogInformation(
			"Capture started {Kind} {Width}x{Height} @ {Fps} fps, {Bitrate} bps, cursor={Cursor}, hardware={Hardware}, audio={Audio}, webcam={Webcam}",
			_options.Target.Kind, width, height, _options.FrameRate, bitrate,
			_options.CaptureCursor, HardwareAccelerated, _options.HasAudio, _webcam is not null);
	}

	/// <summary>Creates the hardware encoder, falling back to software if the driver cannot start one.</summary>
	private void CreateEncoder(int width, int height, uint bitrate)
	{
		var audioFormat = _audio is null ? null : AudioMixer.OutputFormat;

		// The software encoder failing ends the session (there is no fallback behind it), and
		// the message says what went wrong instead of an opaque exception.
		foreach (var tryHardware in s_hardwareUnavailable ? [false] : new[] { true, false })
		{
			try
			{
				_encoder = MfEncoder.Create(_options.OutputPath, width, height, _options.FrameRate, bitrate, _device!, tryHardware, audioFormat, true);
				HardwareAccelerated = tryHardware;
				break;
			}
			catch (Exception ex) when (tryHardware)
			{
				s_hardwareUnavailable = true;
				_logger.LogWarning(ex, "Hardware H.264 encoding unavailable; falling back to software encoding");
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					$"The video encoder could not be initialised (0x{ex.HResult:X8}) for {width}×{height} @ {_options.FrameRate} fps.", ex);
			}
		}
	}

	/// <summary>Creates the pointer-effect renderer and webcam source the options ask for.</summary>
	private async Task CreateOverlaysAsync(CancellationToken ct)
	{
		// The renderer is only needed for pointer effects, a custom cursor, a webcam or a
		// multi-display canvas.
		if (!_options.HighlightPointer && !_options.ShowClicks
			&& !(_options.CaptureCursor && _options.Pointer.CustomCursor)
			&& _options.WebcamId is null && !_composite)
			return;

		try
		{
			_overlay = new FrameOverlayRenderer(_device!);
			_overlay.ConfigurePointer(
				_options.HighlightPointer,
				_options.ShowClicks,
				_options.Target.Monitor?.ScaleFactor ?? 1,
				// Without cursor capture the pointer effects use the system cursor style at its
				// normal size.
				_options.CaptureCursor ? _options.Pointer : _options.Pointer with
				{
					CursorScale = 1,
					CursorStyle = CursorStyle.System
				});
		}
		catch (Exception ex)
		{
			// Without a webcam or a multi-display canvas the recording works without the
			// renderer, so drop the pointer effects and keep recording; otherwise the failure
			// ends the start.
			if (_composite || _options.WebcamId is not null)
				throw;

			_logger.LogWarning(ex, "Pointer effects unavailable on this GPU; recording without them");
			_overlay = null;
			return;
		}

		if (_options.WebcamId is not null)
		{
			_webcam = await WebcamSource.StartAsync(_options.WebcamId, ct);
			_overlay.ConfigureWebcam(_webcam, _options.Webcam);
		}
	}

	/// <summary>
	/// Chooses the capture geometry for the selected target and registers a capture source for each
	/// involved display. Returns the encoded frame size.
	/// </summary>
	private (int Width, int Height) CreateSources()
	{
		var target = _options.Target;
		switch (target.Kind)
		{
			case CaptureTargetKind.Monitor:
			{
				var monitor = target.Monitor ?? throw new ArgumentException("Monitor target requires a monitor.");
				var source = AddSource(GraphicsInterop.CreateItemForMonitor(monitor.Handle), (0, 0));
				return RegionMath.EvenSize(source.Item.Size.Width, source.Item.Size.Height);
			}

			case CaptureTargetKind.Region:
			{
				var monitor = target.Monitor ?? throw new ArgumentException("Region target requires a monitor.");
				var requested = target.Region.GetValueOrDefault();
				var clipped = RegionMath.NormaliseForVideo(requested, monitor.Bounds)
					?? throw new ArgumentException(
						"The selected region is too small to record (minimum 64×64 pixels).");
				var source = AddSource(
					GraphicsInterop.CreateItemForMonitor(monitor.Handle),
					(clipped.X - monitor.Bounds.X, clipped.Y - monitor.Bounds.Y));
				return (clipped.Width, clipped.Height);
			}

			case CaptureTargetKind.Window:
			{
				var window = target.Window ?? throw new ArgumentException("Window target requires a window.");
				var source = AddSource(GraphicsInterop.CreateItemForWindow(window.Handle), (0, 0));
				return RegionMath.EvenSize(source.Item.Size.Width, source.Item.Size.Height);
			}

			case CaptureTargetKind.AllDisplays:
			{
				var monitors = target.Monitors;
				if (monitors is null || monitors.Count <= 0)
					throw new ArgumentException("No displays to record.");

				// Map every display into one canvas: each monitor's rectangle becomes a
				// destination inside the composite texture, and the frame arrival calls are
				// serialised under _frameLock so the texture is never read mid-update.
				var originX = monitors.Min(m => m.Bounds.X);
				var originY = monitors.Min(m => m.Bounds.Y);
				var spanWidth = monitors.Max(m => m.Bounds.Right) - originX;
				var spanHeight = monitors.Max(m => m.Bounds.Bottom) - originY;
				var scale = Math.Min(1, Math.Min((double)MaxCompositeWidth / spanWidth, (double)MaxCompositeHeight / spanHeight));
				_composite = true;
				_pointerScale = scale;
				_compositeOrigin = (originX, originY);

				foreach (var monitor in monitors)
				{
					var source = AddSource(GraphicsInterop.CreateItemForMonitor(monitor.Handle), (0, 0));
					source.Destination = new System.Drawing.RectangleF(
						(float)((monitor.Bounds.X - originX) * scale),
						(float)((monitor.Bounds.Y - originY) * scale),
						(float)(monitor.Bounds.Width * scale),
						(float)(monitor.Bounds.Height * scale));
					source.Texture = _device!.CreateTexture2D(new Texture2DDescription
					{
						Width = (uint)source.Item.Size.Width,
						Height = (uint)source.Item.Size.Height,
						MipLevels = 1,
						ArraySize = 1,
						Format = Format.B8G8R8A8_UNorm,
						SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
						Usage = ResourceUsage.Default,
						BindFlags = BindFlags.ShaderResource
					});
				}

				return RegionMath.EvenSize(
					(int)Math.Round(spanWidth * scale),
					(int)Math.Round(spanHeight * scale));
			}

			default:
				throw new ArgumentOutOfRangeException(nameof(target.Kind), target.Kind, null);
		}
	}

	private CaptureSource AddSource(GraphicsCaptureItem item, (int X, int Y) crop)
	{
		var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
			_winrtDevice!, CapturePixelFormat, numberOfBuffers: 2, item.Size);
		var source = new CaptureSource(item, pool, pool.CreateCaptureSession(item), crop) { LastSize = item.Size };
		pool.FrameArrived += (sender, _) => OnFrameArrived(source, sender);
		item.Closed += OnItemClosed;
		_sources.Add(source);
		return source;
	}

	/// <summary>
	/// Asks for borderless capture access and turns off the capture border where the OS supports
	/// it; a failure only leaves the border visible.
	/// </summary>
	private async Task TryDisableBorderAsync(GraphicsCaptureSession session)
	{
		if (!(OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348, 0)
			&& global::Windows.Foundation.Metadata.ApiInformation.IsPropertyPresent(
				"Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired")))
			return;

		try
		{
			var access = await GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless);
			session.IsBorderRequired = false;
			_logger.LogInformation("Capture border disabled (access {Access})", access);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Could not disable the capture border; it will be shown");
		}
	}

	public void Pause()
	{
		lock (_frameLock)
		{
			if (State != RecordingSessionState.Recording)
				return;
			_timing.Pause(Now());
			// Drain queued audio before dropping the elapsed clock — otherwise a resume (which
			// calls _audio?.Discard()) would silently skip everything captured before the
			// pause, and the captured audio would no longer line up with the captured video.
			PumpAudio(final: true);
			_elapsed.Stop();
			State = RecordingSessionState.Paused;
		}
	}

	public void Resume()
	{
		lock (_frameLock)
		{
			if (State != RecordingSessionState.Paused)
				return;
			_timing.Resume(Now());
			_audio?.Discard();
			_elapsed.Start();
			State = RecordingSessionState.Recording;
		}
	}

	public async Task<RecordingResult> StopAsync()
	{
		if (State == RecordingSessionState.Stopped)
			throw new InvalidOperationException("Recording already stopped.");

		lock (_frameLock)
		{
			if (State == RecordingSessionState.Recording)
				PumpAudio(final: true);
			_stopping = true;
			State = RecordingSessionState.Stopping;
			_elapsed.Stop();
		}
		StopCapture();

		lock (_frameLock)
		{
			if (_hasLatestFrame && !_timing.IsPaused && _timing.TryAcceptFinal(Now(), out var final))
				EnqueueLatest(final);
			else if (_hasLatestFrame && _timing.IsPaused)
				_timing.Resume(Now());
		}

		_video.CompleteAdding();
		_audioQueue.CompleteAdding();
		if (_writerTask is not null)
		{
			// The writer drains both queues before exiting; the timeout is a backstop so a wedged
			// encoder flush cannot strand the UI forever.
			var done = await Task.WhenAny(_writerTask, Task.Delay(TimeSpan.FromSeconds(60)));
			if (!ReferenceEquals(done, _writerTask))
			{
				State = RecordingSessionState.Faulted;
				throw new TimeoutException("The video encoder did not finish in time.");
			}

			try
			{
				await _writerTask;
				await Task.Run(() => _encoder!.Finish());
			}
			catch (Exception ex)
			{
				State = RecordingSessionState.Faulted;
				throw new InvalidOperationException("Encoding failed: " + ex.Message, ex);
			}
		}

		State = RecordingSessionState.Stopped;
		var duration = _timing.LastOutputTime ?? TimeSpan.Zero;
		_logger.LogInformation(
			"Capture finished: {Encoded} frames encoded, {Dropped} dropped, duration {Duration}, audio {AudioSeconds:F2} s",
			_framesEncoded, _framesDropped, duration, (double)_audioFrames / AudioMixer.OutputFormat.SampleRate);

		return new RecordingResult
		{
			OutputPath = _options.OutputPath,
			Duration = duration,
			Width = FrameSize.Width,
			Height = FrameSize.Height,
			FrameRate = _options.FrameRate,
			FramesEncoded = Interlocked.Read(ref _framesEncoded),
			FramesDropped = Interlocked.Read(ref _framesDropped),
			PausedDuration = _timing.PausedTotal,
			StartedAt = _startedAt,
			HardwareAccelerated = HardwareAccelerated,
			HasAudio = _encoder?.HasAudio == true
		};
	}

	public async ValueTask DisposeAsync()
	{
		_stopping = true;
		StopCapture();
		if (!_video.IsAddingCompleted)
			_video.CompleteAdding();
		if (!_audioQueue.IsAddingCompleted)
			_audioQueue.CompleteAdding();
		if (_writerTask is not null)
			await Task.WhenAny(_writerTask, Task.Delay(TimeSpan.FromSeconds(5)));
		if (_writerTask is { IsCompleted: false })
		{
			// Still encoding past the wait: the encoder, device and queues stay with the writer
			// rather than being released under it; only the capture devices are let go.
			_logger.LogWarning("The encoder was still writing when the session was disposed");
			_audio?.Dispose();
			if (_webcam is not null)
				await _webcam.DisposeAsync();
			return;
		}

		while (_video.TryTake(out var pending))
			pending.Texture.Dispose();

		try
		{
			_encoder?.Finish();
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Encoder finalise during dispose failed");
		}
		_encoder?.Dispose();
		_audio?.Dispose();
		if (_webcam is not null)
			await _webcam.DisposeAsync();

		foreach (var source in _sources)
		{
			source.Item.Closed -= OnItemClosed;
			source.Texture?.Dispose();
		}

		lock (_frameLock)
		{
			_overlay?.Dispose();
			_overlay = null;
		}

		_latestView?.Dispose();
		_latest?.Dispose();
		_multithread?.Dispose();
		_context?.Dispose();
		_winrtDevice?.Dispose();
		_device?.Dispose();
		_video.Dispose();
		_audioQueue.Dispose();
	}

	/// <summary>
	/// Drains captured audio into the queue for the MF audio stream. Called every 20 ms by the
	/// audio timer and once synchronously on pause and while stopping. A fault here is fatal
	/// rather than silent: raising <see cref="Faulted"/> surfaces it to the caller.
	/// </summary>
	private void PumpAudio(bool final)
	{
		if (_audio is null)
			return;

		lock (_audioLock)
		{
			try
			{
				// Nothing to pump before the recording goes live or after the queue is closed.
				if (!_live || _audioQueue.IsAddingCompleted)
					return;

				// While paused, captured audio is discarded.
				if (State == RecordingSessionState.Paused && !final)
				{
					_audio.Discard();
					return;
				}

				var format = AudioMixer.OutputFormat;
				var elapsed = _elapsed.Elapsed;
				var target = (long)(elapsed.TotalSeconds * format.SampleRate);
				while (target - _audioFrames >= (final ? 1 : format.SampleRate / 100))
				{
					var frames = (int)Math.Min(target - _audioFrames, format.SampleRate / 2);
					var data = new byte[frames * format.BlockAlign];
					_audio.ReadPcm16(frames, data);
					_audioQueue.Add((
						data,
						TimeSpan.FromSeconds(_audioFrames / (double)format.SampleRate),
						TimeSpan.FromSeconds(frames / (double)format.SampleRate)));
					_audioFrames += frames;
				}
			}
			// A timer pump lets nothing out, even while stopping: an exception escaping a timer
			// callback would end the process.
			catch (Exception ex) when (!_stopping || !final)
			{
				// Adding after this session completes means a shutdown race, not a device fault.
				if (ex is InvalidOperationException { Source: "System.Collections.Concurrent" })
					return;
				RaiseFaulted(ex);
			}
		}
	}

	private void OnFrameArrived(CaptureSource source, Direct3D11CaptureFramePool sender)
	{
		global::Windows.Graphics.SizeInt32? newSize = null;
		try
		{
			using var frame = sender.TryGetNextFrame();
			if (frame is null || _stopping)
				return;

			lock (_frameLock)
			{
				if (_stopping)
					return;

				var contentSize = frame.ContentSize;
				using var texture = GraphicsInterop.GetTexture(frame.Surface);
				if (_composite)
				{
					CopyIntoSourceTexture(source, texture, contentSize);
					_overlay!.Compose(_latest!, _sources.Where(s => s.Texture is not null).Select(s => (s.Texture!, s.Destination)).ToList());
				}
				else
					CopyIntoLatest(source, texture, contentSize);
				_hasLatestFrame = true;

				if (_live && _timing.TryAccept(frame.SystemRelativeTime, out var output))
					EnqueueLatest(output);

				if (contentSize.Width != source.LastSize.Width || contentSize.Height != source.LastSize.Height)
				{
					source.LastSize = contentSize;
					newSize = contentSize;
				}
			}

			// Recreate the pool at the new content size. Composite recordings keep their fixed
			// per-display textures and frame size.
			if (newSize is { Width: > 0, Height: > 0 } size && !_composite)
				sender.Recreate(_winrtDevice!, CapturePixelFormat, 2, size);
		}
		catch (Exception ex) when (!_stopping)
		{
			RaiseFaulted(ex);
		}
	}

	/// <summary>
	/// Copies the non-cropped area of a captured frame into the zero-origin latest texture.
	/// Crop coordinates shift that area inside the larger source frame; when the copied area is
	/// smaller than the output frame the latest texture is cleared first, so a window that shrank
	/// can never leave its previous dimensions baked into the encoded output.
	/// </summary>
	private void CopyIntoLatest(CaptureSource capture, ID3D11Texture2D source, global::Windows.Graphics.SizeInt32 contentSize)
	{
		var sourceDesc = source.Description;
		var offsetX = capture.Crop.X;
		var offsetY = capture.Crop.Y;
		var sourceRight = Math.Min(offsetX + _frameDescription.Width, Math.Min(contentSize.Width, sourceDesc.Width));
		var sourceBottom = Math.Min(offsetY + _frameDescription.Height, Math.Min(contentSize.Height, sourceDesc.Height));
		var smaller = sourceRight - offsetX < _frameDescription.Width || sourceBottom - offsetY < _frameDescription.Height;

		_multithread!.Enter();
		try
		{
			if (smaller)
				_context!.ClearRenderTargetView(_latestView!, new Color4(0, 0, 0, 1));
			if (sourceRight > offsetX && sourceBottom > offsetY)
				_context!.CopySubresourceRegion(
					_latest!, 0, 0, 0, 0,
					source, 0, new Box(offsetX, offsetY, 0, (int)sourceRight, (int)sourceBottom, 1));
		}
		finally
		{
			_multithread.Leave();
		}
	}

	/// <summary>
	/// Copies a capture's visible area into its private texture, which the compositor later
	/// draws at the monitor's position in the canvas.
	/// </summary>
	private void CopyIntoSourceTexture(CaptureSource capture, ID3D11Texture2D source, global::Windows.Graphics.SizeInt32 contentSize)
	{
		var textureDesc = capture.Texture!.Description;
		var width = Math.Min(textureDesc.Width, Math.Min(contentSize.Width, source.Description.Width));
		var height = Math.Min(textureDesc.Height, Math.Min(contentSize.Height, source.Description.Height));

		_multithread!.Enter();
		try
		{
			_context!.CopySubresourceRegion(
				capture.Texture, 0, 0, 0, 0,
				source, 0, new Box(0, 0, 0, (int)width, (int)height, 1));
		}
		finally
		{
			_multithread.Leave();
		}
	}

	private void EnqueueLatest(TimeSpan time)
	{
		var frameTexture = _device!.CreateTexture2D(_frameDescription);
		_multithread!.Enter();
		try
		{
			_context!.CopyResource(frameTexture, _latest!);
			if (_overlay?.HasOverlays == true)
			{
				try
				{
					_overlay.DrawOverlays(frameTexture, CaptureOrigin(), Now(), _pointerScale);
				}
				catch (Exception ex)
				{
					// The overlay carries customer-facing affordances (highlight, click ripple,
					// webcam); losing them must not end the recording. Drop to plain recording.
					_logger.LogWarning(ex, "Frame overlays failed; continuing without them");
					_overlay.ConfigurePointer(false, false, 1, null);
					if (_overlay.DrawsCursor)
					{
						_overlay.DisableCursor();
						foreach (var source in _sources)
							source.Session.IsCursorCaptureEnabled = _options.CaptureCursor;
					}
					_overlay.ConfigureWebcam(null, _options.Webcam);
				}
			}
		}
		finally
		{
			_multithread.Leave();
		}

		if (!_video.TryAdd((frameTexture, time)))
		{
			frameTexture.Dispose();
			Interlocked.Increment(ref _framesDropped);
		}
	}

	/// <summary>
	/// Single encoder thread. Serialising all MF calls avoids the two sink-writer streams (video,
	/// audio) racing, which is the main reason MF reports intermittent failures when multithreaded.
	/// </summary>
	private void WriterLoop()
	{
		var frameDuration = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / _options.FrameRate);
		try
		{
			while (!_video.IsCompleted || !_audioQueue.IsCompleted)
			{
				if (_video.TryTake(out var video, millisecondsTimeout: 5))
				{
					try
					{
						_encoder!.WriteVideo(video.Texture, video.Time, frameDuration);
						Interlocked.Increment(ref _framesEncoded);
					}
					finally
					{
						video.Texture.Dispose();
					}
				}

				while (_audioQueue.TryTake(out var audio))
					_encoder!.WriteAudio(audio.Data, audio.Time, audio.Duration);
			}
		}
		catch (Exception ex) when (!_stopping)
		{
			RaiseFaulted(new InvalidOperationException("Encoding failed: " + ex.Message, ex));
			throw;
		}
	}

	private void Heartbeat()
	{
		try
		{
			lock (_frameLock)
			{
				if (!_live || _stopping || !_hasLatestFrame || State != RecordingSessionState.Recording)
					return;

				if (_timing.TryAccept(Now(), out var output))
					EnqueueLatest(output);
			}
		}
		catch (Exception ex) when (!_stopping)
		{
			RaiseFaulted(ex);
		}
	}

	/// <summary>
	/// Screen coordinates of the content's top-left corner, recomputed each frame so a moving
	/// window keeps its click ripples on its buttons instead of drifting across them.
	/// </summary>
	private (int X, int Y) CaptureOrigin()
	{
		var target = _options.Target;
		if (_composite)
			return _compositeOrigin;

		if (target.Kind == CaptureTargetKind.Window && target.Window is { } window)
		{
			// Captured window content aligns with the visible frame, which excludes the
			// invisible resize border. Fall back to the picker's bounds when the frame cannot
			// be queried.
			if (NativeMethods.DwmGetWindowAttribute(
					window.Handle, NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS, out var frame,
					Marshal.SizeOf<NativeMethods.RECT>()) == 0)
				return (frame.Left, frame.Top);

			return (window.Bounds.X, window.Bounds.Y);
		}

		var origin = target.Monitor?.Bounds ?? default;
		var crop = _sources.Count > 0 ? _sources[0].Crop : (X: 0, Y: 0);
		return (origin.X + crop.X, origin.Y + crop.Y);
	}

	private void StopCapture()
	{
		// Clearing the field before disposing prevents a timer callback that was already running
		// from re-entering a timer that has since been disposed.
		Interlocked.Exchange(ref _heartbeat, null)?.Dispose();
		Interlocked.Exchange(ref _audioPump, null)?.Dispose();

		lock (_frameLock)
		{
			foreach (var source in _sources)
			{
				source.Session.Dispose();
				source.Pool.Dispose();
			}
		}
	}

	private void OnItemClosed(GraphicsCaptureItem sender, object args)
	{
		RaiseFaulted(new InvalidOperationException("The window being recorded was closed."));
	}

	private void RaiseFaulted(Exception ex)
	{
		if (_stopping || Interlocked.Exchange(ref _faulted, 1) == 1)
			return;
		_logger.LogError(ex, "Recording session faulted");
		Faulted?.Invoke(this, ex);
	}

	private static TimeSpan Now()
	{
		var ticks = Stopwatch.GetTimestamp();
		return TimeSpan.FromTicks((long)(ticks * ((double)TimeSpan.TicksPerSecond / Stopwatch.Frequency)));
	}

	private sealed class CaptureSource(
		GraphicsCaptureItem item,
		Direct3D11CaptureFramePool pool,
		GraphicsCaptureSession session,
		(int X, int Y) crop)
	{
		public GraphicsCaptureItem Item { get; } = item;
		public Direct3D11CaptureFramePool Pool { get; } = pool;
		public GraphicsCaptureSession Session { get; } = session;
		public (int X, int Y) Crop { get; } = crop;
		public global::Windows.Graphics.SizeInt32 LastSize { get; set; }

		/// <summary>Per-source texture in composite (all-displays) recordings; null otherwise.</summary>
		public ID3D11Texture2D? Texture { get; set; }

		/// <summary>This source's position and size inside the composite texture.</summary>
		public System.Drawing.RectangleF Destination { get; set; }
	}
}
