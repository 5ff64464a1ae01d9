/// <summary>
/// Base for collecting axis bindings with AddAxis, then sealing them with Finish.
/// </summary>
internal abstract class AxisSource {
	public abstract void AddAxis(Axis2 axis);
	public abstract void Finish();
}
