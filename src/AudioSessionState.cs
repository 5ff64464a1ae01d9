/// <summary>
/// Lists the three states an audio session can be in.
/// </summary>
internal enum AudioSessionState
{
    AudioSessionStateInactive = 0,
    AudioSessionStateActive = 1,
    AudioSessionStateExpired = 2,
}
