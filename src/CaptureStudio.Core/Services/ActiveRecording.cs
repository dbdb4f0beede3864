using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Projects;

namespace CaptureStudio.Core.Services;

/// <summary>
/// The recording in progress: which project it writes to, the live session, and when it
/// began. Any view can join the recording (show an indicator, offer stop) without knowing
/// who started it.
/// </summary>
/// <param name="Project">Handle of the project being recorded into.</param>
/// <param name="Session">The live recorder to stop, reconfigure or query.</param>
/// <param name="Target">What is being captured.</param>
/// <param name="StartedAt">When the session was started.</param>
public sealed record ActiveRecording(
    ProjectHandle Project,
    IRecordingSession Session,
    CaptureTarget Target,
    DateTimeOffset StartedAt);
