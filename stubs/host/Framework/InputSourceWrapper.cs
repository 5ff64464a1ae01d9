// Stand-in for the framework core's wrapper that hands a platform's native input object to the host as an
// input source (InputSourceWrapper<T>): it holds the object.
namespace Rewired {
    public class InputSourceWrapper<T> : Rewired.Interfaces.IInputSource {
        public readonly T source;
        public InputSourceWrapper(T source) { this.source = source; }
    }
}
