// Stand-in for the framework core's native-callback marker (Rewired.Utils.Attributes.MonoPInvokeCallbackAttribute).
namespace Rewired.Utils.Attributes {
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : System.Attribute {
        public MonoPInvokeCallbackAttribute(System.Type type) { }
    }
}
