// Stand-in for the framework core's controller extension (Controller.Extension): a holder
// that a driver creates for its controller's extra features.
namespace Rewired.Controller {
    public class Extension {
        public readonly string Kind;
        public Extension(string kind) { Kind = kind; }
    }
}
