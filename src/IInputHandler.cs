/// <summary>
/// Handlers receive the InputSnapshot by ref, so their changes reach the caller.
/// </summary>
internal interface IInputHandler {
    bool TryHandleInput(ref InputSnapshot filter);
}
