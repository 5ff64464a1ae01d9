/// <summary>
/// Disposable object that exposes another IDisposable, which can be both read and replaced.
/// </summary>
internal interface IDisposableWrapper : System.IDisposable {
    System.IDisposable WrappedDisposable {
        get;
        set;
    }

}
