namespace CaptureStudio.Media;

/// <summary>Progress reported while downloading the FFmpeg bundle.</summary>
public sealed record DownloadProgress(long BytesReceived, long? TotalBytes, string Stage);
