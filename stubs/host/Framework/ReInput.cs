// Stand-in for the framework core's static entry (Rewired.ReInput): the read members only.
namespace Rewired {
    public static class ReInput {
        public static Rewired.Data.ConfigVars configVars = new Rewired.Data.ConfigVars();
    }
}
