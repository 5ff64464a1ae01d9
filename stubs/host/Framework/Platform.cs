// Stand-in for the framework core's platform id (Platforms.Platform), read through ReInput.currentPlatform.
namespace Rewired.Platforms {
    public enum Platform {
        Unknown = 0,
        Windows = 1,
    }
}
