/// <summary>
/// The event an EventSink receives in OnEvent. No user reads a member of it, so none is written.
/// </summary>
internal class SinkEvent {
}
