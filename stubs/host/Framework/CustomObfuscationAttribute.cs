// Stand-in for the framework core's attribute that keeps a member's name through obfuscation
// (CustomObfuscationAttribute). It marks members only.
namespace Rewired {
    [System.AttributeUsage(System.AttributeTargets.All)]
    public class CustomObfuscationAttribute : System.Attribute {
        public bool rename = true;
    }
}
