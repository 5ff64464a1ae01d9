// Stand-in for the framework core's attribute that marks a static method called from native code.
namespace Rewired.Utils.Attributes {
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : System.Attribute {
        public MonoPInvokeCallbackAttribute(System.Type type) { }
    }
}
