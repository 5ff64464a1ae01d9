/// <summary>
/// The event an EventSink receives in OnEvent. Missing from the first commit; no user reads a member
/// of it, so none is written.
/// </summary>
internal class SinkEvent {
}
